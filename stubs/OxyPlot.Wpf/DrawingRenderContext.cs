// Part of the OxyPlot.Wpf stand-in (see PlotView.cs): OxyPlot.Core's render calls drawn with WPF.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Draws OxyPlot.Core's lines, polygons and text with WPF DrawingContext calls. It ignores the
    /// edge rendering mode and line join it is passed, and it does not clip text to maxSize.
    /// OxyPlot.Wpf's own render context applies the line join to its strokes and limits text to the
    /// maximum size.
    /// </summary>
    internal sealed class DrawingRenderContext : RenderContextBase
    {
        readonly DrawingContext dc;
        readonly double pixelsPerDip;
        int clips;

        public DrawingRenderContext(DrawingContext dc, double pixelsPerDip)
        {
            this.dc = dc;
            this.pixelsPerDip = pixelsPerDip;
            RendersToScreen = true;
        }

        static Brush brush(OxyColor c) => c.IsVisible() ? new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B)) : null;

        static Pen pen(OxyColor c, double thickness, double[] dashArray)
        {
            if (!c.IsVisible() || thickness <= 0)
                return null;
            var p = new Pen(brush(c), thickness);
            if (dashArray != null && dashArray.Length > 0)
                p.DashStyle = new DashStyle(dashArray.Select(d => d / thickness), 0);
            return p;
        }

        static StreamGeometry geometry(IList<ScreenPoint> points, bool closed)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(points[0].X, points[0].Y), closed, closed);
                ctx.PolyLineTo(points.Skip(1).Select(p => new Point(p.X, p.Y)).ToList(), true, false);
            }
            return g;
        }

        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            var p = pen(stroke, thickness, dashArray);
            if (p != null && points.Count > 1)
                dc.DrawGeometry(null, p, geometry(points, false));
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (points.Count > 1)
                dc.DrawGeometry(brush(fill), pen(stroke, thickness, dashArray), geometry(points, true));
        }

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotation, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var ft = format(text, fontFamily, fontSize, fontWeight);
            ft.SetForegroundBrush(brush(fill) ?? Brushes.Black);
            double dx = halign == HorizontalAlignment.Center ? -ft.Width / 2 : halign == HorizontalAlignment.Right ? -ft.Width : 0;
            double dy = valign == VerticalAlignment.Middle ? -ft.Height / 2 : valign == VerticalAlignment.Bottom ? -ft.Height : 0;
            dc.PushTransform(new TranslateTransform(p.X, p.Y));
            dc.PushTransform(new RotateTransform(rotation));
            dc.DrawText(ft, new Point(dx, dy));
            dc.Pop();
            dc.Pop();
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text))
                return OxySize.Empty;
            var ft = format(text, fontFamily, fontSize, fontWeight);
            return new OxySize(ft.Width, ft.Height);
        }

        FormattedText format(string text, string fontFamily, double fontSize, double fontWeight)
        {
            var typeface = new Typeface(new FontFamily(fontFamily ?? "Segoe UI"), FontStyles.Normal, FontWeight.FromOpenTypeWeight((int)fontWeight), FontStretches.Normal);
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, pixelsPerDip);
        }

        public override void PushClip(OxyRect clippingRectangle)
        {
            dc.PushClip(new RectangleGeometry(new Rect(clippingRectangle.Left, clippingRectangle.Top, clippingRectangle.Width, clippingRectangle.Height)));
            clips++;
        }

        public override void PopClip()
        {
            dc.Pop();
            clips--;
        }

        public override int ClipCount => clips;
    }
}
