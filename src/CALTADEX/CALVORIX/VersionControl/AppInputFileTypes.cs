namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// The files a new project takes: images, image sets and their settings.
    /// </summary>
    public static class AppInputFileTypes
    {
        public static string filterString()
        {
            return "Project Files|*.tif;*.tiff;*.gel;*.mel;*.ds;*.set;*.png"
                + "|TIFF Images|*.tif;*.tiff;*.gel;*.mel"
                + "|Image Sets|*.ds;*.set"
                + "|PNG Images|*.png"
                + "|All Files|*.*";
        }
    }
}
