/*
 * Turns one or more ImageMemory layers into 24-bit RGB pixels and wraps them as a GDI+ Bitmap or a
 * frozen WPF BitmapSource. Every image path funnels into bitmapRender(outw, outh, components). It
 * scales each component's pixel values to 0..1 by its lo/hi range, colours them with that
 * component's false-colour mapper and adds them into one shared byte buffer, so overlapping layers
 * blend additively. Overloads without a size take the largest width and height among the
 * components, while single-image overloads build one component with the default spectrum and
 * auto-levelled range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using CALTADEX.ImageKit;

namespace CALTADEX.UIKit
{
    /// <summary>
    /// Unsafe pixel memory format... presently 24 bit per pixel interleaved bytes.
    /// </summary>
    public sealed class BitmapRender
    {
        public int width { get; private set; }
        public int height { get; private set; }
        /// <summary>
        /// Row-major R,G,B bytes with no row padding, so pixel (x,y) starts at y*width*3 + x*3.
        /// </summary>
        public byte[] rgb_bytes { get; private set; }
        public BitmapRender(int w, int h, byte[] data)
        {
            width = w;
            height = h;
            this.rgb_bytes = data;
        }
    }
    public static class ImageMemoryRenderer
    {
        public static BitmapRender bitmapRender(IEnumerable<imageComponent_t> imageComponents)
        {
            // Max throws on an empty sequence, so at least one component is required here.
            var outw = imageComponents.Max(x => x.imageMemory.Width); var outh = imageComponents.Max(x => x.imageMemory.Height);

            return bitmapRender(outw, outh, imageComponents);
        }
        public static BitmapRender bitmapRender(int outw, int outh, IEnumerable<imageComponent_t> imageComponents)
        {
            // The new array starts at zero, so the first component is added onto black.
            var rgb = new byte[outw * outh * 3];

            var components = imageComponents.ToArray();

            for (int comp = 0; comp < components.Count(); comp++)
            {
                var display = components[comp].colorSpectrum;

                var mapper = FalseColorMapper.mapFromDisplaySettings(display);

                var hi = components[comp].range.hi; var lo = components[comp].range.lo;

                for (int y = 0; y < outh; y++)
                {
                    for (int x = 0; x < outw; x++)
                    {
                        double s = components[comp].imageMemory.GetPixelValueS(x, y);

                        // Maps the component's range onto 0..1, e.g. lo=100, hi=300 and s=250 give
                        // 0.75; values outside the range are pinned to 0 or 1 by clamp01.
                        s = (s - lo) / (hi - lo);

                        s = clamp01(s);

                        // Example: outw=10, x=2, y=1 gives k = 30 + 6 = 36.
                        var k = y * outw * 3 + x * 3;
                        var col = mapper(s);

                        // Channel sums are capped at 255, so two layers each adding 200 red give
                        // 255 rather than wrapping around.
                        rgb[k + 0] = clamp0255(rgb[k + 0] + col.r);
                        rgb[k + 1] = clamp0255(rgb[k + 1] + col.g);
                        rgb[k + 2] = clamp0255(rgb[k + 2] + col.b);

                    }
                }
            }
            return new BitmapRender(outw, outh, rgb);
        }
        public static Bitmap bitmap(IEnumerable<imageComponent_t> imageComponents)
        {
            var ow = imageComponents.Max(x => x.imageMemory.Width); var oh = imageComponents.Max(x => x.imageMemory.Height);
            return bitmap(ow, oh, imageComponents);
        }
        public static Bitmap bitmap(ImageMemory mem)
        {
            var cs = colorSpectrum_t.def;
            // Auto levels supply the lo/hi range that bitmapRender uses to normalise this image.
            var range = HistogramAnalysis.autoLevels(mem);

            return bitmap(mem.Width, mem.Height, new imageComponent_t[]
            {
                new imageComponent_t(){imageMemory = mem, colorSpectrum = cs, range = range } // original pixel memory
            });
        }
        public static Bitmap bitmap(int outw, int outh, IEnumerable<imageComponent_t> imageComponents)
        {

            var render = bitmapRender(outw, outh, imageComponents);

            try
            {
                // GDI+ 24bpp stores bytes as B,G,R while the render writes R,G,B, so red and blue
                // are swapped first.
                for (int k = 0; k < render.rgb_bytes.Length; k += 3)
                    (render.rgb_bytes[k], render.rgb_bytes[k + 2]) = (render.rgb_bytes[k + 2], render.rgb_bytes[k]);
                Bitmap BitmapOut = new Bitmap(outw, outh, PixelFormat.Format24bppRgb);
                BitmapData bmpData = BitmapOut.LockBits(new Rectangle(0, 0, outw, outh), ImageLockMode.WriteOnly, BitmapOut.PixelFormat);
                // Copies row by row: GDI+ pads 24bpp rows to 4 bytes, so the stride can exceed
                // outw*3.
                for (int y = 0; y < outh; y++)
                    System.Runtime.InteropServices.Marshal.Copy(render.rgb_bytes, y * outw * 3, bmpData.Scan0 + y * bmpData.Stride, outw * 3);
                // Unlocking before returning lets the caller draw or save the bitmap.
                BitmapOut.UnlockBits(bmpData); //unlock the bits.

                return BitmapOut;
            }
            catch(Exception ex){
                // Logs the exception, then rethrows it with its stack trace intact.
                Console.WriteLine(ex.ToString());
                throw;
            }
        }

        private static byte clamp0255(double p)
        {
            return (byte)(p > 255 ? 255 : p);

        }

        private static double clamp01(double p)
        {
            if (p > 1) return 1;
            if (p < 0) return 0;
            return p;
        }

        internal static BitmapSource bitmapSource(ImageMemory img)
        {
            var cs = colorSpectrum_t.def;
            var range = HistogramAnalysis.autoLevels(img);

            return bitmapSource(
                img.Width, img.Height, 
                new imageComponent_t[]{
                    new imageComponent_t(){imageMemory = img, range = range, colorSpectrum=cs}
                }
               );
        }
        internal static BitmapSource bitmapSource(int w, int h, IEnumerable<imageComponent_t> components)
        {
            var brend = bitmapRender(w, h, components);
            // Rgb24 matches the render's R,G,B order, so no swap is needed here, and the stride is
            // w*3 because the buffer has no padding.
            var bmpSrc = BitmapSource.Create(w, h, 96, 96,
                    System.Windows.Media.PixelFormats.Rgb24, null,
                    brend.rgb_bytes, w * 3);
            // Freezing makes the source immutable, so it can be used from threads other than the
            // one that created it.
            bmpSrc.Freeze();
            return bmpSrc;
        }
        internal static BitmapSource bitmapSource(IEnumerable<imageComponent_t> components)
        {
            // A null or empty input returns null instead of reaching Max, which would throw.
            if (components != null && components.Any())
            {
                var outw = components.Max(i => i.imageMemory.Width); var outh = components.Max(i => i.imageMemory.Height);

                var brend = bitmapRender(outw, outh, components);
                var bmpSrc = BitmapSource.Create(outw, outh, 96, 96,
                        System.Windows.Media.PixelFormats.Rgb24, null,
                        brend.rgb_bytes, outw * 3);

                bmpSrc.Freeze();

                return bmpSrc;
            }
            return null;
        }
    }

    public static class SystemDrawingExtensions
	{
        /// <summary>
        /// The quality value goes into the JPEG Quality encoder parameter, usually 0..100. First
        /// throws if no codec has the JPEG format GUID.
        /// </summary>
        public static void saveJpg(this Bitmap bmp, Stream destStream, int quality)
        {
            var codecs = ImageCodecInfo.GetImageDecoders();
            var jpegCodec = codecs.First(x => ImageFormat.Jpeg.Guid == x.FormatID);

            var myEncoder = System.Drawing.Imaging.Encoder.Quality;

            EncoderParameters myEncoderParameters =
                    new EncoderParameters(1) { Param = new EncoderParameter[] { new EncoderParameter(myEncoder, quality) } };

            bmp.Save(destStream, jpegCodec, myEncoderParameters);
        }
    }

    public class WPFWindow
    {
        /// <summary>
        /// Sizes the window to a fraction of the screen that holds it and centres it there. For
        /// example, a 1920x1080 screen at 0.75 gives 1440x810, with Left = (1920-1440)/2 = 240 and
        /// Top = (1080-810)/2 = 135, plus the screen's own origin.
        /// </summary>
        public static void SizeToScreen(System.Windows.Window w, double percent = 0.75)
        {
            var handle = new WindowInteropHelper(w).Handle;
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(handle);

            w.Width = screen.Bounds.Width * percent;
            w.Height = screen.Bounds.Height * percent;

            w.Left = screen.Bounds.Left + (screen.Bounds.Width - w.Width) / 2;
            w.Top = screen.Bounds.Top + (screen.Bounds.Height - w.Height) / 2;
        }
    }
}
