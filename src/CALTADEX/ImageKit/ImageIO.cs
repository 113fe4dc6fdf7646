using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using CALTADEX.CalibrationKit;
using CALTADEX.ImageKit.Internal;
using CALTADEX.ImageKit.TiffOut;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.TIFF;
using CALTADEX.f;

namespace CALTADEX.ImageKit
{
    /// <summary>
    /// TIFF files in and out of memory. Reading goes through the image library's TIFF reader.
    /// </summary>
    public static class ImageIO
    {
        /// <summary>
        /// The file patterns read accepts, for a file dialog's filter.
        /// </summary>
        public const string filenameFilterForSupportedImageTypes = "*.tif;*.tiff;*.gel";

        /// <summary>
        /// The first page of an 8- or 16-bit grey TIFF (or .gel) with its tags.
        /// </summary>
        /// <exception cref="TiffReadException">not a readable TIFF</exception>
        /// <exception cref="NotSupportedException">not 8- or 16-bit grey</exception>
        public static ImageMemory read(string path)
        {
            // run on the thread pool so a caller on a UI thread can wait for the reader's awaits
            var image = Task.Run(() => ImageLib.TIFF.IO.read(path)).GetAwaiter().GetResult();
            var page = (TiffPage)image.page[0];
            if (page.samplesPerPixel != 1 || (page.bitsPerSample != 8 && page.bitsPerSample != 16))
                throw new NotSupportedException($"Only 8- or 16-bit grey images are supported ({page.samplesPerPixel} x {page.bitsPerSample} bits)");
            var m = new ImageMemory((int)page.width, (int)page.height, (int)page.bitsPerSample / 8);
            // raw values: with a calibration the chunks would give calibrated ones
            page.calibration = null;
            Task.Run(() => image.visit(new IPage[] { page }, new recti(0, 0, m.Width, m.Height), (i, chunk) =>
            {
                var p = chunk.pos;
                for (int y = Math.Max(p.y, 0); y < Math.Min(p.y + p.h, m.Height); y++)
                    for (int x = Math.Max(p.x, 0); x < Math.Min(p.x + p.w, m.Width); x++)
                        m.SetPixelValue(x, y, (int)chunk.pixelXY((uint)(x - p.x), (uint)(y - p.y)));
            })).GetAwaiter().GetResult();
            // a tag of a field type the reader doesn't decode comes as a placeholder text, not its bytes: left out
            foreach (var t in page.tags.Where(t => !TiffWriter.isLayoutTag((int)t.id) && !(t.value is string s && s.StartsWith("[unsupported field data type"))))
                m.Tags.AddOrReplace((int)t.id, fromTiff((int)t.id, t.value, m));
            return m;
        }

        /// <summary>
        /// The image as TIFF bytes with its tags, and the tags given (which replace any of the same
        /// number).
        /// </summary>
        public static byte[] write(ImageMemory m, params GenericTag[] extra)
        {
            var tags = new Dictionary<int, object>();
            foreach (var t in m.Tags.all)
                tags[t.Key] = toTiff(t.Value);
            foreach (var t in extra)
                tags[t.tagID] = t.content;
            return TiffWriter.write(m, tags);
        }

        public static void write(ImageMemory m, string filename)
        {
            File.WriteAllBytes(filename, write(m));
        }

        static object fromTiff(int id, object value, ImageMemory m)
        {
            if (id == CustomTags.TLCalibration && value is byte[] c)
                return CalibrationKit.IO.calibrationInfo(XElement.Parse(Encoding.UTF8.GetString(c)));
            if (id == CustomTags.LabScanCalibrationInformation && value is byte[] l)
                return LabScanCalibration.fromXml(XElement.Parse(Encoding.UTF8.GetString(l)), m.BytesPerPixel * 8);
            // ASCII comes with its terminating NUL, which the writer adds again
            return value is string s ? s.TrimEnd('\0') : value;
        }

        static object toTiff(object value)
        {
            switch (value)
            {
                case CalibrationInfo c:
                    return CalibrationKit.IO.serializeCalibrationInfo(c);
                case ICalibrateLikeLabScan l when l.IntensityCalParametersArray != null:
                    return Encoding.UTF8.GetBytes(LabScanCalibration.xml(l.IntensityCalParametersArray, l.IntensityCalCurvePointsArray).ToString());
            }
            return value;
        }
    }
}
