/*
 * Picks contrast levels for an image or a histogram by walking the histogram's cumulative counts
 * from the lowest bin.
 */
using System;
using System.Linq;
using CALTADEX.ImageKit;

namespace Deprecated
{
    public static class HistogramExtensions
    {
        public static ImageComponentContrastLevels autoLevels(this ImageMemory m)
        {
            Histogram h = new Histogram(m);
            return h.autoLevels();
        }

        public static ImageComponentContrastLevels autoLevels(this Histogram h)
        {
            var v = new ImageComponentContrastLevels {lo= -1,hi=1};

	var ctot = 0L;
            var threshold = h.PixelsRecorded * 0.995;
            // lo is 90% of the first non-empty bin's index, truncated, so a first bin of 100 gives
            // 90. hi is the first bin where the running total passes 99.5% of pixels.
            for (var hi = 0; hi < h.Size; hi++)
            {
                ctot += h.GetCountForIndex(hi);
                if (ctot > 0 && v.lo < 0)
                { 
                    v.lo=(int)( hi * 0.9);
                }

                if (ctot > threshold)
                {
                    v.hi=hi;
                    break;
                }
            }
            v.lo = Math.Max(0,v.lo);
            return v;
        }
    }
}
