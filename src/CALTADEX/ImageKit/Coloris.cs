/*
 * Fixed opaque colours, each a Colori with alpha 255, the named channels at 255 and the others at
 * 0.
 */
namespace CALTADEX.ImageKit
{
    /// <summary>
    /// Named opaque colours.
    /// </summary>
    public static class Coloris
    {
        public static readonly Colori black = new Colori(255, 0, 0, 0);
        public static readonly Colori white = new Colori(255, 255, 255, 255);
        public static readonly Colori red = new Colori(255, 255, 0, 0);
        public static readonly Colori green = new Colori(255, 0, 255, 0);
        /// <summary>
        /// Cyan has green and blue both at 255.
        /// </summary>
        public static readonly Colori cyan = new Colori(255, 0, 255, 255);
    }
}
