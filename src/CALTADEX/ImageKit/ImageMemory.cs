using System;
using System.Drawing;

namespace CALTADEX.ImageKit
{
    /// <summary>
    /// An 8- or 16-bit grey image held in memory, with the TIFF tags it was read with (or is to be
    /// written with). Pixels are kept row by row as ushort whatever the depth.
    /// </summary>
    public class ImageMemory
    {
        public ImageMemory(int width, int height, int bytesPerPixel)
        {
            if (bytesPerPixel != 1 && bytesPerPixel != 2)
                throw new NotSupportedException("Only 8- or 16-bit grey images are supported");
            Width = width;
            Height = height;
            BytesPerPixel = bytesPerPixel;
            pixels = new ushort[width * height];
            Tags = new ImageTags();
        }

        internal readonly ushort[] pixels;

        public int Width { get; }
        public int Height { get; }
        public int BytesPerPixel { get; }
        public int MaximumPossiblePixelValue => BytesPerPixel == 1 ? 255 : 65535;

        public ImageTags Tags { get; internal set; }

        /// <summary>
        /// The calibrated value of each raw pixel value, as LabScanCalibration.CreateCalibrationTable
        /// makes it; null when the image is not calibrated.
        /// </summary>
        public double[] Calibration { get; set; }

        /// <summary>
        /// The pixel at x,y; 0 outside the image, so images of different sizes can be read at the same
        /// coordinates.
        /// </summary>
        public int GetPixelValueS(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height)
                return 0;
            return pixels[y * Width + x];
        }

        internal void SetPixelValue(int x, int y, int v)
        {
            pixels[y * Width + x] = (ushort)v;
        }

        /// <summary>
        /// A new canvas of roi's size holding this image's pixels from roi's top-left: a crop where roi
        /// lies inside, padding with 0 where it reaches outside. Tags and calibration go with it.
        /// </summary>
        public ImageMemory Resize(Rectangle roi)
        {
            var r = new ImageMemory(roi.Width, roi.Height, BytesPerPixel);
            for (int y = 0; y < r.Height; y++)
                for (int x = 0; x < r.Width; x++)
                    r.SetPixelValue(x, y, GetPixelValueS(roi.X + x, roi.Y + y));
            r.Tags = Tags.copy();
            r.Calibration = Calibration;
            return r;
        }
    }
}
