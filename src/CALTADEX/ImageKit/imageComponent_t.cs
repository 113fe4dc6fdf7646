namespace CALTADEX.ImageKit
{
    /// <summary>
    /// One channel as it is shown: its pixels, the spectrum it is shown in, the value range the
    /// spectrum spans, and its name. A value type: a changed copy leaves the original as it was.
    /// </summary>
    public struct imageComponent_t
    {
        public ImageMemory imageMemory { get; set; }
        public colorSpectrum_t colorSpectrum { get; set; }
        public histogramRange_t range { get; set; }
        public string name { get; set; }
    }
}
