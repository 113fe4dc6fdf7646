using System;
using System.Threading.Tasks;
using CALTADEX.ImageLib.Mimera;

namespace CALTADEX.ImageLib
{
    /// <summary>
    /// An image of one or more pages; visit streams the pixels of the given pages inside r as
    /// chunks, each reported with the index of its page in pages.
    /// </summary>
    public interface IImage
    {
        IPage[] page { get; }
        MimeraHash.Verification cyverification { get; }
        Task visit(IPage[] pages, CALTADEX.f.recti r, Action<int, ImageChunk> onchunk);
    }
}
