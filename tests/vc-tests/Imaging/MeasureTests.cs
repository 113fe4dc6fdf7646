/*
 * Checks the background methods of Measure.measure. A line across a rising ramp with a peak must
 * give the expected profile sum for each profile method. A rect over the square image must give
 * the expected volume for each area method. The second rect serves as the background shape for the
 * shape-* methods. square and props are shared with ImageLibJobTests.
 */
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.f;
using CALTADEX.ImageLib.Work;
using Xunit;

namespace CALTADEX.Tests.Imaging
{
    public class MeasureTests
    {
        // Background 10 with a 10x10 square of 110 at (15..24, 15..24).
        internal static int square(int x, int y, int s) => x >= 15 && x < 25 && y >= 15 && y < 25 ? 110 : 10;

        /// <summary>
        /// Pairs the flat coordinate list into points; an odd trailing number is dropped.
        /// </summary>
        internal static MeasureProps props(string method, params (string kind, int width, int[] xy)[] shapes) => new MeasureProps
        {
            backgroundMethod = method,
            shapes = shapes.Select(s => new MeasureShape { kind = s.kind, curveWidth = s.width, points = Enumerable.Range(0, s.xy.Length / 2).Select(i => new vec2(s.xy[2 * i], s.xy[2 * i + 1])).ToArray() }).ToArray(),
        };

        static async Task<VirtualImage> image(System.Func<int, int, int, int> px) => new VirtualImage(await ImageLibJobTests.tiff(Img.dir(), "m.tif", Img.tiff(false, 40, 40, px: px)));

        [Theory] // rule: profile backgrounds on a ramp 10+x with a 10 pixel peak of +100 (peak area 1000)
        [InlineData("rubber-band", 2, null, 1000, 1000)]
        [InlineData("rolling-ball", 2, null, 1000, 1005)]
        [InlineData("rolling-ball", 0, null, 1885, 1885)]
        [InlineData("constant-value", 0, "profile-minimum", 1435, 1435)]
        [InlineData("constant-value", 0, "20", 1300, 1300)]
        [InlineData("none", 0, null, 1885, 1885)]
        public async Task profileBackgrounds(string method, int radius, string constant, double lo, double hi)
        {
            // The ramp is 10 + x, with an extra 100 for x from 15 to 24.
            var vi = await image((x, y, s) => 10 + x + (x >= 15 && x < 25 ? 100 : 0));
            var props = MeasureTests.props(method, ("line", 1, new[] { 5, 20, 35, 20 }));
            props.backgroundRadius = radius;
            props.constantValue = constant;
            var r = (LineMeasurement)(await Measure.measure(vi, new[] { new ImageSlice() }, props))[0][0];
            // The 30 samples at x 5..34 sum to 885 of ramp plus 1000 of peak, which is 1885 with
            // no background removed. A constant of 20 is capped at the raw value for x 5..9,
            // subtracting 85 + 25·20 = 585 and leaving 1300. The profile minimum, 15, subtracts
            // 450 and leaves 1435.
            Assert.InRange(r.profileSum, lo, hi);
            Assert.All(r.bg.Zip(r.profileRaw), b => Assert.True(b.First <= b.Second));
            if (method == "rubber-band")
                Assert.Equal(Enumerable.Range(15, 30).Select(v => (double)v), r.bg);
        }

        [Theory] // rule: area backgrounds on the square; the shape-* ones from a background rect of 50 pixels at 10 and 10 at 110
        [InlineData("shape-min", 12, 10000)]
        [InlineData("shape-max", 12, 0)]
        [InlineData("shape-med", 12, 5000)]
        [InlineData("shape-mean", 12, 100 * (110 - 1600 / 60.0))]
        [InlineData("well-surface-min", 12, 10000)]
        [InlineData("well-edge-average", 20, 50 * (110 - 1440 / 44.0))]
        [InlineData("none", 12, 12560)]
        public async Task areaBackgrounds(string method, int top, double volume)
        {
            var vi = await image(square);
            // The measured rect spans x 12..27 and y from top to 27. The second rect covers (20,5)
            // to (24,16) and crosses the square's top rows.
            var props = MeasureTests.props(method, ("rect", 1, new[] { 12, top, 27, 27 }), ("rect", 1, new[] { 20, 5, 24, 16 }));
            props.backgroundShapes = method.StartsWith("shape-") ? new[] { 1 } : null;
            var r = (await Measure.measure(vi, new[] { new ImageSlice() }, props))[0];
            // The second rect has 60 pixels: 10 at 110 (y 15..16) and 50 at 10, so shape-mean's
            // background is 1600/60. With top 20, the rect's 44 edge pixels sum to 10·110 + 34·10
            // = 1440, and 50 square pixels lie inside it.
            Assert.Equal(volume, ((AreaMeasurement)r[0]).volume, 6);
        }
    }
}
