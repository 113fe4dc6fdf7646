/*
 * Wraps one FujiHeader page and its pixel array as an IImage. The FUJI reader passes a byte[] for
 * 8-bit data and a ushort[] otherwise. No Mimera hash is checked for these images.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using CALTADEX.f;
using CALTADEX.ImageLib.Mimera;

namespace CALTADEX.ImageLib.FUJI
{
    public class Fuji : IImage
    {
        internal Fuji(FujiHeader header, object imagedata)
        {
            page = new FujiHeader[] { header };
            this.imagedata = imagedata;
            cyverification = MimeraHash.Verification.NotApplicable; //The file should not have the tag Mimera hash at all
        }

        public IPage[] page { get; }
        public MimeraHash.Verification cyverification { get; set; }

        [JsonIgnore]
        public object imagedata { get; }

        public Task visit(IPage[] pages, recti r, Action<int, ImageChunk> onchunk)
        {
            return Task.Run(() =>
            {
                var page = this.page[0];
                uint p = page.samplesPerPixel;

                uint w = p * page.width;
                // The rectangle's top-left sample offset in the row-major array, where w is the
                // row stride in samples. With one sample per pixel, width 100 and r at (2,1), w is
                // 100 and px is 102.
                uint px = (uint)r.y * w + (uint)r.x * p;
                // The whole rectangle goes to onchunk as a single chunk with index 0.
                onchunk.Invoke(0, new ImageChunk(page, r, imagedata, px, p, w));
            });
        }
    }
}
