using System.Linq;

namespace CALTADEX.ImageKit
{
    /// <summary>
    /// Pixel counts by value: one bin per possible value of the image (256 or 65536), or fewer,
    /// wider bins after reduce.
    /// </summary>
    public class Histogram
    {
        /// <exception cref="HistogramEmptyException">the image has no pixels</exception>
        public Histogram(ImageMemory m)
        {
            if (m.pixels.Length == 0)
                throw new HistogramEmptyException("The image has no pixels");
            values = new int[m.MaximumPossiblePixelValue + 1];
            foreach (var v in m.pixels)
                values[v]++;
            PixelsRecorded = m.pixels.Length;
        }

        Histogram(int[] values, long pixels)
        {
            this.values = values;
            PixelsRecorded = pixels;
        }

        public int[] values { get; }
        public long PixelsRecorded { get; }
        public int Size => values.Length;

        public long GetCountForIndex(int i) => values[i];

        /// <summary>
        /// The same counts in n bins: bin j sums the values from j*Size/n up to (j+1)*Size/n.
        /// </summary>
        public Histogram reduce(int n)
        {
            var r = new int[n];
            for (int i = 0; i < Size; i++)
                r[(int)((long)i * n / Size)] += values[i];
            return new Histogram(r, PixelsRecorded);
        }
    }
}
