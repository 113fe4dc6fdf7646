/*
 * Turns image pages into RGBA byte buffers for display. render and renderLineCutout both seed the
 * VirtualImage with the pages and region they need. They then read pixels through
 * VirtualImageIterators built with an intensity function that IntensityProcessing picks by name.
 * Each value is scaled into the slice's histo range and coloured through a FalseColor gradient, or
 * per channel for "rgb" slices. ImageSlice holds those per-slice choices and derives defaults from
 * page metadata, while the measurement classes only hold properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using System.Security.Cryptography;
using System.Resources;
using System.Collections;
using System.Xml.XPath;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.TIFF;
using CALTADEX.ImageLib.FUJI;
using CALTADEX.f;
using CALTADEX.ImageLib.Work;
using System.Threading.Tasks.Dataflow;
using CALTADEX.ImageLib.Mimera;

namespace CALTADEX.ImageLib.Work {
    public static class Render {
        /// <summary>
        /// Falls back to the full range [0, maxval] when the range is negative, exceeds maxval, is
        /// reversed or is narrower than 0.0001. So the default ImageSlice range (0, 0) means the
        /// whole intensity span, and the result has nonzero width unless maxval itself is 0.
        /// </summary>
        static range_t validate(range_t r, double maxval) {
            if (r.lo < 0 || r.hi>maxval || r.lo>r.hi || Math.Abs(r.lo-r.hi) < 0.0001)
                return new range_t(0, maxval);
            return r;
        }

        /// <summary>
        /// Produces outw by outh RGBA pixels, four bytes each, for srcRect. Each output pixel is
        /// sampled from the source point found by truncating its scaled position, with no
        /// averaging. Slices are drawn in order into the same buffer.
        /// </summary>
        public static async Task<byte[]> render(VirtualImage vi, ImageSlice[] slices, recti srcRect, uint outw, string saturationColor) {
            // outh keeps srcRect's aspect ratio: srcRect 1000x500 with outw 250 gives scale 0.25
            // and outh 125, and output pixel (10, 4) reads source (x+40, y+16).
            double scale = (double)outw / srcRect.w;
            int outh = (int) (scale* srcRect.h);
            var pixels = new byte[4 * outw * outh];

            var pages = slices.Select(s => vi.image.page[s.page]).ToArray();
            // The pages and rectangle are handed to seed and awaited before any iterator reads a
            // pixel.
            await vi.seed(pages, srcRect);

            var iters = slices.Select(s => new VirtualImageIterator(vi, vi.image.page[s.page], IntensityProcessing.intensityProcessorNamed(s.intensity, vi.image.page[s.page].maxValue))).ToArray();

            for (var si = 0; si < slices.Length; ++si) {
                var iter = iters[si];
                var slice = slices[si];
                var falseColor = FalseColor.find(slices[si].falseColor);
                range_t histo = validate(slice.histo, pages[si].maxValue);
                double range = histo.hi - histo.lo;

                // An "rgb" slice fills the three channels from channels 0 to 2 and overwrites
                // whatever earlier slices left at that pixel.
                if (slice.falseColor == "rgb") {
                    for (var outy = 0; outy < outh; ++outy) {
                        uint srcy = (uint) (srcRect.y + outy / scale);
                        for (var outx = 0; outx < outw; ++outx) {
                            uint srcx = (uint) (srcRect.x + outx / scale);

                            var o = outy * outw * 4 + outx * 4;
                            pixels[o + 0] = (byte) (255.0 * Math.Min(1, Math.Max(0, (iter.get(srcx, srcy, 0) - histo.lo) / range)));
                            pixels[o + 1] = (byte) (255.0 * Math.Min(1, Math.Max(0, (iter.get(srcx, srcy, 1) - histo.lo) / range)));
                            pixels[o + 2] = (byte) (255.0 * Math.Min(1, Math.Max(0, (iter.get(srcx, srcy, 2) - histo.lo) / range)));
                            pixels[o + 3] = 255;
                        }
                    }
                 } else {
                    // Other slices map one value through their gradient and add it to the buffer,
                    // clamping each channel at 255. Several slices, such as the fluor colours,
                    // therefore blend additively, and the first slice adds onto zeros.
                    for (var outy = 0; outy < outh; ++outy) {
                        uint srcy = (uint) (srcRect.y + outy / scale);
                        for (var outx = 0; outx < outw; ++outx) {
                            uint srcx = (uint) (srcRect.x + outx / scale);
                            
                            // val is the reading's place in histo, clamped to 0..1: with histo
                            // (100, 300), a reading of 200 gives 0.5 and a reading of 350 gives 1.
                            var val = Math.Min(1, Math.Max(0, iter.get(srcx, srcy) - histo.lo) / range);
                            var col = falseColor(val);
                            var o = outy * outw * 4 + outx * 4;
                            pixels[o+0] = (byte) Math.Min(255, pixels[o+0] + col.r);
                            pixels[o+1] = (byte) Math.Min(255, pixels[o+1] + col.g);
                            pixels[o+2] = (byte) Math.Min(255, pixels[o+2] + col.b);
                            pixels[o+3] = 255;
                        }
                    }
                }
            }

            // Any value other than "none" turns on an overlay that paints near-full-scale pixels
            // in the fixed colour saturationRgba, over all slices.
            if (saturationColor != "none") {
                var saturationRgba = new byte[] { 255, 0x6a, 0x00, 255 };
                // Each threshold sits 0.5% below its page's maxValue: a maxValue of 65535 gives
                // 65207.325.
                var thresholds = slices.Select(s => vi.image.page[s.page].maxValue - vi.image.page[s.page].maxValue * 0.005).ToArray();

                for (var outy = 0; outy < outh; ++outy) {
                    var y = (uint) (srcRect.y + outy / scale);
                    for (var outx = 0; outx < outw; ++outx) {
                        var x = (uint) (srcRect.x + outx / scale);
                        // A pixel is marked when the value from any slice's iterator exceeds that
                        // slice's threshold; the indexed Any stops at the first hit.
                        if (iters.Any((g, gi) => g.get(x, y) > thresholds[gi])) {
                            var o = outy * outw * 4 + outx * 4;
                            pixels[o + 0] = saturationRgba[0];
                            pixels[o + 1] = saturationRgba[1];
                            pixels[o + 2] = saturationRgba[2];
                            pixels[o + 3] = saturationRgba[3];
                        }
                    }
                }
            }

            return pixels;
        }

        /// <summary>
        /// Builds a strip width pixels tall along the rasterized line. Each raster point becomes
        /// one column, sampled across a horizontal run of width pixels around the point. Colouring
        /// works as for a single slice in render, but the colour overwrites the buffer instead of
        /// being added.
        /// </summary>
        public static async Task<LineCutout> renderLineCutout(VirtualImage vi, ImageSlice slice, vec2[] points, uint width) {
            if (width < 3)
                throw new NotSupportedException();

            var rast = Spline.rasterizeLine(points);
            var bounds = rast.bounds;
            var rastpts = rast.points;

            var page = vi.image.page[slice.page];
            // the cut-out reaches (width-1)/2 pixels either side of the line, and bounds' right and
            // bottom edges are exclusive
            await vi.seed(new IPage[] { page }, recti.inflate(bounds, (int)width, 1));
            
            var buffer = new byte[4 * width * rastpts.Length];

            // subWidth is the reach to the left of the point: width 5 gives 2 and samples
            // x-2..x+2, while an even width such as 4 gives 1 and covers x-1..x+2.
            var subWidth = (width - 1) / 2;
            var intensity = IntensityProcessing.intensityProcessorNamed(slice.intensity, page.maxValue);
            var iter = new VirtualImageIterator(vi, page, intensity);
            var falseColor = FalseColor.find(slice.falseColor);
            range_t histo = validate(slice.histo, page.maxValue);
            double range = histo.hi - histo.lo;

            var isRgb = slice.falseColor == "rgb"; // rgb false colour
            for (var i = 0; i<rastpts.Length; ++i) {
                // The row is clamped to the page's last row, so points past the bottom read the
                // edge row.
                var y = Math.Max(0u, Math.Min(page.height - 1, (uint) rastpts[i].y));
                var x = (uint) rastpts[i].x - subWidth;
                for (var n = 0; n < width; ++n) {
                    var dx = (uint) (x + n);

                    // Output is row-major with rastpts.Length pixels per row. Sample n goes to row
                    // width-n-1, so the leftmost source pixel lands in the bottom row: with width
                    // 5, n = 0 goes to row 4.
                    var o = (width-n-1) * rastpts.Length * 4 + i * 4;
                    if (isRgb) {
                        buffer[o+0] = (byte) (255.0 * Math.Min(1, Math.Max(0, iter.get(dx, y, 0) - histo.lo) / range));
                        buffer[o+1] = (byte) (255.0 * Math.Min(1, Math.Max(0, iter.get(dx, y, 1) - histo.lo) / range));
                        buffer[o+2] = (byte) (255.0 * Math.Min(1, Math.Max(0, iter.get(dx, y, 2) - histo.lo) / range));
                        buffer[o+3] = 255;    
                    } else {
                        var val = Math.Min(1, Math.Max(0, iter.get(dx, y) - histo.lo) / range);
                        var col = falseColor(val);
                        buffer[o+0] = (byte) col.r;
                        buffer[o+1] = (byte) col.g;
                        buffer[o+2] = (byte) col.b;
                        buffer[o+3] = 255;    
                    }
                }
            }

            return new LineCutout {
                h = width ,
                pixels = buffer,
                w = (uint) rastpts.Length
            };
        }
    }

    public static class MoreLinqs {
        /// <summary>
        /// Like LINQ's Any, but the predicate also receives each item's zero-based index. It
        /// returns at the first true and gives false for an empty sequence.
        /// </summary>
        public static bool Any<T>(this IEnumerable<T> list, Func<T, int, bool> fn) {
            var index = 0;
            foreach (var item in list)
                if (fn(item, index++))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Describes how one page is drawn: which page, the intensity range mapped to 0..1, the
    /// gradient name and the intensity processor name.
    /// </summary>
    public class ImageSlice {
        public int page { get; set; }
        public range_t histo { get; set; }
        public string falseColor { get; set; }
        public string intensity { get; set; }
        
        /// <summary>
        /// The range (0, 0) is widened by validate to the page's full range.
        /// </summary>
        public ImageSlice() {
            page = 0;
            histo = new range_t(0, 0);
            falseColor = "blackOnWhite";
            intensity = IntensityProcessing.zeroIsBackground;
        }

        public ImageSlice(ImageSlice copy) {
            page = copy.page;
            histo = copy.histo;
            falseColor = copy.falseColor;
            intensity = copy?.intensity;
        }

        /// <summary>
        /// Multi-sample pages get "rgb" with the inverted grey intensity, and FujiHeader pages get
        /// blackOnWhite. Other pages get blackOnWhite only when metadata key "262" exists and its
        /// first entry is 0, and whiteOnBlack otherwise. The range comes from autoRange.
        /// </summary>
        public static ImageSlice defaultSlice(IPage page, int index) {
            return new ImageSlice {
                page = index,
                falseColor = page.samplesPerPixel > 1 ? "rgb"
                            : page is FujiHeader ? "blackOnWhite"
                            : page.metadata.ContainsKey("262")
                                && ((ushort[]) page.metadata["262"])[0] == 0 ? "blackOnWhite" : "whiteOnBlack",
                histo = autoRange(page),
                intensity = page.samplesPerPixel>1 ? IntensityProcessing.rgbToGreyInv : IntensityProcessing.zeroIsBackground
            };
        }

        /// <summary>
        /// Calibration min and max win when present. Otherwise the range comes from the
        /// "S,RangeLow" and "S,RangeHigh" metadata strings through int32, which is given 0 and
        /// maxValue as defaults; those same values are used when a key is absent.
        /// </summary>
        public static range_t autoRange(IPage p) {
            if (p.calibration != null)
                return new range_t(p.calibration.min, p.calibration.max);
            
            var lo = p.metadata.ContainsKey("S,RangeLow") ? (p.metadata["S,RangeLow"] as string).int32(0) : 0;
            var hi = p.metadata.ContainsKey("S,RangeHigh") ? (p.metadata["S,RangeHigh"] as string).int32((int) p.maxValue) : (int) p.maxValue;
            return new range_t(lo, hi);
        }

        /// <summary>
        /// An array of zero or one slice comes back as the same array. Longer arrays are copied
        /// slice by slice with colours cycled through fluors, so the fifth slice gets redOnBlack
        /// again, and the input slices stay unchanged.
        /// </summary>
        public static ImageSlice[] assignFluorColors(ImageSlice[] slice) {
            if (slice.Length <= 1)
                return slice;
            return slice.Select((s, i) => new ImageSlice(s) { falseColor = FalseColor.fluors[i % FalseColor.fluors.Length] }).ToArray();
        }
    }

    public class MeasureShape {
        public string kind { get; set; }
        public vec2[] points { get; set; }
        public int curveWidth { get; set; }
    }

    public class MeasureProps {
        public int backgroundRadius { get; set; }
        public string constantValue { get; set; }
        public int[] backgroundShapes { get; set; }
        public string backgroundMethod { get; set; }
        public MeasureShape[] shapes { get; set; }
    }

    public abstract class Measurement {
        public int shapeRef { get; set; }
    }

    public class LineMeasurement : Measurement {
        public int length { get; set; }
        public int width { get; set; }
        public double[] profile { get; set; }
        public double profileMax { get; set; }
        public double profileSum { get; set; }
        public double[] profileRaw { get; set; }
        public double profileRawMax { get; set; }
        public double profileRawSum { get; set; }
        public double[] bg { get; set; }
        public double bgMax { get; set; }
        public double bgSum { get; set; }
        public double[] volume { get; set; }
        public double volumeMax { get; set; }
        public double volumeSum { get; set; }
        public double[] volumeRaw { get; set; }
        public double volumeRawMax { get; set; }
        public double volumeRawSum { get; set; }
    }

    public class AreaMeasurement : Measurement {
        public int area { get; set; }
        public double volumeRaw { get; set; }
        public double volume { get; set; }
        public double background { get; set; }
        public double backgroundLevel { get; set; }
        public double min { get; set; }
        public double max { get; set; }
        public double mean { get; set; }
    }

    public static class IntensityProcessing {
        /// <summary>
        /// Wraps a reader so that high raw values read low: with maxVal 255, a raw 200 becomes 55.
        /// </summary>
        public static Func<ImageChunk, uint, uint, double> invert(double maxVal, Func<ImageChunk, uint, uint, double> src) {
            return (c, x, y) => maxVal - src(c, x, y);
        }

        public static double grey(ImageChunk c, uint x, uint y) {
            return c.pixelXY(x, y, 0);
        }
        
        /// <summary>
        /// Weighted sum of channels 0..2 whose weights add to 1: (100, 200, 50) gives 30 + 118 +
        /// 5.5 = 153.5.
        /// </summary>
        public static double rgb(ImageChunk c, uint x, uint y) {
            return c.pixelXY(x, y, 0) * 0.30 + c.pixelXY(x, y, 1) * 0.59 + c.pixelXY(x, y, 2) * 0.11;
        }

        public static double r(ImageChunk c, uint x, uint y) {
            return c.pixelXY(x, y, 0);
        }

        public static double g(ImageChunk c, uint x, uint y) {
            return c.pixelXY(x, y, 1);
        }

        public static double b(ImageChunk c, uint x, uint y) {
            return c.pixelXY(x, y, 2);
        }

        public static readonly string zeroIsBackground = "zero-background";
        public static readonly string zeroIsSignal = "zero-signal";
        public static readonly string rgbToGrey = "rgbToGrey";
        public static readonly string rgbToGreyInv = "rgbToGreyInv";
        public static readonly string rgbToGreySelectBlue = "rgbToGreySelectBlue";
        public static readonly string rgbToGreySelectBlueInv = "rgbToGreySelectBlueInv";
        public static readonly string rgbToGreySelectGreen = "rgbToGreySelectGreen";
        public static readonly string rgbToGreySelectGreenInv = "rgbToGreySelectGreenInv";
        public static readonly string rgbToGreySelectRed = "rgbToGreySelectRed";
        public static readonly string rgbToGreySelectRedInv = "rgbToGreySelectRedInv";
        /// <summary>
        /// Each constant's text has to match a case label in intensityProcessorNamed, which
        /// switches on string literals instead of on these fields.
        /// </summary>
        public static readonly string[] availableProcessors = { zeroIsBackground, zeroIsSignal, rgbToGrey, rgbToGreyInv, rgbToGreySelectBlue, rgbToGreySelectBlueInv, rgbToGreySelectGreen, rgbToGreySelectGreenInv, rgbToGreySelectRed, rgbToGreySelectRedInv };

        /// <summary>
        /// Unknown or null names fall back to channel 0 read as grey. The Inv variants return
        /// maxVal minus the channel value.
        /// </summary>
        public static Func<ImageChunk, uint, uint, double> intensityProcessorNamed(string name, double maxVal) {
            switch(name) {
                case "zero-background": return grey;
                case "zero-signal": return invert(maxVal, grey);
                case "rgbToGrey": return rgb;
                case "rgbToGreyInv": return invert(maxVal, rgb);
                case "rgbToGreySelectBlue": return b;
                case "rgbToGreySelectBlueInv": return invert(maxVal, b);
                case "rgbToGreySelectGreen": return g;
                case "rgbToGreySelectGreenInv": return invert(maxVal, g);
                case "rgbToGreySelectRed": return r;
                case "rgbToGreySelectRedInv": return invert(maxVal, r);
                default: return grey;
            }
        }
    }

    public static class FalseColor {
        struct stop_t {
            public double pos { get; set; }
            public rgb color { get; set; }
        }

        /// <summary>
        /// Blends from a at pos 0 to b at pos 1 and rounds with Math.Round, which by default rounds
        /// halves to even: lerp(0, 255, 0.5) is 128.
        /// </summary>
        private static int lerp(int a, int b, double pos) {
            return (int) Math.Round(b * pos + a * (1 - pos));
        }

        /// <summary>
        /// The returned function finds the first stop whose pos is greater than v and interpolates
        /// from the stop before it. Values below the first stop take the first colour, and values
        /// at or above the last stop's pos take the last colour.
        /// </summary>
        private static Func<double, rgb> lerps(params stop_t[] stops) {
            return v => {
                for(var i=0; i<stops.Length; ++i)
                    if (stops[i].pos > v)
                        if (i==0)
                            return stops[0].color;
                        else {
                            // Two stops at the same pos make a hard step without dividing by zero.
                            // In thresh10, v = 0.05 gives (0, 0, 160), while v = 0.1 passes over
                            // both 0.1 stops and interpolates from the second one with f = 0,
                            // giving (64, 0, 0).
                            var f = (v - stops[i-1].pos) / (stops[i].pos - stops[i-1].pos);
                            var c = stops[i-1].color;
                            var n = stops[i].color;
                            return new rgb(lerp(c.r, n.r, f), lerp(c.g, n.g, f), lerp(c.b, n.b, f));
                        }

                return stops[stops.Length-1].color;
            };
        }

        /// <summary>
        /// Spaces the colours evenly over 0..1. Three colours get stops at 0, 0.5 and 1, so false1
        /// at 0.25 lies halfway between (0, 0, 255) and (0, 255, 0), giving (0, 128, 128).
        /// </summary>
        private static Func<double, rgb> lerpv(params rgb[] stops) {
            return lerps(stops.Select((c, i) => new stop_t { pos = (double) i / (stops.Length -1), color = c }).ToArray());
        }

        /// <summary>
        /// Unknown names, "rgb" among them, fall back to blackOnWhite. The render methods look up a
        /// gradient even for rgb slices but do not use it there.
        /// </summary>
        public static Func<double, rgb> find(string name) {
            return named.ContainsKey(name) ? named[name] : named["blackOnWhite"];
        }
        /// <summary>
        /// Each thresh entry runs from dark to full blue below its threshold, jumps to dark red at
        /// it and rises to full red at 1.
        /// </summary>
        public static readonly Dictionary<string, Func<double, rgb>> named = new Dictionary<string, Func<double, rgb>> {
            { "whiteOnBlack",    lerpv(rgb.black, rgb.white) },
            { "blackOnWhite",    lerpv(rgb.white, rgb.black) },
            { "redOnBlack",   lerpv(rgb.black, rgb.red)   },
            { "greenOnBlack", lerpv(rgb.black, rgb.green) },
            { "blueOnBlack",  lerpv(rgb.black, rgb.blue)  },
            { "yellowOnBlack",   lerpv(rgb.black, rgb.yellow)   },
            { "cyanOnBlack", lerpv(rgb.black, rgb.cyan) },
            { "magentaOnBlack",  lerpv(rgb.black, rgb.magenta)  },
            { "silver", lerpv(new rgb(255, 255, 236), new rgb(102, 51, 0)) },
            { "coomassie", lerpv(new rgb(236, 236, 255), new rgb(0, 0, 0)) },
            { "false1", lerpv(new rgb(0, 0, 255), new rgb(0, 255, 0), new rgb(255, 0, 0)) },
            { "false2", lerpv(new rgb(255, 255, 0), new rgb(255, 0, 255), new rgb(0, 255, 255)) },
            { "false3", lerpv(new rgb(0, 0, 0), new rgb(255, 0, 0), new rgb(255, 255, 0), new rgb(0, 0, 255), new rgb(0, 255, 255), new rgb(255, 255, 255)) },
            { "thresh10", lerps(new stop_t { pos=0, color=new rgb(0, 0, 64) }, new stop_t { pos=0.10, color=new rgb(0, 0, 255) }, new stop_t { pos=0.10, color=new rgb(64, 0, 0) }, new stop_t { pos=1, color=new rgb(255, 0, 0) }) },
            { "thresh25", lerps(new stop_t { pos=0, color=new rgb(0, 0, 64) }, new stop_t { pos=0.25, color=new rgb(0, 0, 255) }, new stop_t { pos=0.25, color=new rgb(64, 0, 0) }, new stop_t { pos=1, color=new rgb(255, 0, 0) }) },
            { "thresh50", lerps(new stop_t { pos=0, color=new rgb(0, 0, 64) }, new stop_t { pos=0.50, color=new rgb(0, 0, 255) }, new stop_t { pos=0.50, color=new rgb(64, 0, 0) }, new stop_t { pos=1, color=new rgb(255, 0, 0) }) },
            { "thresh75", lerps(new stop_t { pos=0, color=new rgb(0, 0, 64) }, new stop_t { pos=0.75, color=new rgb(0, 0, 255) }, new stop_t { pos=0.75, color=new rgb(64, 0, 0) }, new stop_t { pos=1, color=new rgb(255, 0, 0) }) },
            { "thresh90", lerps(new stop_t { pos=0, color=new rgb(0, 0, 64) }, new stop_t { pos=0.90, color=new rgb(0, 0, 255) }, new stop_t { pos=0.90, color=new rgb(64, 0, 0) }, new stop_t { pos=1, color=new rgb(255, 0, 0) }) },
        };
        
        public static readonly string[] fluors = { "redOnBlack", "greenOnBlack", "blueOnBlack", "cyanOnBlack" };
    }
}
