/*
 * Plain data types: an integer pixel coordinate, and a measurement grouping sample positions with
 * their intensities and calculated values.
 */
using CALTADEX.f;

namespace CALTADEX.CalibrationKit.UI
{
    public struct Vec2
    {
        public int x { get; set; }
        public int y { get; set; }
    }

    public struct CurveMeasurement
    {
        public Vec2[]   samples      { get; set; }
        public int[]    intensities  { get; set; }
        public double[] calculated   { get; set; }
    };
}
