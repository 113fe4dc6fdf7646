/*
 * Covers the kernel's ImageMemory and its helpers. These include ImageIO's TIFF read and write
 * with tags and 16-bit byte order, Nipl's geometry and inversion, the histogram, auto levels and
 * false-colour maps. LabScan calibration is also checked: fitting, XML and tag round trips, and
 * too few points. The file ends with the winding-number test and Kit's mapi and XML parsing.
 * Inputs come from Img.tiff or img, and round trips go through files in a temp folder.
 */
using System;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CALTADEX.CalibrationKit;
using CALTADEX.f;
using CALTADEX.Kit;
using CALTADEX.ImageKit;
using CALTADEX.ImageKit.Internal;
using Xunit;
using LS = CALTADEX.ImageKit.Internal.LabScanCalibration;
using CALTADEX.Tests.Imaging;

namespace CALTADEX.Tests.Kernel
{
    public class KernelTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own folder, which Dispose
        /// deletes.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("kernel-").FullName;
        public void Dispose() => Directory.Delete(dir, true);
        string tmp(string ext) => Path.Combine(dir, Guid.NewGuid().ToString("N") + ext);

        /// <summary>
        /// Fills a w×h image with bpp bytes per pixel from f through SetPixelValue.
        /// </summary>
        static ImageMemory img(int w, int h, int bpp, Func<int, int, int> f)
        {
            var m = new ImageMemory(w, h, bpp);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    m.SetPixelValue(x, y, f(x, y));
            return m;
        }

        static int[][] rows(ImageMemory m)
            => Enumerable.Range(0, m.Height).Select(y => Enumerable.Range(0, m.Width).Select(x => m.GetPixelValueS(x, y)).ToArray()).ToArray();

        /// <summary>
        /// Writes through ImageIO to a file and reads it back, so tags and pixels cross a real
        /// save.
        /// </summary>
        ImageMemory roundTrip(ImageMemory m)
        {
            var f = tmp(".tif");
            File.WriteAllBytes(f, ImageIO.write(m));
            return ImageIO.read(f);
        }

        [Theory] // job 1: read, write, read back
        [InlineData(8)]
        [InlineData(16)]
        public void readWriteKeepsPixels(int bits)
        {
            // Both formulas stay in range: the 8-bit maximum is 240 + 12 = 252 and the 16-bit
            // maximum is 54000 + 1200 + 0x1234 = 59860.
            Func<int, int, int> f = (x, y) => bits == 8 ? x * 40 + y * 3 : x * 9000 + y * 300 + 0x1234;
            var path = tmp(".tif");
            // The 8-bit input is little-endian LZW with a predictor; the 16-bit input is
            // big-endian and uncompressed.
            File.WriteAllBytes(path, bits == 8 ? Img.tiff(false, 7, 5, compression: 5, predictor: 2, px: (x, y, s) => f(x, y)) : Img.tiff(true, 7, 5, bits: 16, px: (x, y, s) => f(x, y)));
            var m = ImageIO.read(path);
            Assert.Equal(bits / 8, m.BytesPerPixel);
            Assert.Equal(rows(img(7, 5, bits / 8, f)), rows(m));
            Assert.Equal(rows(m), rows(roundTrip(m)));
        }

        [Fact] // a save writes no placeholder for a tag the reader can't decode (DOUBLE), and keeps an XMP's bytes
        public void saveLeavesOutUndecodedTagsAndKeepsXmp()
        {
            var xmp = System.Text.Encoding.UTF8.GetBytes("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"/>");
            // Tag 700 carries the XMP bytes and tag 33550 carries 24 zero bytes.
            var bytes = Img.tiff(false, 2, 2, extra: new (ushort, byte[])[] { (700, xmp), (33550, new byte[24]) });
            // The first IFD entry follows the IFD offset and the 2-byte entry count.
            var e = BitConverter.ToInt32(bytes, 4) + 2;
            while (BitConverter.ToUInt16(bytes, e) != 33550) e += 12;
            // 3 DOUBLEs are 24 bytes, so the out-of-line data still matches the entry. The low
            // bytes come first because the file is little-endian.
            bytes[e + 2] = 12; // DOUBLE x 3 in place of UNDEFINED x 24
            bytes[e + 4] = 3;
            var path = tmp(".tif");
            File.WriteAllBytes(path, bytes);
            // Reads through ImageIO and writes over the same file, so the second read sees only
            // what the writer kept.
            File.WriteAllBytes(path, ImageIO.write(ImageIO.read(path)));
            var tags = ((CALTADEX.ImageLib.TIFF.TiffPage)CALTADEX.ImageLib.TIFF.IO.read(path).Result.page[0]).tags;
            Assert.DoesNotContain(tags, t => t.id == 33550 || t.value is string s && s.Contains("unsupported"));
            Assert.Equal(xmp, tags.Single(t => t.id == 700).value);
        }

        [Fact] // a page without BitsPerSample (allowed, bilevel) has the format's default depth of 1
        public async Task tiffWithoutBitsPerSampleHasDepthOne()
        {
            var bytes = Img.tiff(false, 2, 2);
            // Finds the BitsPerSample entry, tag 258.
            var e = BitConverter.ToInt32(bytes, 4) + 2;
            while (BitConverter.ToUInt16(bytes, e) != 258) e += 12;
            bytes[e] = 0xE8; bytes[e + 1] = 0xFD; // tag 65000 in its place
            var path = tmp(".tif");
            File.WriteAllBytes(path, bytes);
            var page = (CALTADEX.ImageLib.TIFF.TiffPage)(await CALTADEX.ImageLib.TIFF.IO.read(path)).page[0];
            // With a depth of 1, the largest value is 1.
            Assert.Equal((1u, 1.0), (page.bitsPerSample, page.maxValue));
        }

        [Fact]
        public void write16BitIsLittleEndianTagsSurviveOutsideReadsZero()
        {
            // The 16-bit values across a row are 0x1234, 0x1235 and 0x1236.
            var m = img(3, 2, 2, (x, y) => 0x1234 + x);
            m.Tags.AddOrReplace(270, "scan");
            m.Tags.AddOrReplace(282, new[] { 72.5 });
            m.Tags.AddOrReplace(CustomTags.ResolutionUnit, new ushort[] { 2 });
            m.Tags.AddOrReplace(CustomTags.TLCalibration, TiffTests.cal(65536));
            m.Tags.AddOrReplace(254, new uint[] { 0 });
            var bytes = ImageIO.write(m);
            // After "II" and 42, the first pixel sits at offset 8, low byte first.
            Assert.Equal(new byte[] { (byte)'I', (byte)'I', 42, 0, 0x34, 0x12 }, bytes.Take(4).Concat(bytes.Skip(8).Take(2)));

            var back = roundTrip(m);
            // Pixel (2,1) is 0x1234 + 2.
            Assert.Equal(0x1236, back.GetPixelValueS(2, 1));
            Assert.Equal("scan", back.Tags.Get<string>(270));
            Assert.Equal(new[] { 72.5 }, back.Tags.Get<double[]>(282));
            Assert.Equal(new ushort[] { 2 }, back.Tags.Get<ushort[]>(CustomTags.ResolutionUnit));
            Assert.Equal(new uint[] { 0 }, back.Tags.Get<uint[]>(254));
            // Entry 65535 of cal(65536) is 65535/100.
            Assert.Equal(655.35, back.Tags.Get<CalibrationInfo>(CustomTags.TLCalibration).lookupTable[65535]);
            Assert.False(back.Tags.Contains(256)); // layout tags are the writer's own
            // Coordinates outside the image, including the int extremes, read as 0 instead of
            // throwing.
            foreach (var (x, y) in new[] { (-1, 0), (0, -1), (3, 0), (0, 2), (int.MaxValue, int.MinValue) })
                Assert.Equal(0, back.GetPixelValueS(x, y));

            var rgb = tmp(".tif");
            File.WriteAllBytes(rgb, Img.tiff(false, 2, 2, spp: 3));
            // ImageIO.read rejects a three-sample TIFF.
            Assert.Throws<NotSupportedException>(() => ImageIO.read(rgb));
        }

        [Fact] // job 2
        public void niplGeometryAndInvert()
        {
            var m = img(3, 2, 1, (x, y) => 10 * y + x + 1); // 1 2 3 / 11 12 13
            m.Tags.AddOrReplace(270, "t");
            // 8-bit inversion is 255 − v, so 1 becomes 254.
            Assert.Equal(new[] { new[] { 254, 253, 252 }, new[] { 244, 243, 242 } }, rows(Nipl.Invert(m)));
            Assert.Equal(new[] { new[] { 3, 2, 1 }, new[] { 13, 12, 11 } }, rows(Nipl.FlipH(m)));
            Assert.Equal(new[] { new[] { 11, 12, 13 }, new[] { 1, 2, 3 } }, rows(Nipl.FlipV(m)));
            // −90 turns clockwise: the left column, read bottom up, becomes the top row.
            Assert.Equal(new[] { new[] { 11, 1 }, new[] { 12, 2 }, new[] { 13, 3 } }, rows(Nipl.Rotate(m, -90)));
            Assert.Equal(new[] { new[] { 3, 13 }, new[] { 2, 12 }, new[] { 1, 11 } }, rows(Nipl.Rotate(m, 90)));
            Assert.Equal(rows(Nipl.FlipV(Nipl.FlipH(m))), rows(Nipl.Rotate(m, 180)));
            // Pixels shift right and down by one. Vacated cells are 0, and pixels pushed off the
            // edge are lost.
            Assert.Equal(new[] { new[] { 0, 0, 0 }, new[] { 0, 1, 2 } }, rows(Nipl.Translate(m, 1, 1)));
            var big = Nipl.Scale(m, 2);
            // Each source pixel fills a 2×2 block: (1,1) shows source (0,0) and (5,3) shows (2,1).
            Assert.Equal((6, 4, 1, 13), (big.Width, big.Height, big.GetPixelValueS(1, 1), big.GetPixelValueS(5, 3)));
            var thumb = Nipl.Thumbnail(m, 2);
            // A limit of 2 turns the 3×2 image into 2×1.
            Assert.Equal((2, 1), (thumb.Width, thumb.Height));
            // The crop is clipped to the image: x from 1 and both rows.
            Assert.Equal(new[] { new[] { 2, 3 }, new[] { 12, 13 } }, rows(Nipl.Crop(m, new Rectangle(1, 0, 5, 5))));
            var r = m.Resize(new Rectangle(1, 1, 3, 2));
            // Copies from offset (1,1) into a 3×2 canvas, fills the rest with 0 and keeps the
            // tags.
            Assert.Equal(new[] { new[] { 12, 13, 0 }, new[] { 0, 0, 0 } }, rows(r));
            Assert.Equal("t", r.Tags.Get<string>(270));
            Assert.Equal(rows(m), rows(Nipl.Copy(m))); // what the editor's recipe starts from
            var inv = Nipl.Invert(m);
            // Invert's result starts without tags; CopyTags fills in the target and returns that
            // same object.
            Assert.False(inv.Tags.Contains(270));
            Assert.Same(inv, Nipl.CopyTags(m, inv));
            Assert.Equal("t", inv.Tags.Get<string>(270));
            // 16-bit inversion is 65535 − v.
            Assert.Equal(65535 - 7, Nipl.Invert(img(1, 1, 2, (x, y) => 7)).GetPixelValueS(0, 0));
        }

        [Fact] // job 3: the inspector's histogram, auto levels, and an empty image
        public void histogramReduceAndEmpty()
        {
            var m = img(16, 16, 1, (x, y) => 16 * y + x); // each value once
            var h = new Histogram(m);
            // 256 bins, 256 pixels recorded, one pixel of value 200.
            Assert.Equal((256, 256L, 1L), (h.Size, h.PixelsRecorded, h.GetCountForIndex(200)));
            var r = new Histogram(m).reduce(100).values;
            Assert.Equal(100, r.Length);
            Assert.Equal(256, r.Sum());
            // 256 values into 100 bins is 2.56 per bin, so the first bin takes 0, 1 and 2.
            Assert.Equal(3, r[0]); // values 0,1,2
            // A 0×0 image throws instead of giving an empty histogram.
            Assert.Throws<HistogramEmptyException>(() => new Histogram(new ImageMemory(0, 0, 1)));
        }

        [Theory] // auto levels: lo 0.9 x the lowest value, hi where the count first passes 99.5%
        [InlineData(200, 200, 1000, 180, 200)]   // one value
        [InlineData(100, 250, 996, 90, 100)]     // 4 bright pixels in 1000 are ignored
        [InlineData(100, 250, 995, 90, 250)]     // exactly 99.5% does not pass it
        [InlineData(0, 40000, 999, 0, 0)]        // all black but one bright pixel, 16-bit
        public void autoLevelsEdges(int low, int high, int lowCount, int lo, int hi)
        {
            // There are 1000 pixels; the first lowCount in raster order hold low and the rest
            // high. Values above 255 use a 2-byte image.
            var m = img(100, 10, high > 255 ? 2 : 1, (x, y) => y * 100 + x < lowCount ? low : high);
            var range = HistogramAnalysis.autoLevels(m);
            Assert.Equal((lo, hi), (range.lo, range.hi));
        }

        [Fact] // job 4
        public void spectraMapEndsAndBetween()
        {
            var red = FalseColorMapper.mapFromDisplaySettings(colorSpectrum_t.simple(Coloris.red));
            // Position 0 maps to black and 1 to red.
            Assert.Equal(Coloris.black, red(0));
            Assert.Equal(Coloris.red, red(1));
            // Halfway gives half red.
            Assert.Equal(new Colori(255, 128, 0, 0), red(0.5));
            // Positions outside 0..1 are clamped to the ends.
            Assert.Equal(Coloris.black, red(-3));
            Assert.Equal(Coloris.red, red(7));
            // The default spectrum is grey, 64 at a quarter.
            Assert.Equal(new Colori(255, 64, 64, 64), FalseColorMapper.mapFromDisplaySettings(colorSpectrum_t.def)(0.25));
            var top = FalseColorMapper.mapFromDisplaySettings(DisplaySpectrum.spectra["TopEndFocus"]);
            Assert.Equal((Coloris.black, new Colori(255, 128, 128, 128), Coloris.red), (top(0), top(0.5), top(1)));
        }

        static LS linear(bool origin, params double[] raw)
        {
            // The points lie exactly on 0.5 + 0.01·raw. Point i's rect spans i..i+2 across and
            // 5..7 down.
            var c = new LS(8) { UpdateForceThroughOrigin = origin };
            c.AddSamplePoints(raw.Select((r, i) => new CIntensityCalibrationSamplePoint
            {
                m_rawValue = r, m_calibValue = 0.5 + 0.01 * r,
                m_tifSampleArea = new CIntensityCalibrationSamplePoint.SamplePointRect { Left = i, Right = i + 2, Top = 5, Bottom = 7 },
            }).ToList());
            return c;
        }

        [Fact] // issue 6 job 3: points in, table out, saved and loaded, carried in an image's tags
        public void labScanTableXmlAndTag()
        {
            var c = linear(false, 10, 50, 100, 200);
            var table = c.CreateCalibrationTable(256);
            Assert.True(c.IsValid());
            // At 100 the fit gives 0.5 + 1.0 = 1.5; at 20 it gives 0.7.
            Assert.Equal(1.5, table[100], 9);
            Assert.Equal(0.7, c.GetCalibrated(20), 9);

            var file = tmp(".xml");
            // The units are changed before saving so their round trip is checked.
            c.UpdateCalibrationUnits = LS.CalibrationUnits.INTEN_CAL_UNITS_TRANSMISSION_DENSITY;
            c.SaveXmlFile(file);
            var loaded = new LS(8);
            loaded.LoadXmlFile(file);
            Assert.Equal(LS.CalibrationUnits.INTEN_CAL_UNITS_TRANSMISSION_DENSITY, loaded.UpdateCalibrationUnits);
            Assert.Equal(new[] { 10.0, 50, 100, 200 }, loaded.GetSamplePoints().Select(p => p.m_rawValue));
            // Point 2's rect is 2..4 by 5..7, so its centre is (3,6).
            Assert.Equal(new Point(3, 6), loaded.GetSamplePoints()[2].GetCentrePoint());
            Assert.Equal(table, loaded.CreateCalibrationTable(256));

            var m = img(4, 4, 1, (x, y) => x + y);
            m.Tags.AddOrReplace<ICalibrateLikeLabScan>(CustomTags.LabScanCalibrationInformation, c);
            var tag = roundTrip(m).Tags.Get<ICalibrateLikeLabScan>(CustomTags.LabScanCalibrationInformation);
            // The calibration comes back as its parameter and curve-point arrays and is rebuilt
            // from them.
            var rebuilt = new LS(tag.IntensityCalParametersArray, tag.IntensityCalCurvePointsArray, 8);
            Assert.Equal(table, rebuilt.CreateCalibrationTable(256));
            m.Tags.AddOrReplace<ICalibrateLikeLabScan>(CustomTags.LabScanCalibrationInformation, null); // what the editor does to clear it
            Assert.Null(roundTrip(m).Tags.Get<ICalibrateLikeLabScan>(CustomTags.LabScanCalibrationInformation));

            // a curve given without points (direct method): c0 = 0.5, c1 = 0.01
            var direct = new LS(new double[] { 0, 0, 1, 0, 0.5, 0.01 }, new double[0], 8);
            // 0.5 + 0.01 · 100.
            Assert.Equal(1.5, direct.CreateCalibrationTable(256)[100], 9);
        }

        [Theory] // too few points: quadratic needs 3, cubic through the origin 3
        [InlineData(LS.CurveTypeUsed.INTEN_CAL_CURVE_QUADRATIC, false, 2)]
        [InlineData(LS.CurveTypeUsed.INTEN_CAL_CURVE_CUBIC, true, 2)]
        public void labScanTooFewPoints(LS.CurveTypeUsed type, bool origin, int n)
        {
            var c = linear(origin, Enumerable.Range(1, n).Select(i => 20.0 * i).ToArray());
            c.UpdateCurveTypeUsed = type;
            // Two points at 20 and 40 cannot fix a quadratic, or a cubic forced through the
            // origin.
            Assert.Throws<InvalidOperationException>(() => c.CreateCalibrationTable(256));
            Assert.False(c.IsValid());
            // After the failed fit, the calibration is invalid and GetCalibrated returns 0.
            Assert.Equal(0, c.GetCalibrated(100));
            // Adds three more points (20, 40, 60), so five are present, some raw values repeated,
            // and the fit then succeeds.
            c.AddSamplePoints(linear(origin, Enumerable.Range(1, n + 1).Select(i => 20.0 * i).ToArray()).GetSamplePoints());
            c.CreateCalibrationTable(256);
            Assert.True(c.IsValid());
        }

        [Fact]
        public void labScanOriginForcingAndHighPowers()
        {
            var free = linear(false, 10, 100, 200);
            var forced = linear(true, 10, 100, 200);
            // Without forcing, the intercept 0.5 appears at 0. Forcing puts the table's start at
            // 0.
            Assert.Equal(0.5, free.CreateCalibrationTable(256)[0], 9);
            Assert.Equal(0.0, forced.CreateCalibrationTable(256)[0]);
            // Σxy = 6 + 150 + 500 = 656 and Σx² = 100 + 10000 + 40000 = 50100, so 200 maps to
            // about 2.619.
            Assert.Equal(200 * 656.0 / 50100, forced.GetCalibrated(200), 9); // least squares through 0: slope = sum(xy)/sum(xx)

            var cubic = new LS(16) { UpdateCurveTypeUsed = LS.CurveTypeUsed.INTEN_CAL_CURVE_CUBIC };
            cubic.AddSamplePoints(new[] { 1000.0, 9000, 20000, 41000, 65000 }.Select(r => new CIntensityCalibrationSamplePoint { m_rawValue = r, m_calibValue = 2 + 1e-10 * r * r * r }).ToList());
            var t = cubic.CreateCalibrationTable(65536);
            Assert.True(cubic.IsValid());
            // Five exact points fix the 16-bit cubic. At 30000 it gives 2 + 2.7 = 4.7, checked to
            // 6 decimal places.
            Assert.Equal(2 + 1e-10 * 30000.0 * 30000 * 30000, t[30000], 6);
        }

        [Fact] // the winding rule counts a clockwise polygon's inside points as inside
        public void windingRuleFindsPointsInsideEitherOrientation()
        {
            // The ring is closed by repeating its first point, and the reversed copy has the other
            // orientation.
            var square = new[] { new vec2(0, 0), new vec2(0, 10), new vec2(10, 10), new vec2(10, 0), new vec2(0, 0) };
            Assert.True(Geometry.wn_PnPoly(5, 5, square));
            Assert.True(Geometry.wn_PnPoly(5, 5, Enumerable.Reverse(square).ToArray()));
            Assert.False(Geometry.wn_PnPoly(15, 5, square));
        }

        [Fact] // Kit: each pass of mapi numbers from 0
        public void kitMapiIndexesEachPassFromZero()
        {
            var m = new[] { "a", "b" }.mapi((i, x) => x + i);
            // Count() enumerates once and Equal enumerates again, so both passes must start at
            // index 0.
            Assert.Equal(2, m.Count());
            Assert.Equal(new[] { "a0", "b1" }, m);
        }

        [Fact] // Kit: values read back from XML as written, wide integers and dot-decimal numbers in any culture
        public void kitXmlValuesReadBackAsWritten()
        {
            var dict = TLDictXML.parseDict(new XElement("d", TLDictXML.valueDictXML(new TLDict(new[] {
                new KeyValuePair<string, object>("small", 7), new KeyValuePair<string, object>("large", 5000000000L), new KeyValuePair<string, object>("unsigned", 4000000000u) }))));
            // The int stays int and the long stays long; the uint comes back as long.
            Assert.Equal(new object[] { 7, 5000000000L, 4000000000L }, new[] { "small", "large", "unsigned" }.Select(k => dict.values[k]));
            var culture = CultureInfo.CurrentCulture;
            // German formatting uses a decimal comma, yet "0.25" must still parse as a dot
            // decimal. The previous culture is restored in finally.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal(0.25, XMLParsing.getDouble(new XAttribute("v", "0.25"))); }
            finally { CultureInfo.CurrentCulture = culture; }
        }
    }
}
