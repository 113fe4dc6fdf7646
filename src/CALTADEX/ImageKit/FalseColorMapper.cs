using System;

namespace CALTADEX.ImageKit
{
    public static class FalseColorMapper
    {
        /// <summary>
        /// Maps s (0..1) onto the spectrum: the colour blended linearly between the two notches either
        /// side of s; the first notch's colour below it, the last's above it.
        /// </summary>
        public static Func<double, Colori> mapFromDisplaySettings(colorSpectrum_t spectrum)
        {
            var n = spectrum.notches;
            return s =>
            {
                if (!(s > n[0].p))
                    return n[0].c;
                for (int i = 1; i < n.Length; i++)
                {
                    if (s <= n[i].p)
                    {
                        var t = (s - n[i - 1].p) / (n[i].p - n[i - 1].p);
                        Colori a = n[i - 1].c, b = n[i].c;
                        return new Colori(mix(a.a, b.a, t), mix(a.r, b.r, t), mix(a.g, b.g, t), mix(a.b, b.b, t));
                    }
                }
                return n[n.Length - 1].c;
            };
        }

        static byte mix(byte a, byte b, double t) => (byte)Math.Round(a + (b - a) * t);
    }
}
