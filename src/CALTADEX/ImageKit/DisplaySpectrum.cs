using System.Collections.Generic;

namespace CALTADEX.ImageKit
{
    /// <summary>
    /// The named spectra a user can view an image in, in menu order.
    /// </summary>
    public static class DisplaySpectrum
    {
        public static readonly IDictionary<string, colorSpectrum_t> spectra = new OrderedDictionary<string, colorSpectrum_t>
        {
            { "Grey", colorSpectrum_t.def },
            // Grey up to the middle, then colours change quickly over the top half so that
            // neighbouring bright values (the light steps of a wedge) stand apart.
            { "TopEndFocus", new colorSpectrum_t(
                new colorNotch_t(0, Coloris.black),
                new colorNotch_t(0.5, new Colori(255, 128, 128, 128)),
                new colorNotch_t(0.625, new Colori(255, 0, 0, 255)),
                new colorNotch_t(0.75, Coloris.cyan),
                new colorNotch_t(0.875, Coloris.green),
                new colorNotch_t(0.95, new Colori(255, 255, 255, 0)),
                new colorNotch_t(1, Coloris.red)) },
        };
    }
}
