/*
 * Holds a colour as four bytes, given to the constructor in alpha, red, green, blue order, and
 * builds an opaque one from hex text.
 */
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
        /// "#rrggbb", opaque.
        /// </summary>
        public static Colori fromHTML(string html)
        {
            var v = uint.Parse(html.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Casting to byte keeps the low eight bits of each shift, so "#ff8000" gives r 255, g
            // 128, b 0, with alpha fixed at 255.
            return new Colori(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
    }
}
