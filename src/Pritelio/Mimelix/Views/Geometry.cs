using System.Drawing;

namespace Pritelio.Mimelix.Views
{
    /// <summary>
    /// Encapsulates tools for geometry
    /// </summary>
    public static class Geometry
    {
        /// <summary>
        /// Calculates the squared euclidean distance between two points
        /// </summary>
        public static double SquaredDistance(Point one, Point two)
        {
            // Coordinates are ints; the difference is taken as double before squaring so large
            // offsets do not overflow int.
            double dx = one.X - two.X;
            double dy = one.Y - two.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Calculates the (rounded) center of a given rectange.
        /// </summary>
        public static Point Center(Rectangle rectangle)
        {
            // Integer division truncates toward zero, so Left 1, Right 4 gives x 2 rather than
            // 2.5.
            var x = (rectangle.Right + rectangle.Left) / 2;
            var y = (rectangle.Top + rectangle.Bottom) / 2;
            return new Point(x, y);
        }
    }
}
