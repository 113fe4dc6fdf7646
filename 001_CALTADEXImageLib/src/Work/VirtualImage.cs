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

        public async Task seed(IPage[] pages, recti r) {
            var seeded = new List<ImageChunk>();
            await image.visit(pages, r, (i, c) => { lock (seeded) seeded.Add(c); });
            chunks = seeded;
        }
    }
}
