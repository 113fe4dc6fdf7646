/*
 * Carries a rendered line cut-out: a pixel byte array plus its width w and height h.
 */
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.Work;
using CALTADEX.f;

namespace CALTADEX.ImageLib.Work {
    public class LineCutout {
        public byte[] pixels {get; set; }
        public uint w { get; set; }
        public uint h { get; set; }
    }
}
