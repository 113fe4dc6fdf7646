/*
 * Combines several images into one: its page list joins every inner image's pages in order, and
 * each visit is routed to the inner image that owns the page. Pages are visited one at a time,
 * each finishing before the next starts.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CALTADEX.ImageLib.Mimera;

namespace CALTADEX.ImageLib
{
    public class Compond : IImage
    {
        internal Compond(IImage[] image)
        {
            this.image = image;
            cyverification = MimeraHash.Verification.NotApplicable;
        }
        public MimeraHash.Verification cyverification { get; set; }
        public IImage[] image { get; }
        public IPage[] page { get { return image.SelectMany(x => x.page).ToArray(); } }
        public async Task visit(IPage[] pages, CALTADEX.f.recti r, Action<int, ImageChunk> onchunk)
        {
            for (int i = 0; i < pages.Length; i++)
            {
                var page = pages[i];
                // Only an image whose first page equals the requested page matches; if none
                // matches, First throws InvalidOperationException. The lambda passes on the page's
                // index within the requested pages array, not any index used by the inner image.
                await image.First(x => x.page[0] == page).visit(new[] { page }, r, (_, c) => onchunk(i, c));
            }
        }
    }
}
