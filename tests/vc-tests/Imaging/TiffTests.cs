using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using CALTADEX.CalibrationKit;
using CALTADEX.f;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.TIFF;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Tiff.Constants;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using TiffIO = CALTADEX.ImageLib.TIFF.IO;

namespace VcTests.Imaging
{
    public class TiffTests
    {
        internal static CalibrationInfo Cal(int n) => new CalibrationInfo
        {
            wedge = new StepWedge { name = "w", steps = new[] { 0.1, 1.0, 2.0 }, unitName = "Diffuse Density", unitSymbol = "D" },
            curveType = CurveType.RODBARD, imageHash = "h", imageFile = "scan.tif", pc = "pc", timestamp = "t",
            lookupTable = Enumerable.Range(0, n).Select(i => i / 100.0).ToArray(),
        };

        [Fact] // job 1: a TIFF, its page, tags and calibration (.cal in tag 50500; .gel counts), streamed into the right values
        public async Task Job1_ReadTiffWithCalibrationAndStreamPixels()
        {
            var d = Img.Dir();
            var cal = Path.Combine(d, "a.cal");
            File.WriteAllBytes(cal, CALTADEX.CalibrationKit.IO.serializeCalibrationInfo(Cal(256)));
            var tif = Path.Combine(d, "a.tif");
            File.WriteAllBytes(tif, Img.Tiff(false, 9, 5, extra: (50500, File.ReadAllBytes(cal))));
            var img = await TiffIO.read(tif);
            var page = (TiffPage)img.page.Single();
            Assert.Equal(("a", 9u, 5u, 8u, 1u), (page.name, page.width, page.height, page.bitsPerSample, page.samplesPerPixel));
            Assert.Equal(1u, Tag.find(page.tags, TagID.Compression).intValue);
            Assert.Equal("Diffuse Density", page.calibration.unit);
            Assert.Equal(2.55, page.maxValue, 6);
            var px = await Img.Pixels(img, img.page, new recti(0, 0, 9, 5));
            Assert.Equal(45, px.Count);
            Assert.All(px, kv => Assert.Equal(Img.Value(kv.Key.Item2, kv.Key.Item3, 0, 8) / 100.0, kv.Value, 6));

            var gel = Path.Combine(d, "b.gel");
            File.WriteAllBytes(gel, Img.Tiff(true, 4, 4, bits: 16));
            var g = (await TiffIO.read(gel)).page[0];
            Assert.Equal("COUNTS", g.calibration.unit);
            Assert.Equal(300.0 * 300 / 42948, g.calibration.lookup(300), 9);
        }

        [Theory] // rules: byte order, 8/16-bit, grey/RGB, strips, LZW, LZW + horizontal predictor, sub-rectangles
        [InlineData(false, 8, 1, 1, 1, 0)]
        [InlineData(true, 8, 1, 1, 1, 3)]
        [InlineData(false, 16, 1, 1, 1, 4)]
        [InlineData(true, 16, 1, 1, 1, 0)]
        [InlineData(true, 8, 3, 1, 1, 5)]
        [InlineData(false, 8, 1, 5, 1, 7)]
        [InlineData(true, 8, 3, 5, 1, 0)]
        [InlineData(false, 8, 1, 5, 2, 6)]
        [InlineData(true, 8, 3, 5, 2, 4)]
        [InlineData(false, 16, 1, 5, 2, 3)]
        [InlineData(true, 16, 3, 5, 2, 8)]
        public async Task Decodes(bool big, int bits, int spp, int compression, int predictor, int rowsPerStrip)
        {
            var f = Path.Combine(Img.Dir(), "t.tif");
            File.WriteAllBytes(f, Img.Tiff(big, 300, 40, bits, spp, compression, predictor, rowsPerStrip));
            var img = await TiffIO.read(f);
            foreach (var r in new[] { new recti(0, 0, 300, 40), new recti(250, 10, 100, 7) })
            {
                var px = await Img.Pixels(img, img.page, r, spp);
                var want = recti.intersect(r, new recti(0, 0, 300, 40));
                Assert.Equal(want.w * want.h * spp, px.Count);
                Assert.All(px, kv => Assert.Equal(Img.Value(kv.Key.Item2, kv.Key.Item3, kv.Key.Item4, bits), kv.Value));
            }
        }

        [Fact] // rule: an independent encoder's LZW + predictor RGB TIFF reads back as its pixels
        public async Task DecodesImageSharpLzwPredictorTiff()
        {
            var f = Path.Combine(Img.Dir(), "is.tif");
            using (var src = new Image<Rgb24>(70, 30))
            {
                for (int y = 0; y < 30; y++) for (int x = 0; x < 70; x++) src[x, y] = new Rgb24((byte)(x * 3), (byte)(y * 8), (byte)(x ^ y));
                src.Save(f, new TiffEncoder { Compression = TiffCompression.Lzw, HorizontalPredictor = TiffPredictor.Horizontal, BitsPerPixel = TiffBitsPerPixel.Bit24 });
            }
            var img = await TiffIO.read(f);
            var px = await Img.Pixels(img, img.page, new recti(0, 0, 70, 30), 3);
            Assert.Equal(70 * 30 * 3, px.Count);
            Assert.All(px, kv => Assert.Equal(kv.Key.Item4 == 0 ? kv.Key.Item2 * 3 : kv.Key.Item4 == 1 ? kv.Key.Item3 * 8 : kv.Key.Item2 ^ kv.Key.Item3, kv.Value));
        }

        [Fact] // rule: unreadable and truncated files fail with TiffReadException
        public async Task UnreadableOrTruncatedFilesFail()
        {
            var d = Img.Dir();
            var full = Img.Tiff(false, 50, 50);
            var lzw = Img.Tiff(true, 50, 50, compression: 5);
            string file(string n, byte[] b) { var p = Path.Combine(d, n); File.WriteAllBytes(p, b); return p; }
            await Assert.ThrowsAsync<TiffReadException>(() => TiffIO.read(file("text.tif", Encoding.ASCII.GetBytes("not a tiff file"))));
            await Assert.ThrowsAsync<TiffReadException>(() => TiffIO.read(file("hdr.tif", full.Take(5).ToArray())));
            // pixel data beyond the end of the file, and LZW data that stops before its end code
            await Assert.ThrowsAsync<TiffReadException>(() => pixels(file("cut.tif", patch(full, 273, full.Length - 5))));
            await Assert.ThrowsAsync<TiffReadException>(() => pixels(file("lzw.tif", patch(lzw, 279, 40))));
        }

        static async Task pixels(string f) { var i = await TiffIO.read(f); await Img.Pixels(i, i.page, new recti(0, 0, 50, 50)); }

        /// <summary>Sets the one-strip LONG value of a tag (little- or big-endian file) to v.</summary>
        static byte[] patch(byte[] tiff, int id, long v)
        {
            var b = (byte[])tiff.Clone();
            bool big = b[0] == 77;
            int rd(int at, int n) => Enumerable.Range(0, n).Aggregate(0, (a, i) => a | b[at + (big ? n - 1 - i : i)] << (8 * i));
            int ifd = rd(4, 4), n = rd(ifd, 2);
            for (int e = ifd + 2; e < ifd + 2 + n * 12; e += 12)
                if (rd(e, 2) == id)
                    for (int i = 0; i < 4; i++) b[e + 8 + (big ? 3 - i : i)] = (byte)(v >> (8 * i));
            return b;
        }
    }
}
