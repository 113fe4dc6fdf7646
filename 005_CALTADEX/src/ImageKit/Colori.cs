using System;
using System.Globalization;

namespace CALTADEX.ImageKit
{
    /// <summary>
    /// An 8-bit-per-channel colour with alpha.
    /// </summary>
    public struct Colori
    {
        public Colori(byte a, byte r, byte g, byte b)
        {
            this.a = a;
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public byte a { get; set; }
        public byte r { get; set; }
        public byte g { get; set; }
        public byte b { get; set; }

        /// <summary>
        /// "#rrggbb" (opaque) or "#aarrggbb"; the '#' may be left out.
        /// </summary>
        public static Colori fromHTML(string html)
        {
            var h = html.TrimStart('#');
            var v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var a = h.Length > 6 ? (byte)(v >> 24) : (byte)255;
            return new Colori(a, (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
    }
}
