using System;
using System.Drawing;
using System.Linq;
using CALTADEX.ImageKit;

namespace Deprecated
{
    public struct ImageComponentContrastLevels
    {
        public int hi { get; set; }
        public int lo { get; set; }

        /// <summary>
        /// Returns a copy with a new hi; the struct itself is not changed.
        /// </summary>
        public ImageComponentContrastLevels withHi(int p)
        {
            return new ImageComponentContrastLevels { lo = lo, hi = p };
        }
        public ImageComponentContrastLevels withLo(int p)
        {
            return new ImageComponentContrastLevels { lo = p, hi = hi };
        }
        /// <summary>
        /// Covers the full unsigned 16-bit pixel range, 0 to 65535.
        /// </summary>
        public static readonly ImageComponentContrastLevels fullRange = new ImageComponentContrastLevels
        {
            lo = 0,
            hi = ushort.MaxValue,
        };
    }
    public struct ImageComponent
    {
        public ImageComponentContrastLevels rp { get; set; }
        public ImageMemory imageMemory { get; set; }
        public string name { get; set; }
        public colorSpectrum_t display { get; set; }

        /// <summary>
        /// Placeholder with no pixel memory; any code that reads imageMemory must check for null
        /// first.
        /// </summary>
        public static readonly ImageComponent nullComponent = new ImageComponent
        {
            rp = ImageComponentContrastLevels.fullRange,
            imageMemory = null,
            name = "n/a",
            display = colorSpectrum_t.simple(Coloris.black, Coloris.cyan),
        };
    }

    public static class HistogramExtensions
    {
        public static ImageComponentContrastLevels autoLevels(this ImageMemory m)
        {
            var h = new Histogram(m);
            return autoLevels(h);
        }
        public static ImageComponentContrastLevels autoLevels(this Histogram h)
        {
            // lo starts at -1 to mark it unset; the first bin with any pixels sets it, and the
            // last-bin default of 1 stays only if the cumulative count never passes the 99.5%
            // mark.
            var rp = new ImageComponentContrastLevels { lo = -1, hi = 1 };
            long N = 0;
            // Hi is the first bin where the cumulative count passes 99.5% of recorded pixels, so
            // the brightest 0.5% saturate.
            var landfall = h.PixelsRecorded * 0.995;

            int s = h.Size;
            for (int i = 0; i < s; i++)
            {
                N += h.GetCountForIndex(i);
                if (N > 0 && rp.lo < 0)
                    rp.lo = (int)(i * 0.9);
                if (N > landfall)
                {
                    rp.hi = i;
                    break;
                }
            }
            // Keeps lo non-negative when the histogram is empty and lo is still -1.
            rp.lo = Math.Max(0, rp.lo);
            return rp;
        }
    }
}
