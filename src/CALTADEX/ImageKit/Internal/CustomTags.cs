namespace CALTADEX.ImageKit.Internal
{
    /// <summary>
    /// TIFF tag numbers the tools read and write through ImageMemory.Tags.
    /// </summary>
    public static class CustomTags
    {
        /// <summary>
        /// Baseline TIFF: the unit of XResolution/YResolution.
        /// </summary>
        public const int ResolutionUnit = 296;

        /// <summary>
        /// The Calibration Kit's calibration (a .cal file's XML); Tags holds it as a
        /// CalibrationKit.CalibrationInfo.
        /// </summary>
        public const int TLCalibration = 50500;

        /// <summary>
        /// The image editor's LabScan-style calibration, as the XML of LabScanCalibration's files;
        /// Tags holds it as an ICalibrateLikeLabScan. 65000 is the first of the numbers TIFF 6.0
        /// leaves free for private use (65000-65535).
        /// </summary>
        public const int LabScanCalibrationInformation = 65000;
    }
}
