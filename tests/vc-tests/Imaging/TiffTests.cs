/*
 * Checks the TIFF reader. It must give a page's size, depth, tags and table-mapped values from a
 * .cal in tag 50500. It must also give a .gel file's counts and an OD curve from tag 65010.
 * Decoding is tried across byte order, depth, sample count, strip size, LZW and predictor over a
 * full and an overhanging rectangle, and on a file from ImageSharp's encoder. Garbage and
 * truncated files must raise TiffReadException. cal builds the calibration that CalibrationTests
 * and KernelTests reuse.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CALTADEX.CalibrationKit;
using CALTADEX.f;
using CALTADEX.ImageLib.TIFF;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Tiff.Constants;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using TiffIO = CALTADEX.ImageLib.TIFF.IO;

namespace CALTADEX.Tests.Imaging
{
    public class TiffTests
    {
        /// <summary>
        /// The table holds i/100, so entry 255 is 2.55 and entry 65535 is 655.35.
        /// </summary>
        internal static CalibrationInfo cal(int n) => new CalibrationInfo
        {
            wedge = new StepWedge { name = "w", steps = new[] { 0.1, 1.0, 2.0 }, unitName = "Diffuse Density", unitSymbol = "D" },
            curveType = CurveType.RODBARD, imageHash = "h", imageFile = "scan.tif", pc = "pc", timestamp = "t",
            lookupTable = Enumerable.Range(0, n).Select(i => i / 100.0).ToArray(),
        };

        [Fact] // job 1: a TIFF, its page, tags and calibration (.cal in an UNDEFINED tag 50500 of a big-endian file; .gel counts; a Melanie curve in tag 65010), streamed into the right values
        public async Task job1ReadTiffWithCalibrationAndStreamPixels()
        {
            var d = Img.dir();
            File.WriteAllBytes(d + "/a.cal", CALTADEX.CalibrationKit.IO.serializeCalibrationInfo(cal(256)));
            var img = await ImageLibJobTests.tiff(d, "a.tif", Img.tiff(true, 9, 5, extra: (50500, File.ReadAllBytes(d + "/a.cal"))));
            var page = (TiffPage)img.page.Single();
            // The page name is the file name without its extension. Compression 1 means
            // uncompressed.
            Assert.Equal(("a", 9u, 5u, 8u, 1u, 1u), (page.name, page.width, page.height, page.bitsPerSample, page.samplesPerPixel, Tag.find(page.tags, TagID.Compression).intValue));
            Assert.Equal(("Diffuse Density", 2.55), (page.calibration.unit, page.maxValue));
            var px = await Img.pixels(img, img.page, new recti(0, 0, 9, 5));
            Assert.Equal(45, px.Count);
            // Every raw sample goes through the table. Pixel (3,2) holds 47, so it reads as 0.47.
            Assert.All(px, kv => Assert.Equal(Img.value(kv.Key.Item2, kv.Key.Item3, 0, 8) / 100.0, kv.Value, 9));
            var gel = (await ImageLibJobTests.tiff(d, "b.gel", Img.tiff(false, 4, 4, bits: 16))).page[0].calibration;
            // The .gel extension alone gives COUNTS; lookup(300) is 300²/42948, about 2.096.
            Assert.Equal(("COUNTS", 300.0 * 300 / 42948), (gel.unit, gel.lookup(300)));
            var xml = "<?xml version=\"1.0\" encoding=\"utf-16\"?><Curve><MaxGreyLevel>255</MaxGreyLevel><Parameters><Coef1>0.1</Coef1><Coef2>0.4</Coef2><Coef3>-0.03</Coef3></Parameters></Curve>";
            var melanie = new byte[] { 0, 0, 0, 0, 7, 0, (byte)xml.Length, 0 }.Concat(Encoding.UTF8.GetBytes(xml)).ToArray(); // type 7, 16-bit length, then the XML
            var od = (await ImageLibJobTests.tiff(d, "c.tif", Img.tiff(false, 4, 4, extra: (65010, melanie)))).page[0].calibration;
            // At grey level 0 the curve gives Coef3's value.
            Assert.Equal(("OD", -0.03), (od.unit, od.lookup(0)));
        }

        [Theory] // rules: byte order, 8/16-bit, grey/RGB, strips, LZW, LZW + horizontal predictor, sub-rectangles
        [InlineData(false, 16, 1, 1, 1, 4)]
        [InlineData(true, 16, 1, 1, 1, 0)]
        [InlineData(true, 8, 3, 1, 1, 5)]
        [InlineData(false, 8, 1, 5, 1, 7)]
        [InlineData(false, 8, 1, 5, 2, 6)]
        [InlineData(true, 8, 3, 5, 2, 4)]
        [InlineData(false, 16, 1, 5, 2, 3)]
        [InlineData(true, 16, 3, 5, 2, 8)]
        public async Task decodes(bool big, int bits, int spp, int compression, int predictor, int rowsPerStrip)
        {
            var f = Img.dir() + "/t.tif";
            File.WriteAllBytes(f, Img.tiff(big, 300, 40, bits, spp, compression, predictor, rowsPerStrip));
            var img = await TiffIO.read(f);
            // The second rectangle spans x 250..349, past the 300-pixel width. Only the 50 × 7
            // overlap is visited.
            foreach (var r in new[] { new recti(0, 0, 300, 40), new recti(250, 10, 100, 7) })
            {
                var px = await Img.pixels(img, img.page, r, spp);
                var want = recti.intersect(r, new recti(0, 0, 300, 40));
                // For three samples on the clipped rectangle that is 50 · 7 · 3 = 1050 samples.
                Assert.Equal(want.w * want.h * spp, px.Count);
                Assert.All(px, kv => Assert.Equal(Img.value(kv.Key.Item2, kv.Key.Item3, kv.Key.Item4, bits), kv.Value));
            }
        }

        [Fact] // rule: an independent encoder's LZW + predictor RGB TIFF reads back as its pixels
        public async Task decodesImageSharpLzwPredictorTiff()
        {
            var f = Img.dir() + "/is.tif";
            using (var src = new Image<Rgb24>(70, 30))
            {
                // Red is x·3, green y·8 and blue x XOR y; all fit a byte for 70×30.
                src.ProcessPixelRows(a => { for (int y = 0; y < 30; y++) for (int x = 0; x < 70; x++) a.GetRowSpan(y)[x] = new Rgb24((byte)(x * 3), (byte)(y * 8), (byte)(x ^ y)); });
                src.Save(f, new TiffEncoder { Compression = TiffCompression.Lzw, HorizontalPredictor = TiffPredictor.Horizontal, BitsPerPixel = TiffBitsPerPixel.Bit24 });
            }
            var img = await TiffIO.read(f);
            var px = await Img.pixels(img, img.page, new recti(0, 0, 70, 30), 3);
            // 70 · 30 pixels × 3 samples.
            Assert.Equal(6300, px.Count);
            Assert.All(px, kv => Assert.Equal(new[] { kv.Key.Item2 * 3, kv.Key.Item3 * 8, kv.Key.Item2 ^ kv.Key.Item3 }[kv.Key.Item4], kv.Value));
        }

        [Fact] // rule: unreadable and truncated files fail with TiffReadException
        public async Task unreadableOrTruncatedFilesFail()
        {
            var d = Img.dir();
            var full = Img.tiff(false, 50, 50);
            var lzw = Img.tiff(false, 50, 50, compression: 5);
            // Optionally pulls every pixel, since some damage only shows when strips are decoded.
            async Task read(byte[] b, bool pixels = true)
            {
                File.WriteAllBytes(d + "/t.tif", b);
                var i = await TiffIO.read(d + "/t.tif");
                if (pixels) await Img.pixels(i, i.page, new recti(0, 0, 50, 50));
            }
            // IFD entry 5 is StripOffsets, 8 StripByteCounts (one strip, little-endian, inline)
            byte[] patch(byte[] t, int entry, int v) { var b = (byte[])t.Clone(); BitConverter.GetBytes(v).CopyTo(b, BitConverter.ToInt32(b, 4) + 2 + entry * 12 + 8); return b; }
            await Assert.ThrowsAsync<TiffReadException>(() => read(Encoding.ASCII.GetBytes("not a tiff file")));
            // Five bytes stop inside the first-IFD offset.
            await Assert.ThrowsAsync<TiffReadException>(() => read(full.Take(5).ToArray()));
            await Assert.ThrowsAsync<TiffReadException>(() => read(patch(full, 5, full.Length - 5))); // pixels past the end
            await Assert.ThrowsAsync<TiffReadException>(() => read(patch(lzw, 8, 40))); // LZW stops before its end code
            // The same file without patches must read, so the failures above come from the
            // patches.
            await read(full); // the unpatched file reads
        }
    }
}
