using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CALTADEX.CalibrationKit.UI
{
    /// <summary>
    /// The chart of the fitted curve and the colours that tie each wedge step to its sample on the
    /// image and its point on the chart.
    /// </summary>
    internal static class CalDrawing
    {
        static readonly Brush[] palette = new[] { "#E6194B", "#3CB44B", "#FFE119", "#4363D8", "#F58231", "#911EB4", "#42D4F4", "#F032E6", "#BFEF45", "#FABED4", "#469990", "#9A6324" }
            .Select(c => { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)); b.Freeze(); return (Brush)b; }).ToArray();

        /// <summary>
        /// The colour of step i; the palette repeats after its last colour.
        /// </summary>
        public static Brush refBrushN(int i) => palette[i % palette.Length];

        /// <summary>
        /// The fitted curve over the whole intensity range (x, left to right) and each step's value
        /// at its measured intensity, on the axes CalibrationChartDisplay labels: the highest value
        /// at the bottom, the lowest at the top.
        /// </summary>
        public static Brush drawChart(int w, int h, CalState s)
        {
            var lut = CalUIMemo.lookupTable(s);
            double high = Math.Pow(2, 8 * s.wedgeImage.BytesPerPixel);
            double bottom = Math.Max(s.activeWedge.steps.Max(), lut.max), top = Math.Min(s.activeWedge.steps.Min(), lut.min);
            Func<double, double, Point> at = (intensity, value) =>
                new Point(w * intensity / high, top == bottom ? h / 2.0 : h * (value - top) / (bottom - top));

            var curve = new StreamGeometry();
            using (var ctx = curve.Open())
            {
                bool started = false;
                for (int px = 0; px <= w; px++)
                {
                    int i = Math.Min(lut.table.Length - 1, (int)(high * px / w));
                    if (!double.IsFinite(lut.table[i]))
                        continue;
                    if (started)
                        ctx.LineTo(at(i, lut.table[i]), true, false);
                    else
                        ctx.BeginFigure(at(i, lut.table[i]), false, false);
                    started = true;
                }
            }
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(null, new Pen(Brushes.Black, 1.5), curve));
            var intensities = lut.measurement.intensities;
            for (int i = 0; i < intensities.Length; i++)
                group.Children.Add(new GeometryDrawing(refBrushN(i), new Pen(Brushes.Black, 0.5), new EllipseGeometry(at(intensities[i], s.activeWedge.steps[i]), 4, 4)));

            var brush = new DrawingBrush(group) { Viewbox = new Rect(0, 0, w, h), ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
            brush.Freeze();
            return brush;
        }
    }
}
