using System.Collections.Generic;
using System.Linq;
using CALTADEX.ImageKit;
using CALTADEX.Kit;
using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// The ordered list of edits made to an image. The loaded channels are never changed: bake
    /// applies the recipe to copies of them.
    /// </summary>
    public class ImageModRecipe : IDelegator<ImageModRecipe.Delegate> {
        public interface Delegate {
            void imageMod_didUpdateRecipe(ImageModRecipe mods);
        }

        /// <summary>
        /// One edit, applied only to the channels it targets.
        /// </summary>
        public abstract class ImageMod {
            public MultiplexedImageComponent[] targetChannels { get; set; }
            public abstract ImageMemory apply(ImageMemory m);
        }

        ImageMod[] _recipe = new ImageMod[0];

        public Delegate @delegate { get; set; }

        /// <summary>
        /// Setting the recipe tells the delegate, which bakes it again (undo, redo and resets go
        /// through here).
        /// </summary>
        public ImageMod[] recipe {
            get { return _recipe; }
            set {
                _recipe = value ?? new ImageMod[0];
                this.toDelegate(d => d.imageMod_didUpdateRecipe(this));
            }
        }

        /// <summary>
        /// One new image per channel, in channel order: a copy of the channel's image with every
        /// mod that targets the channel applied in recipe order. Each result keeps the tags of its
        /// source, and a fresh copy is made even for an empty recipe.
        /// </summary>
        public IDictionary<MultiplexedImageComponent, ImageMemory> bake(MultiplexedImageComponent[] channels) {
            var res = new Dictionary<MultiplexedImageComponent, ImageMemory>();
            foreach(var c in channels) {
                var m = Nipl.CopyTags(c.imageMemory, Nipl.Copy(c.imageMemory));
                foreach(var mod in _recipe.Where(x => x.targetChannels != null && x.targetChannels.Contains(c)))
                    m = Nipl.CopyTags(m, mod.apply(m));
                res[c] = m;
            }
            return res;
        }
    }
}
