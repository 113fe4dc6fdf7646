using System.Drawing;
using CALTADEX.ImageKit;
using CALTADEX.Kit;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// The editor's edits, each done by ImageKit's Nipl.
    /// </summary>
    public static class BasicImageMods {
        /// <summary>Positive angles turn anticlockwise (the editor's clockwise button sends -90).</summary>
        public sealed class ImageModRotate : ImageModRecipe.ImageMod {
            public double angleDegrees { get; set; }
            public override ImageMemory apply(ImageMemory m) { return Nipl.Rotate(m, angleDegrees); }
        }

        public sealed class ImageModTranslate : ImageModRecipe.ImageMod {
            public Pointi delta { get; set; }
            /// <summary>
            /// delta.x and delta.y are passed as the horizontal and vertical shifts.
            /// </summary>
            public override ImageMemory apply(ImageMemory m) { return Nipl.Translate(m, delta.x, delta.y); }
        }

        public sealed class ImageModScale : ImageModRecipe.ImageMod {
            public double scale { get; set; }
            /// <summary>
            /// A single factor, applied to the whole image.
            /// </summary>
            public override ImageMemory apply(ImageMemory m) { return Nipl.Scale(m, scale); }
        }

        public sealed class ImageModCrop : ImageModRecipe.ImageMod {
            public Recti roi { get; set; }
            /// <summary>
            /// Recti is copied field by field into a System.Drawing.Rectangle for Nipl.
            /// </summary>
            public override ImageMemory apply(ImageMemory m) { return Nipl.Crop(m, new Rectangle(roi.x, roi.y, roi.width, roi.height)); }
        }

        public sealed class ImageModInvertIntensities : ImageModRecipe.ImageMod {
            public override ImageMemory apply(ImageMemory m) { return Nipl.Invert(m); }
        }

        public sealed class ImageModFlipH : ImageModRecipe.ImageMod {
            public override ImageMemory apply(ImageMemory m) { return Nipl.FlipH(m); }
        }

        public sealed class ImageModFlipV : ImageModRecipe.ImageMod {
            public override ImageMemory apply(ImageMemory m) { return Nipl.FlipV(m); }
        }
    }
}
