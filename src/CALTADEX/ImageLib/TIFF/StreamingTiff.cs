/*
 * An image backed by a TIFF file on disk. Each visit opens the file read-only, hands the work to
 * IO.visit with the stored byte ordering, and disposes the stream once the awaited visit has
 * finished.
 */
using System;
using System.IO;
using System.Linq;
using System.Data.Odbc;
using System.Threading.Tasks;
using CALTADEX.ImageLib.TIFF.Internal;
using CALTADEX.ImageLib.Mimera;

namespace CALTADEX.ImageLib.TIFF
{
    public class StreamingTiff : IImage
    {
        private readonly IByteConversion byteOrdering;
        internal StreamingTiff(string path, IByteConversion byteOrdering, IPage[] page)
        {
            this.path = path; this.byteOrdering = byteOrdering; this.page = page;
            cyverification = MimeraHash.Verification.None;
        }

        public string path { get; }

        public IPage[] page { get; }

        public MimeraHash.Verification cyverification { get; set; }

        public async Task visit(IPage[] pages, CALTADEX.f.recti r, Action<int, ImageChunk> onchunk)
        {
            // The as cast turns any page that is not a TiffPage into a null entry.
            using (var stream = File.OpenRead(path))
                await IO.visit(pages.Select(p => p as TiffPage).ToArray(), stream, byteOrdering, r, onchunk);
        }
    }
}
