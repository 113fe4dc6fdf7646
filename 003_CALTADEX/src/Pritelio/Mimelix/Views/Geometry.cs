using System.Drawing;

namespace Pritelio.Mimelix.Views
{
    public static class Geometry
    {
        /// <summary>
        /// Leaves out the square root; fine for comparing distances, not for measuring them.
        /// </summary>
        public static double SquaredDistance(Point one, Point two)
        {
            double dx = one.X - two.X;
            double dy = one.Y - two.Y;
            return dx * dx + dy * dy;
        }
        public static Point Center(Rectangle rectangle)
        {
            // Integer division rounds toward zero, so for an even span the centre leans to the
            // lower coordinate.
            int x = (rectangle.Right + rectangle.Left) / 2;
            int y = (rectangle.Top + rectangle.Bottom) / 2;
            return new Point(x, y);
        }
    }
}
