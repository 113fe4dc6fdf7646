/*
 * Loads images through ImageSharp and stores them as tightly packed 8-bit RGB bytes. Each becomes
 * a StandardImage with one page of three samples per pixel and no calibration. Its visit method
 * sends any requested rectangle to a callback as one chunk that points into the whole buffer. No
 * Mimera hash is checked for these images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using CALTADEX.f;
using CALTADEX.ImageLib.Mimera;


namespace CALTADEX.ImageLib.STDIMG
{

    // unmanaged image to support the supported formats of ImageSharp
    public class StandardImage : IImage
    {
        /// <summary>
        /// img must be width * height * 3 bytes in row-major RGB order. maxValue is its largest
        /// byte across all three channels.
        /// </summary>
        internal StandardImage(string n, uint w, uint h, byte[] img) { cyverification = MimeraHash.Verification.NotApplicable; //The file should not have the tag Mimera hash at all
            image = img;

            page = new SPage[] {
                new SPage() {
                    name = n,
                    bitsPerSample = 8,
                    height = h,
                    maxValue = img.Max(),
                    samplesPerPixel = 3,
                    width = w,
                }
            };
        }

        byte[] image { get; set; }
        public IPage[] page { get; }
        public MimeraHash.Verification cyverification { get; private set; }

        public Task visit(IPage[] pages, recti r, Action<int, ImageChunk> onchunk)
        {
            return Task.Run(() =>
            {
                var page = this.page[0];
                uint p = page.samplesPerPixel;

                uint w = p * page.width;
                // Row stride is samplesPerPixel * width. Width 100 and r at (2,1) give w = 300 and
                // px = 300 + 6 = 306.
                uint px = (uint)r.y * w + (uint)r.x * p;
                // The whole buffer is passed with the offset and stride; the callback receives one
                // chunk with index 0.
                onchunk.Invoke(0, new ImageChunk(page, r, image, px, p, w));
            });
        }
        class SPage : IPage
        {
            public string name { get; set; }
            public uint width { get; set; }
            public uint height { get; set; }
            public uint bitsPerSample { get; set; }
            public uint samplesPerPixel { get; set; }
            public IDictionary<string, object> metadata => new Dictionary<string, object>();
            public ICalibration calibration => null;
            public double maxValue { get; set; }
            /// <summary>
            /// No physical scale is known for these images, so both scales return -1.
            /// </summary>
            public double mmscalex => -1;
            public double mmscaley => -1;
        }
    }

    public static class IO
    {

        /// <summary>
        /// Loads the file as Rgb24 pixels and copies them into a flat byte array with the file
        /// name, without extension, as the page name. A pixel type other than the two handled
        /// throws NotSupportedException.
        /// </summary>
        public static async Task<IImage> read(string path)
        {

            using Image image = await Image.LoadAsync<Rgb24>(path);

            var n = System.IO.Path.GetFileNameWithoutExtension(path);
            if (image is Image<Rgba32> imageRGBA)
            {
                var pixels = new byte[image.Width * image.Height * 3];
                var w = image.Width;
                for (var y = 0; y < image.Height; y++)
                {
                    var yy = y * w;
                    for (var x = 0; x < w; x++)
                    {
                        // Byte index is (y * width + x) * 3 + channel. At width 4, pixel (1,2)
                        // starts at (8 + 1) * 3 = 27.
                        pixels[yy * 3 + x * 3 + 0] = imageRGBA[x, y].R;
                        pixels[yy * 3 + x * 3 + 1] = imageRGBA[x, y].G;
                        pixels[yy * 3 + x * 3 + 2] = imageRGBA[x, y].B;
                    }
                }

                return new StandardImage(n, (uint)image.Width, (uint)image.Height, pixels);
            }

            if (image is Image<Rgb24> imageRGB)
            {
                var pixels = new byte[image.Width * image.Height * 3];
                var w = image.Width;
                for (var y = 0; y < image.Height; y++)
                {
                    var yy = y * w;
                    for (var x = 0; x < w; x++)
                    {
                        pixels[yy * 3 + x * 3 + 0] = imageRGB[x, y].R;
                        pixels[yy * 3 + x * 3 + 1] = imageRGB[x, y].G;
                        pixels[yy * 3 + x * 3 + 2] = imageRGB[x, y].B;
                    }
                }

                return new StandardImage(n, (uint)image.Width, (uint)image.Height, pixels);

            }
            throw new NotSupportedException($"Unsupported pixel format:{image.GetType().Name}");

        }

    }

}
