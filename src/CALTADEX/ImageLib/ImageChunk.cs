/*
 * range_t is a plain lo/hi pair that defaults to 0,0. ImageChunk wraps a raw pixel buffer covering
 * a region of a page. It chooses a reader function once, based on the buffer's element type and
 * whether the page has a calibration, and every pixel lookup then goes through that function.
 */
using System;

namespace CALTADEX.ImageLib
{    
    public class range_t
    {
        public double lo { get; set; }
        public double hi { get; set; }
        public range_t() : this(0, 0) { }
        public range_t(double lo, double hi) { this.lo = lo; this.hi = hi; }
    }

    public class ImageChunk
    {
        internal ImageChunk(IPage page, CALTADEX.f.recti pos,
                            object rawPixelBuffer,
                            uint offset, uint pixelstride, uint rowstride)
        {
            this.pos = pos;
            this.page = page;
            this.rawPixelBuffer = rawPixelBuffer;
            this.pixelstride = pixelstride;
            this.rowstride = rowstride;
            this.offset = offset;
            // Calibrated cases are checked before plain ones, so a page with a calibration always
            // goes through lookup. Double buffers are never calibrated, and any other buffer type
            // throws.
            if (page.calibration != null && rawPixelBuffer is byte[])
                pixel = bytePixelCalibrated;
            else if (rawPixelBuffer is byte[])
                pixel = bytePixel;
            else if (page.calibration != null && rawPixelBuffer is ushort[])
                pixel = shortPixelCalibrated;
            else if (rawPixelBuffer is ushort[])
                pixel = shortPixel;
            else if (rawPixelBuffer is double[])
                pixel = realPixel;
            else throw new NotSupportedException("Unsupported pixel format");
        }
        public CALTADEX.f.recti pos { get; }
        public IPage page { get; }
        public object rawPixelBuffer { get; }
        /// <summary>
        /// Takes a flat index into the raw buffer, not x and y.
        /// </summary>
        public Func<uint, double> pixel { get; private set; }
        /// <summary>
        /// With offset 0, rowstride 300, pixelstride 3, x 2, y 1 and sample 1, the index is 300 + 6
        /// + 1 = 307.
        /// </summary>
        public double pixelXY(uint x, uint y, uint sample = 0) { return pixel(offset + y * rowstride + x * pixelstride + sample); }
        private uint offset { get; }
        private uint pixelstride { get; }
        private uint rowstride { get; }
        private double bytePixel(uint index) { return ((byte[])rawPixelBuffer)[index]; }
        private double bytePixelCalibrated(uint index) { return page.calibration.lookup(((byte[])rawPixelBuffer)[index]); }
        private double shortPixel(uint index) { return ((ushort[])rawPixelBuffer)[index]; }
        private double shortPixelCalibrated(uint index) { return page.calibration.lookup(((ushort[])rawPixelBuffer)[index]); }
        private double realPixel(uint index) { return ((double[])rawPixelBuffer)[index]; }
    }
}
