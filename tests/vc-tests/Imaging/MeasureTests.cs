using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.f;
using CALTADEX.ImageLib.Work;
using Xunit;

namespace VcTests.Imaging
{
    public class MeasureTests
    {
        /// <summary>Background 10 with a 10x10 square of 110 at (15..24, 15..24).</summary>
        internal static int Square(int x, int y, int s) => x >= 15 && x < 25 && y >= 15 && y < 25 ? 110 : 10;

        internal static MeasureProps Props(string method, params (string kind, int width, int[] xy)[] shapes) => new MeasureProps
        {
            backgroundMethod = method,
            shapes = shapes.Select(s => new MeasureShape { kind = s.kind, curveWidth = s.width, points = Enumerable.Range(0, s.xy.Length / 2).Select(i => new vec2(s.xy[2 * i], s.xy[2 * i + 1])).ToArray() }).ToArray(),
        };
    }
}
