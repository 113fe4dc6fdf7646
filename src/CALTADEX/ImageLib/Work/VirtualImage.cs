using System.Collections.Generic;
using System.Threading.Tasks;
using CALTADEX.f;

namespace CALTADEX.ImageLib.Work {
    /// <summary>
    /// An image with the chunks of its last seeded region in memory; each seed replaces them.
    /// </summary>
    public class VirtualImage {
        public VirtualImage(IImage image) {
            this.image = image;
        }

        public IImage image { get; }

        public IEnumerable<ImageChunk> chunks { get; private set; } = new ImageChunk[0];

        /// <summary>
        /// Reads the part of r inside the first page.
        /// </summary>
        public async Task seed(IPage[] pages, recti r) {
            r = recti.intersect(r, new recti(0, 0, (int)pages[0].width, (int)pages[0].height));
            var seeded = new List<ImageChunk>();
            await image.visit(pages, r, (i, c) => { lock (seeded) seeded.Add(c); });
            chunks = seeded;
        }
    }
}
