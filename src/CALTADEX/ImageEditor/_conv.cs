/*
 * Converts a WPF color to the kit's Colori, passing alpha first and then red, green and blue.
 */
using SL = System.Windows.Media;

namespace CALTADEX.ImageEditor {
    public static class _conv {
        public static CALTADEX.ImageKit.Colori Colori(this SL.Color c) {
            return new CALTADEX.ImageKit.Colori(c.A, c.R, c.G, c.B);
        }
    }
}
