using System;
using System.Diagnostics;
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
using IImage = CALTADEX.ImageLib.IImage;

namespace VcTests.Imaging
{
    public class ImageLibJobTests
    {
        static async Task<IImage> tiff(string dir, string name, byte[] bytes)
        {
            var p = Path.Combine(dir, name);
            File.WriteAllBytes(p, bytes);
            return await CALTADEX.ImageLib.TIFF.IO.read(p);
        }

        static string fujiHeader(string kind, int bits, int w, int h) =>
            string.Join("\n", kind, "plate", "x", "100", "100", bits, w, h, "4000", "5", "2020-01-01", "0", "x", "BAS1800", "c", "f", "635") + "\n";

        [Fact] // job 2: DS set, compound visit, FUJI .img/.inf (PSL and LAU), PNG/JPEG/BMP
        public async Task Job2_DsCompoundFujiAndStandardImages()
        {
            var d = Img.Dir();
            File.WriteAllBytes(Path.Combine(d, "c1.tif"), Img.Tiff(false, 6, 4));
            File.WriteAllBytes(Path.Combine(d, "c2.tif"), Img.Tiff(true, 6, 4, bits: 16));
            File.WriteAllText(Path.Combine(d, "set.ds"), "[MD_FILE]\nDSFILETYPE=575\nUNSEP_CHANNEL1=c1.tif\nSEP_CHANNEL2=c2.tif\n");
            var ds = await CALTADEX.ImageLib.DS.IO.read(Path.Combine(d, "set.ds"));
            Assert.Equal(new[] { "c1", "c2" }, ds.page.Select(p => p.name));
            var px = await Img.Pixels(ds, ds.page.Reverse().ToArray(), new recti(0, 0, 6, 4));
            Assert.Equal(48, px.Count);
            Assert.All(px, kv => Assert.Equal(Img.Value(kv.Key.Item2, kv.Key.Item3, 0, kv.Key.Item1 == 0 ? 16 : 8), kv.Value));

            var raw = new byte[5 * 3 * 2];
            for (int i = 0; i < 15; i++) { raw[2 * i] = (byte)(i * 4000 >> 8); raw[2 * i + 1] = (byte)(i * 4000); }
            File.WriteAllBytes(Path.Combine(d, "bas.img"), raw);
            File.WriteAllText(Path.Combine(d, "bas.inf"), fujiHeader("BAS_IMAGE_FILE", 16, 5, 3));
            var bas = await CALTADEX.ImageLib.FUJI.IO.read(Path.Combine(d, "bas.img"));
            Assert.Equal(("PSL", 5u, 3u), (bas.page[0].calibration.unit, bas.page[0].width, bas.page[0].height));
            var fp = await Img.Pixels(bas, bas.page, new recti(0, 0, 5, 3));
            Assert.Equal(Math.Pow(10, 5 * (7 * 4000 / 65536.0 - 0.5)), fp[(0, 2, 1, 0)], 6);
            File.WriteAllBytes(Path.Combine(d, "fla.img"), Enumerable.Range(0, 6).Select(i => (byte)(i * 40)).ToArray());
            File.WriteAllText(Path.Combine(d, "fla.inf"), fujiHeader("FLA_IMAGE_FILE", 8, 3, 2));
            var fla = await CALTADEX.ImageLib.FUJI.IO.read(Path.Combine(d, "fla.img"));
            Assert.Equal("LAU", fla.page[0].calibration.unit);
            Assert.Equal(0.025 * Math.Pow(10, 5 * (200 / 256.0 - 0.5)), fla.page[0].calibration.max, 6);

            using (var grey = new Image<L8>(4, 3)) { grey[1, 2] = new L8(77); grey.SaveAsPng(Path.Combine(d, "g.png")); }
            using (var rgb = new Image<Rgb24>(4, 3)) { rgb[3, 1] = new Rgb24(10, 20, 30); rgb.SaveAsBmp(Path.Combine(d, "c.bmp")); rgb.SaveAsJpeg(Path.Combine(d, "c.jpg")); }
            foreach (var (f, x, y, want) in new[] { ("g.png", 1, 2, new[] { 77, 77, 77 }), ("c.bmp", 3, 1, new[] { 10, 20, 30 }), ("c.jpg", 3, 1, (int[])null) })
            {
                var img = await CALTADEX.ImageLib.STDIMG.IO.read(Path.Combine(d, f));
                Assert.Equal((4u, 3u, 3u), (img.page[0].width, img.page[0].height, img.page[0].samplesPerPixel));
                var sp = await Img.Pixels(img, img.page, new recti(0, 0, 4, 3), 3);
                if (want != null) Assert.Equal(want, Enumerable.Range(0, 3).Select(s => (int)sp[(0, x, y, s)]));
            }
        }

        [Fact] // job 3: render grey, false colour, inverted and rgb to RGBA, write a PNG, cut a line profile
        public async Task Job3_RenderWritePngAndLineCutout()
        {
            var d = Img.Dir();
            var vi = new VirtualImage(await tiff(d, "g.tif", Img.Tiff(false, 20, 10)));
            var full = new recti(0, 0, 20, 10);
            ImageSlice slice(string colour, string intensity) => new ImageSlice { page = 0, histo = new range_t(0, 255), falseColor = colour, intensity = intensity };
            byte[] at(byte[] rgba, int x, int y, int w = 20) => rgba.Skip((y * w + x) * 4).Take(4).ToArray();
            var v = (byte)Img.Value(3, 2, 0, 8);
            Assert.Equal(new byte[] { v, v, v, 255 }, at(await Render.render(vi, new[] { slice("whiteOnBlack", "zero-background") }, full, 20, "none"), 3, 2));
            Assert.Equal(new byte[] { (byte)(255 - v), 0, 0, 255 }, at(await Render.render(vi, new[] { slice("redOnBlack", "zero-signal") }, full, 20, "none"), 3, 2));
            var half = await Render.render(vi, new[] { slice("whiteOnBlack", "zero-background") }, new recti(10, 0, 10, 10), 5, "none");
            Assert.Equal(5 * 5 * 4, half.Length);
            Assert.Equal((byte)Img.Value(14, 8, 0, 8), at(half, 2, 4, 5)[0]);

            var rgbVi = new VirtualImage(await tiff(d, "c.tif", Img.Tiff(true, 20, 10, spp: 3, compression: 5, predictor: 2, px: (x, y, s) => s == 0 || (x == 4 && y == 4) ? 255 : x * 10 + s)));
            var rgba = await Render.render(rgbVi, new[] { slice("rgb", "rgbToGrey") }, full, 20, "orange");
            Assert.Equal(new byte[] { 255, 0x6a, 0, 255 }, at(rgba, 4, 4));
            Assert.Equal(new byte[] { 255, 51, 52, 255 }, at(rgba, 5, 4));
            rgba = await Render.render(rgbVi, new[] { slice("rgb", "rgbToGrey") }, full, 20, "none");
            Assert.Equal(new byte[] { 255, 255, 255, 255 }, at(rgba, 4, 4));
            using (var s = File.Create(Path.Combine(d, "o.png"))) CALTADEX.ImageLib.PNG.IO.writePNG(s, rgba, 20);
            using (var png = Image.Load<Rgba32>(Path.Combine(d, "o.png")))
                Assert.Equal((20, 10, new Rgba32(255, 51, 52, 255)), (png.Width, png.Height, png[5, 4]));

            var cut = await Render.renderLineCutout(vi, slice("whiteOnBlack", "zero-background"), new[] { new vec2(5, 1), new vec2(5, 9) }, 3);
            Assert.Equal((8u, 3u), (cut.w, cut.h));
            for (int i = 0; i < 8; i++)
                for (int n = 0; n < 3; n++)
                    Assert.Equal((byte)Img.Value(4 + n, 1 + i, 0, 8), cut.pixels[((2 - n) * 8 + i) * 4]);
        }

        [Fact] // job 4: histogram, intensity, measure over each shape kind
        public async Task Job4_HistogramIntensityAndMeasure()
        {
            var vi = new VirtualImage(await tiff(Img.Dir(), "m.tif", Img.Tiff(false, 40, 40, px: MeasureTests.Square)));
            var slices = new[] { new ImageSlice { page = 0 } };
            var h = await Measure.histogram(vi, slices[0], 256, null);
            Assert.Equal((1500, 100, 1600), (h[10], h[110], h.Sum()));
            Assert.Equal(new[] { 110.0 }, Measure.intensity(vi, slices, 20, 20));
            Assert.Equal(new[] { 10.0 }, Measure.intensity(vi, slices, 2, 30));
            var r = (await Measure.measure(vi, slices, MeasureTests.Props("well-surface-min",
                ("rect", 1, new[] { 12, 12, 27, 27 }), ("ellipse", 1, new[] { 10, 12, 30, 28 }), ("circle", 1, new[] { 10, 10, 30, 30 }),
                ("poly", 1, new[] { 12, 12, 28, 12, 28, 28, 12, 28, 12, 12 }), ("line", 1, new[] { 5, 20, 35, 20 }), ("curve", 3, new[] { 5, 18, 20, 20, 35, 18 }))))[0];
            var areas = r.Take(4).Cast<AreaMeasurement>().ToArray();
            Assert.Equal(256, areas[0].area);
            Assert.All(areas.Take(3), a => Assert.Equal((10000.0, 10.0), (a.volume, a.backgroundLevel)));
            Assert.Equal((256, 12560.0), (areas[3].area, areas[3].volume)); // well backgrounds are for wells only
            Assert.InRange(areas[2].area, 300, 330);
            var line = (LineMeasurement)r[4];
            Assert.Equal((30, 10 * 110 + 20 * 10.0), (line.length, line.profileRawSum));
            var curve = (LineMeasurement)r[5];
            Assert.Equal(110, curve.profileRawMax);
            Assert.Equal(3, curve.width);
        }

        [Fact] // job 5: the file hash check; its key is a placeholder, so a hashed file does not verify
        public async Task Job5_MimeraHashVerify()
        {
            var d = Img.Dir();
            Assert.Equal(MimeraHash.Verification.NotVerified, MimeraHash.verify(await tiff(d, "h.tif", Img.Tiff(false, 8, 8, extra: (65280, new byte[32])))));
            Assert.Equal(MimeraHash.Verification.NotApplicable, MimeraHash.verify(await tiff(d, "n.tif", Img.Tiff(false, 8, 8))));
        }

        [Fact] // job 6: the example program renders an image to PNG and prints its histogram
        public async Task Job6_ExampleProgram()
        {
            var d = Img.Dir();
            File.WriteAllBytes(Path.Combine(d, "e.tif"), Img.Tiff(true, 30, 20, bits: 16, compression: 5, predictor: 2));
            var exe = Path.Combine(AppContext.BaseDirectory, "imagelib-example.dll");
            var psi = new ProcessStartInfo("dotnet", $"\"{exe}\" \"{Path.Combine(d, "e.tif")}\" \"{Path.Combine(d, "e.png")}\"") { RedirectStandardOutput = true };
            using var p = Process.Start(psi);
            var output = await p.StandardOutput.ReadToEndAsync();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("30x20, 16 bit", output);
            Assert.Equal(30 * 20, output.Split('\n').Skip(3).Where(l => l.Trim().Length > 0).Sum(l => int.Parse(l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1])));
            using var png = Image.Load<Rgba32>(Path.Combine(d, "e.png"));
            Assert.Equal((30, 20), (png.Width, png.Height));
        }
    }
}
