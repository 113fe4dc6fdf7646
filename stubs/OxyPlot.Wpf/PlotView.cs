// Stand-in for OxyPlot.Wpf's PlotView (the OxyPlot WPF package is not served): a plain WPF element
// with the members this suite sets (Model, Controller). It lays out and draws the
// model through OxyPlot.Core's own rendering, onto WPF drawing calls (DrawingRenderContext).
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    public class PlotView : FrameworkElement
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            "Model", typeof(PlotModel), typeof(PlotView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        /// <summary>Kept for callers that configure input; this stand-in takes no mouse or key input.</summary>
        public IPlotController Controller { get; set; }

        protected override void OnRender(DrawingContext dc)
        {
            var model = Model as IPlotModel;
            if (model == null || ActualWidth <= 0 || ActualHeight <= 0)
                return;
            model.Update(true);
            model.Render(new DrawingRenderContext(dc, VisualTreeHelper.GetDpi(this).PixelsPerDip), new OxyRect(0, 0, ActualWidth, ActualHeight));
        }
    }
}
