namespace CALTADEX.ImageKit.TiffOut
{
    /// <summary>
    /// A tag to write into a TIFF as it is: its number and its bytes (written as type BYTE).
    /// </summary>
    public class GenericTag
    {
        public int tagID { get; set; }
        public byte[] content { get; set; }
    }
}
