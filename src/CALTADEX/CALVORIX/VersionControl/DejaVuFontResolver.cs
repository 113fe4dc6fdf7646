using System;
using System.IO;
using PdfSharp.Fonts;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// Fonts for PDFsharp where the platform has none of the families the reports ask for (Linux):
    /// every family is drawn with DejaVu Sans, in its bold and oblique faces as asked.
    /// </summary>
    public class DejaVuFontResolver : IFontResolver
    {
        const string folder = "/usr/share/fonts/truetype/dejavu";

        static readonly object sync = new object();

        /// <summary>
        /// Installs the resolver as PDFsharp's fallback once, before the first font is made.
        /// </summary>
        public static void install()
        {
            lock (sync)
            {
                if (GlobalFontSettings.FallbackFontResolver == null)
                {
                    GlobalFontSettings.FallbackFontResolver = new DejaVuFontResolver();
                }
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            return new FontResolverInfo("DejaVuSans" + (bold ? "-Bold" : "") + (italic ? (bold ? "Oblique" : "-Oblique") : ""));
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(Path.Combine(folder, faceName + ".ttf"));
        }
    }
}
