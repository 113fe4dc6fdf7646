/*
 * Defines contrast levels as a lo and hi pair, with helpers that return changed copies and a full
 * 0 to 65535 range. Also defines an image component that bundles levels, image data, a name and a
 * display colour scale.
 */
using CALTADEX.ImageKit;

namespace Deprecated
{
    public struct ImageComponentContrastLevels
    {
        public int hi { get; set; }
        public int lo { get; set; }

        public ImageComponentContrastLevels withHi(int p)
            => new ImageComponentContrastLevels {lo = this.lo, hi = p};
        public ImageComponentContrastLevels withLo(int p)
            => new ImageComponentContrastLevels { lo = p, hi = this.hi };


        public static readonly ImageComponentContrastLevels fullRange = new ImageComponentContrastLevels {lo=0,   hi=65535};
    }

    public struct ImageComponent
    {
        public ImageComponentContrastLevels rp { get; set; }
        public ImageMemory imageMemory { get; set; }
        public string name { get; set; }
        public colorSpectrum_t display { get; set; }

        /// <summary>
        /// Has full-range levels, no image memory, the name n/a and a display running from black to
        /// cyan.
        /// </summary>
        public static readonly ImageComponent nullComponent = 
            new ImageComponent {rp = ImageComponentContrastLevels.fullRange,
                imageMemory = null,
            name ="n/a",
            display = colorSpectrum_t.simple(Coloris.black, Coloris.cyan)};
    }
}
