namespace CALTADEX.ImageKit
{
    /// <summary>
    /// The raw pixel values shown as the bottom (lo) and the top (hi) of a spectrum.
    /// </summary>
    public struct histogramRange_t
    {
        public int lo { get; set; }
        public int hi { get; set; }
    }
}
