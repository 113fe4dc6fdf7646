using System;
using System.Windows;

namespace CALTADEX.UIKit {
    /// <summary>
    /// Conversions between WPF geometry and the Kit and System.Drawing types.
    /// </summary>
    public static class Conv {
        public static Kit.Pointi Pointi( Point p ) {
            return new Kit.Pointi( (int)Math.Round( p.X ), (int)Math.Round( p.Y ) );
        }

        public static double distanceTo( Point a, Point b ) {
            return ( a - b ).Length;
        }

        /// <summary>
        /// Truncates each coordinate toward zero.
        /// </summary>
        public static System.Drawing.Rectangle SDRect( Rect r ) {
            return new System.Drawing.Rectangle( (int)r.X, (int)r.Y, (int)r.Width, (int)r.Height );
        }
    }
}
