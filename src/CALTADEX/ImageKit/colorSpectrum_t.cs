namespace CALTADEX.ImageKit
{
    /// <summary>
    /// A false-colour spectrum: notches in rising position from 0 to 1; FalseColorMapper blends
    /// between neighbouring notches.
    /// </summary>
    public struct colorSpectrum_t
    {
        public colorSpectrum_t(params colorNotch_t[] notches)
        {
            this.notches = notches;
        }

        public colorNotch_t[] notches { get; set; }

        /// <summary>
        /// Black to white.
        /// </summary>
        public static readonly colorSpectrum_t def = simple(Coloris.black, Coloris.white);

        /// <summary>
        /// Black to the colour given.
        /// </summary>
        public static colorSpectrum_t simple(Colori to) => simple(Coloris.black, to);

        public static colorSpectrum_t simple(Colori from, Colori to)
            => new colorSpectrum_t(new colorNotch_t(0, from), new colorNotch_t(1, to));
    }
}
