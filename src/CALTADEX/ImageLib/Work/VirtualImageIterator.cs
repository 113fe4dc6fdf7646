/*
 * Looks up pixel values in the chunks one page held after the last seed. The constructor keeps
 * that page's chunks as a fixed array, so a later seed does not change an iterator made before it.
 * Each get finds the chunk holding the point and reads it at coordinates relative to that chunk's
 * corner.
 */
using System;
using System.Linq;

namespace CALTADEX.ImageLib.Work {
    /// <summary>
    /// Reads one page of a seeded VirtualImage at image coordinates; outside the seeded chunks
    /// (wrapped-around negatives included) it reads 0.
    /// </summary>
    public class VirtualImageIterator {
        private readonly ImageChunk[] chunks;
        private readonly Func<ImageChunk, uint, uint, double> intensity;
        /// <summary>
        /// Caches the chunk of the previous lookup, so neighbouring reads skip the search.
        /// </summary>
        private ImageChunk last;

        public VirtualImageIterator(VirtualImage vi, IPage page, Func<ImageChunk, uint, uint, double> intensity) {
            chunks = vi.chunks.Where(c => c.page == page).ToArray();
            this.intensity = intensity;
        }

        private ImageChunk at(uint x, uint y) {
            if (last != null && inside(last, x, y))
                return last;
            // Chunks are searched in the order the seed stored them, and the first chunk
            // containing the point wins.
            foreach (var c in chunks)
                if (inside(c, x, y))
                    return last = c;
            return null;
        }

        private static bool inside(ImageChunk c, uint x, uint y)
            => x >= c.pos.x && x < c.pos.right && y >= c.pos.y && y < c.pos.bottom;

        public double get(uint x, uint y) {
            var c = at(x, y);
            // The intensity callback gets the chunk and the offset inside it, not image
            // coordinates.
            return c == null ? 0 : intensity(c, x - (uint)c.pos.x, y - (uint)c.pos.y);
        }

        public double get(uint x, uint y, uint sample) {
            var c = at(x, y);
            return c == null ? 0 : c.pixelXY(x - (uint)c.pos.x, y - (uint)c.pos.y, sample);
        }
    }
}
