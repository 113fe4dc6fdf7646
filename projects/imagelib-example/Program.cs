/*
 * Reads one image file, renders its first page to a PNG and prints a 16-bin histogram for each
 * page. Main passes the path to read, which chooses a format reader by file extension. The image
 * is then wrapped in a VirtualImage, and one default slice per page is built with fluorescence
 * colours assigned. Render and Measure both work from that VirtualImage and those slices. Any
 * exception is reported on stderr and gives exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.f;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.Work;

namespace CALTADEX.ImageLib.Example {
    /// <summary>
    /// imagelib-example IMAGE [OUT.png] [WIDTH]: reads an image (TIFF/.gel, DS set, FUJI .img, or
    /// PNG/JPEG/BMP), renders it to OUT.png (default IMAGE.png) and prints each page's histogram.
    /// </summary>
    public static class Program {
        public static async Task<int> Main(string[] args) {
            if (args.Length < 1) {
                Console.Error.WriteLine("usage: imagelib-example IMAGE [OUT.png] [WIDTH]");
                return 1;
            }
            try {
                var path = args[0];
                // The default output name appends ".png" to the whole input path, so "gel.tif"
                // becomes "gel.tif.png".
                var outPath = args.Length > 1 ? args[1] : path + ".png";
                var image = await read(path);
                var vi = new VirtualImage(image);
                // Slice i is built from page i, so slices[i].page indexes back into image.page in
                // the histogram loop below.
                var slices = ImageSlice.assignFluorColors(image.page.Select((p, i) => ImageSlice.defaultSlice(p, i)).ToArray());
                var page = image.page[0];
                // Without a width argument, the output is the page width capped at 1024. Bad width
                // text makes uint.Parse throw, and the catch below reports it.
                var outw = args.Length > 2 ? uint.Parse(args[2]) : Math.Min(page.width, 1024u);
                // The source rectangle is the whole first page, scaled to outw pixels across.
                var rgba = await Render.render(vi, slices, new recti(0, 0, (int)page.width, (int)page.height), outw, "none");
                using (var s = File.Create(outPath))
                    PNG.IO.writePNG(s, rgba, outw);
                Console.WriteLine($"{path}: {image.page.Length} page(s), {page.width}x{page.height}, {page.bitsPerSample} bit, {page.samplesPerPixel} sample(s); hash check: {Mimera.MimeraHash.verify(image)}");
                // The height is derived from four bytes per pixel: 4,194,304 bytes at width 1024
                // gives 1024 rows.
                Console.WriteLine($"wrote {outPath} ({outw}x{rgba.Length / 4 / outw})");
                for (var i = 0; i < slices.Length; i++) {
                    var p = image.page[slices[i].page];
                    // The axis top is the calibrated maximum when the page has one; otherwise it
                    // is 2^bitsPerSample, for example 65536 for 16-bit.
                    var top = p.calibration?.max ?? Math.Pow(2, p.bitsPerSample);
                    var bins = await Measure.histogram(vi, slices[i], 16, null);
                    Console.WriteLine($"histogram of {p.name}" + (p.calibration != null ? $" ({p.calibration.unit})" : ""));
                    for (var b = 0; b < bins.Length; b++)
                        Console.WriteLine($"  {top * b / bins.Length,10:0.###} {bins[b],10}");
                }
                return 0;
            } catch (Exception e) {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        static async Task<IImage> read(string path) {
            // The extension is lower-cased, so ".TIF" also matches. Any extension not listed, or
            // none, goes to the standard PNG/JPEG/BMP reader.
            switch (Path.GetExtension(path).ToLowerInvariant()) {
                case ".tif": case ".tiff": case ".gel": return await TIFF.IO.read(path);
                case ".ds": return await DS.IO.read(path);
                case ".img": return await FUJI.IO.read(path);
                default: return await STDIMG.IO.read(path);
            }
        }
    }
}
