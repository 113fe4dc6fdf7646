/*
 * Exercises the image library end to end. Inputs are a DS channel set, FUJI .img/.inf pairs, and
 * PNG and BMP files. Rendering covers grey, false colour, inversion and RGB saturation, and also
 * writes a PNG and cuts a line profile. The file also covers histograms and measurements over each
 * shape kind, the hash check, and the example program's console output. Inputs come from Img.tiff,
 * and samples are compared through Img.pixels against Img.value. The tiff helper here is also used
 * by MeasureTests, TiffTests and CalibrationTests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.f;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.Mimera;
using CALTADEX.ImageLib.Work;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using L = CALTADEX.ImageLib;
using IImage = CALTADEX.ImageLib.IImage;

namespace CALTADEX.Tests.Imaging
{
    public class ImageLibJobTests
    {
        /// <summary>
        /// Writes bytes as dir/name and opens the file with the TIFF reader. The file stays on disk
        /// for tests that reopen it.
        /// </summary>
        internal static async Task<IImage> tiff(string dir, string name, byte[] bytes)
        {
            File.WriteAllBytes(Path.Combine(dir, name), bytes);
            return await L.TIFF.IO.read(Path.Combine(dir, name));
        }

        static async Task<IImage> fuji(string d, string kind, int bits, byte[] raw)
        {
            File.WriteAllBytes(d + "/" + kind + ".img", raw);
            // Writes the .inf that sits beside the .img. Its first line is the kind string, which
            // the asserts below show selects the unit: BAS gives PSL, FLA gives LAU. The sixth
            // value is the bit depth passed in.
            File.WriteAllText(d + "/" + kind + ".inf", string.Join("\n", kind, "plate", "x", 100, 100, bits, 3, 2, 4000, 5, "date", 0, "x", "BAS", "c", "f", "635"));
            return await L.FUJI.IO.read(d + "/" + kind + ".img");
        }

        [Fact] // job 2: DS set, compound visit, FUJI .img/.inf (PSL and LAU), PNG and BMP
        public async Task job2DsCompoundFujiAndStandardImages()
        {
            var d = Img.dir();
            File.WriteAllBytes(d + "/c1.tif", Img.tiff(false, 6, 4));
            File.WriteAllBytes(d + "/c2.tif", Img.tiff(true, 6, 4, bits: 16));
            // Two channels: c1.tif is little-endian 8-bit and c2.tif is big-endian 16-bit. Pages
            // are named after the file stems, in the listed order.
            File.WriteAllText(d + "/set.ds", "[MD_FILE]\nDSFILETYPE=575\nUNSEP_CHANNEL1=c1.tif\nSEP_CHANNEL2=c2.tif\n");
            var ds = await L.DS.IO.read(d + "/set.ds");
            Assert.Equal(new[] { "c1", "c2" }, ds.page.Select(p => p.name));
            // Pages are passed in reverse, and the page index in each key follows that array.
            // Index 0 is therefore the 16-bit c2, as the assert below expects. 2 pages × 6×4
            // pixels gives 48 samples.
            var px = await Img.pixels(ds, ds.page.Reverse().ToArray(), new recti(0, 0, 6, 4));
            Assert.Equal(48, px.Count);
            Assert.All(px, kv => Assert.Equal(Img.value(kv.Key.Item2, kv.Key.Item3, 0, kv.Key.Item1 == 0 ? 16 : 8), kv.Value));

            var bas = await fuji(d, "BAS_IMAGE_FILE", 16, Enumerable.Range(0, 12).Select(i => (byte)(i * 20)).ToArray());
            Assert.Equal("PSL", bas.page[0].calibration.unit);
            var fp = await Img.pixels(bas, bas.page, new recti(0, 0, 3, 2));
            // Raw bytes are 0, 20, 40 and so on. Pixel (2,1) is the sixth 16-bit sample, bytes 10
            // and 11, which hold 200 and 220. Read big-endian, that is 200·256 + 220 = 51420.
            Assert.Equal(Math.Pow(10, 5 * ((200 * 256 + 220) / 65536.0 - 0.5)), fp[(0, 2, 1, 0)], 9); // big-endian 16-bit
            var fla = await fuji(d, "FLA_IMAGE_FILE", 8, new byte[] { 0, 40, 80, 120, 160, 200 });
            // The 8-bit FLA plate's largest byte is 200, so its max is the formula taken at
            // 200/256.
            Assert.Equal(("LAU", 0.025 * Math.Pow(10, 5 * (200 / 256.0 - 0.5))), (fla.page[0].calibration.unit, fla.page[0].calibration.max));

            // ImageSharp writes a greyscale PNG and an RGB BMP, each with one marked pixel at
            // (1,2).
            using (var grey = new Image<L8>(4, 3)) { grey[1, 2] = new L8(77); grey.SaveAsPng(d + "/g.png"); }
            using (var rgb = new Image<Rgb24>(4, 3)) { rgb[1, 2] = new Rgb24(10, 20, 30); rgb.SaveAsBmp(d + "/c.bmp"); }
            foreach (var f in new[] { "g.png", "c.bmp" })
            {
                var img = await L.STDIMG.IO.read(Path.Combine(d, f));
                // Both are read as three samples per pixel, even the greyscale PNG.
                Assert.Equal((4u, 3u, 3u), (img.page[0].width, img.page[0].height, img.page[0].samplesPerPixel));
                var sp = await Img.pixels(img, img.page, new recti(0, 0, 4, 3), 3);
                // The grey value 77 is repeated in all three samples. The BMP gives its red, green
                // and blue values.
                Assert.Equal(f == "g.png" ? new[] { 77.0, 77, 77 } : new[] { 10.0, 20, 30 }, Enumerable.Range(0, 3).Select(s => sp[(0, 1, 2, s)]));
            }
        }

        [Fact] // job 3: render grey, false colour, inverted and rgb (with saturation) to RGBA, write a PNG, cut a line profile
        public async Task job3RenderWritePngAndLineCutout()
        {
            var d = Img.dir();
            var vi = new VirtualImage(await tiff(d, "g.tif", Img.tiff(false, 20, 10)));
            var full = new recti(0, 0, 20, 10);
            // Builds one slice with histogram range 0..255, a false-colour name and an intensity
            // mode; the mode defaults to zero-background.
            ImageSlice[] slice(string colour, string intensity = "zero-background") => new[] { new ImageSlice { histo = new range_t(0, 255), falseColor = colour, intensity = intensity } };
            // Returns the four RGBA bytes of pixel (x,y) in a buffer w pixels wide.
            byte[] at(byte[] rgba, int x, int y, int w = 20) => rgba.Skip((y * w + x) * 4).Take(4).ToArray();
            var v = (byte)Img.value(3, 2, 0, 8);
            Assert.Equal(new byte[] { v, v, v, 255 }, at(await Render.render(vi, slice("whiteOnBlack"), full, 20, "none"), 3, 2));
            // zero-signal inverts the grey value, so red shows 255 − v while green and blue stay
            // 0.
            Assert.Equal(new byte[] { (byte)(255 - v), 0, 0, 255 }, at(await Render.render(vi, slice("redOnBlack", "zero-signal"), full, 20, "none"), 3, 2));
            // Renders the right half (x 10..19) five pixels wide, a scale of one half. The output
            // is 5×5 pixels, which is 100 bytes. Output (2,4) shows source (10 + 2·2, 4·2), that
            // is (14,8).
            var half = await Render.render(vi, slice("whiteOnBlack"), new recti(10, 0, 10, 10), 5, "none");
            Assert.Equal((100, (byte)Img.value(14, 8, 0, 8)), (half.Length, at(half, 2, 4, 5)[0]));

            // Red is 255 everywhere, and at (4,4) all three samples are 255. Elsewhere green is
            // x·10+1 and blue x·10+2. The file is LZW with a predictor.
            var rgbVi = new VirtualImage(await tiff(d, "c.tif", Img.tiff(true, 20, 10, spp: 3, compression: 5, predictor: 2, px: (x, y, s) => s == 0 || (x == 4 && y == 4) ? 255 : x * 10 + s)));
            var rgba = await Render.render(rgbVi, slice("rgb", "rgbToGrey"), full, 20, "orange");
            // With saturation colour "orange", the fully saturated pixel (4,4) becomes 255, 0x6a,
            // 0. Its neighbour (5,4) keeps 255, 51, 52: green 5·10+1 and blue 5·10+2.
            Assert.Equal(new byte[] { 255, 0x6a, 0, 255, 255, 51, 52, 255 }, at(rgba, 4, 4).Concat(at(rgba, 5, 4)));
            // writePNG is given the width, 20; the height of 10 follows from the buffer length.
            using (var s = File.Create(d + "/o.png")) L.PNG.IO.writePNG(s, rgba, 20);
            using (var png = Image.Load<Rgba32>(d + "/o.png"))
                Assert.Equal((20, 10, new Rgba32(255, 51, 52, 255)), (png.Width, png.Height, png[5, 4]));

            // The cut runs from (5,1) to (5,9), so it is 8 pixels long and 3 wide.
            var cut = await Render.renderLineCutout(vi, slice("whiteOnBlack")[0], new[] { new vec2(5, 1), new vec2(5, 9) }, 3);
            Assert.Equal((8u, 3u), (cut.w, cut.h));
            // Byte i·4 is the red channel of cutout pixel i. Its row i/8 crosses the line from x =
            // 6 down to x = 4, and its column i%8 runs along it from y = 1.
            for (int i = 0; i < 24; i++)
                Assert.Equal((byte)Img.value(6 - i / 8, 1 + i % 8, 0, 8), cut.pixels[i * 4]);
        }

        [Fact] // job 4: histogram, intensity, measure over each shape kind
        public async Task job4HistogramIntensityAndMeasure()
        {
            var vi = new VirtualImage(await tiff(Img.dir(), "m.tif", Img.tiff(false, 40, 40, px: MeasureTests.square)));
            var slices = new[] { new ImageSlice() };
            var h = await Measure.histogram(vi, slices[0], 256, null);
            // The 40×40 square image has 100 pixels at 110, in bin 110. The other 1500 pixels are
            // at 10, in bin 10.
            Assert.Equal((1500, 100, 1600), (h[10], h[110], h.Sum()));
            // (20,20) lies inside the square and (2,30) outside it.
            Assert.Equal(new[] { 110.0, 10.0 }, Measure.intensity(vi, slices, 20, 20).Concat(Measure.intensity(vi, slices, 2, 30)));
            var r = (await Measure.measure(vi, slices, MeasureTests.props("well-surface-min",
                ("rect", 1, new[] { 12, 12, 27, 27 }), ("ellipse", 1, new[] { 10, 12, 30, 28 }), ("circle", 1, new[] { 10, 10, 30, 30 }),
                ("poly", 1, new[] { 12, 12, 28, 12, 28, 28, 12, 28, 12, 12 }), ("line", 1, new[] { 5, 20, 35, 20 }), ("curve", 3, new[] { 5, 18, 20, 20, 35, 18 }))))[0];
            var areas = r.Take(4).Cast<AreaMeasurement>().ToArray();
            // Rect, ellipse and circle each hold the whole square. That gives 100 × (110 − 10) =
            // 10000 above a background of 10.
            Assert.All(areas.Take(3), a => Assert.Equal((10000.0, 10.0), (a.volume, a.backgroundLevel)));
            // The rect's corners 12..27 are inclusive, 16 × 16 = 256. The poly also has no
            // background subtracted: 100·110 + 156·10 = 12560.
            Assert.Equal((256, 256, 12560.0), (areas[0].area, areas[3].area, areas[3].volume)); // well backgrounds are for wells only
            // A circle 20 pixels across has an area of about π·10² ≈ 314. The range allows for
            // rasterising.
            Assert.InRange(areas[2].area, 300, 330);
            // The line covers 30 pixels. Ten of them are at 110 and twenty at 10, giving 1300.
            Assert.Equal((30, 10 * 110 + 20 * 10.0), (((LineMeasurement)r[4]).length, ((LineMeasurement)r[4]).profileRawSum));
            Assert.Equal(110, ((LineMeasurement)r[5]).profileRawMax);
        }

        [Fact] // job 5: the file hash check; its key is a placeholder, so a hashed file does not verify
        public async Task job5MimeraHashVerify()
        {
            var d = Img.dir();
            // A file that carries tag 65280 counts as hashed but does not verify.
            Assert.Equal(MimeraHash.Verification.NotVerified, MimeraHash.verify(await tiff(d, "h.tif", Img.tiff(false, 8, 8, extra: (65280, new byte[32])))));
            // Opening with FileShare.None fails if any handle to the file is still open.
            File.Open(d + "/h.tif", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose(); // the check let go of the file
            // A file without the tag is NotApplicable.
            Assert.Equal(MimeraHash.Verification.NotApplicable, MimeraHash.verify(await tiff(d, "n.tif", Img.tiff(false, 8, 8))));
        }

        [Fact] // job 6: the example program renders an image to PNG and prints its histogram
        public void job6ExampleProgram()
        {
            var d = Img.dir();
            File.WriteAllBytes(d + "/e.tif", Img.tiff(true, 30, 20, bits: 16, compression: 5, predictor: 2));
            // Runs the example program on the TIFF with a PNG output path, returning its exit code
            // and console output.
            var (code, output) = CALTADEX.Tests.Backend.CliTests.run("imagelib-example", null, d + "/e.tif", d + "/e.png");
            Assert.Equal(0, code);
            var lines = output.Split('\n');
            Assert.Contains("30x20, 16 bit", lines[0]);
            // Histogram lines start at the fourth line. Their second column, the counts, must sum
            // to 30 × 20 = 600 pixels.
            Assert.Equal(600, lines.Skip(3).Where(l => l.Trim().Length > 0).Sum(l => int.Parse(l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1])));
            using var png = Image.Load<Rgba32>(d + "/e.png");
            Assert.Equal((30, 20), (png.Width, png.Height));
        }
    }
}
