using System;
using System.Drawing;

namespace CALTADEX.ImageKit
{
    /// <summary>
    /// Image operations. Each returns a new image of the same depth and leaves its input as it was;
    /// the new image has no tags (CopyTags gives it the input's).
    /// </summary>
    public static class Nipl
    {
        /// <summary>
        /// Gives `to` a copy of `from`'s tags and returns `to`.
        /// </summary>
        public static ImageMemory CopyTags(ImageMemory from, ImageMemory to)
        {
            to.Tags = from.Tags.copy();
            return to;
        }

        /// <summary>
        /// The same pixels in a new image.
        /// </summary>
        public static ImageMemory Copy(ImageMemory m)
        {
            var r = new ImageMemory(m.Width, m.Height, m.BytesPerPixel);
            Array.Copy(m.pixels, r.pixels, m.pixels.Length);
            return r;
        }

        /// <summary>
        /// Each value v becomes max - v (255 or 65535).
        /// </summary>
        public static ImageMemory Invert(ImageMemory m)
        {
            var r = new ImageMemory(m.Width, m.Height, m.BytesPerPixel);
            for (int i = 0; i < m.pixels.Length; i++)
                r.pixels[i] = (ushort)(m.MaximumPossiblePixelValue - m.pixels[i]);
            return r;
        }

        /// <summary>
        /// The image scaled so that its longer side is maxSide pixels (never enlarged).
        /// </summary>
        public static ImageMemory Thumbnail(ImageMemory m, int maxSide)
        {
            var s = Math.Min(1.0, (double)maxSide / Math.Max(1, Math.Max(m.Width, m.Height)));
            return Scale(m, s);
        }

        /// <summary>
        /// The part of the image inside roi (roi is clipped to the image).
        /// </summary>
        public static ImageMemory Crop(ImageMemory m, Rectangle roi)
        {
            var c = m.Resize(Rectangle.Intersect(roi, new Rectangle(0, 0, m.Width, m.Height)));
            c.Tags = new ImageTags();
            c.Calibration = null;
            return c;
        }

        /// <summary>
        /// Scaled by s (nearest pixel): s = 0.5 halves both sides.
        /// </summary>
        public static ImageMemory Scale(ImageMemory m, double s)
        {
            var r = new ImageMemory(Math.Max(1, (int)Math.Round(m.Width * s)), Math.Max(1, (int)Math.Round(m.Height * s)), m.BytesPerPixel);
            for (int y = 0; y < r.Height; y++)
                for (int x = 0; x < r.Width; x++)
                    r.SetPixelValue(x, y, m.GetPixelValueS((int)((x + 0.5) * m.Width / r.Width), (int)((y + 0.5) * m.Height / r.Height)));
            return r;
        }

        /// <summary>
        /// Same size, content moved by dx, dy; what comes in at the edges is 0.
        /// </summary>
        public static ImageMemory Translate(ImageMemory m, int dx, int dy)
        {
            var r = new ImageMemory(m.Width, m.Height, m.BytesPerPixel);
            for (int y = 0; y < r.Height; y++)
                for (int x = 0; x < r.Width; x++)
                    r.SetPixelValue(x, y, m.GetPixelValueS(x - dx, y - dy));
            return r;
        }

        /// <summary>
        /// Mirrored left to right.
        /// </summary>
        public static ImageMemory FlipH(ImageMemory m)
        {
            var r = new ImageMemory(m.Width, m.Height, m.BytesPerPixel);
            for (int y = 0; y < r.Height; y++)
                for (int x = 0; x < r.Width; x++)
                    r.SetPixelValue(x, y, m.GetPixelValueS(m.Width - 1 - x, y));
            return r;
        }

        /// <summary>
        /// Mirrored top to bottom.
        /// </summary>
        public static ImageMemory FlipV(ImageMemory m)
        {
            var r = new ImageMemory(m.Width, m.Height, m.BytesPerPixel);
            for (int y = 0; y < r.Height; y++)
                for (int x = 0; x < r.Width; x++)
                    r.SetPixelValue(x, y, m.GetPixelValueS(x, m.Height - 1 - y));
            return r;
        }

        /// <summary>
        /// Rotated anticlockwise (as seen on screen) by angleDegrees about the centre, -90 turning it
        /// clockwise; the new image just holds the turned one, corners outside it are 0 (nearest pixel,
        /// exact for multiples of 90).
        /// </summary>
        public static ImageMemory Rotate(ImageMemory m, double angleDegrees)
        {
            var a = angleDegrees * Math.PI / 180;
            double c = Math.Round(Math.Cos(a), 12), s = Math.Round(Math.Sin(a), 12);
            var w = (int)Math.Round(Math.Abs(m.Width * c) + Math.Abs(m.Height * s));
            var h = (int)Math.Round(Math.Abs(m.Width * s) + Math.Abs(m.Height * c));
            var r = new ImageMemory(w, h, m.BytesPerPixel);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    double dx = x + 0.5 - w / 2.0, dy = y + 0.5 - h / 2.0;
                    var sx = dx * c - dy * s + m.Width / 2.0;
                    var sy = dx * s + dy * c + m.Height / 2.0;
                    if (sx >= 0 && sy >= 0)
                        r.SetPixelValue(x, y, m.GetPixelValueS((int)sx, (int)sy));
                }
            return r;
        }
    }
}
