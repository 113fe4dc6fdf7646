using System;

namespace CALTADEX.ImageKit
{
    public static class HistogramAnalysis
    {
        /// <summary>
        /// The display range that shows most of an image: lo a tenth below the lowest value present
        /// (value 200 gives 180), hi the value where the running count first passes 99.5% of the
        /// pixels, so a few bright outliers do not set the top.
        /// </summary>
        /// <exception cref="HistogramEmptyException">the image has no pixels</exception>
        public static histogramRange_t autoLevels(ImageMemory m)
        {
            var h = new Histogram(m);
            var v = new histogramRange_t { lo = -1, hi = 1 };
            var ctot = 0L;
            var threshold = h.PixelsRecorded * 0.995;
            for (var i = 0; i < h.Size; i++)
            {
                ctot += h.GetCountForIndex(i);
                if (ctot > 0 && v.lo < 0)
                    v.lo = (int)(i * 0.9);
                if (ctot > threshold)
                {
                    v.hi = i;
                    break;
                }
            }
            v.lo = Math.Max(0, v.lo);
            return v;
        }
    }
}
