namespace CALTADEX.ImageKit
{
    public static class HistogramAnalysis
    {
        /// <summary>
        /// The display range that shows most of an image, by the rule of Deprecated.HistogramExtensions:
        /// lo a tenth below the lowest value present, hi where the running count first passes 99.5%.
        /// </summary>
        /// <exception cref="HistogramEmptyException">the image has no pixels</exception>
        public static histogramRange_t autoLevels(ImageMemory m)
        {
            var l = Deprecated.HistogramExtensions.autoLevels(m);
            return new histogramRange_t { lo = l.lo, hi = l.hi };
        }
    }
}
