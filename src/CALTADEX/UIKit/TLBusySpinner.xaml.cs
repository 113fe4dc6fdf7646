using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace CALTADEX.UIKit
{
    /// <summary>
    /// Interaction logic for TLBusySpinner.xaml
    /// </summary>
    public partial class TLBusySpinner : UserControl
    {
        public TLBusySpinner()
        {
            // Set before InitializeComponent so the brush is in place while the markup loads; a
            // Foreground given in markup or by the caller replaces it.
            Foreground = Brushes.Black;
            InitializeComponent();

            // The twelve dots sit on a circle in a 16x16 box, fading round it, and the circle turns
            // once a second while the spinner is shown.
            for (int i = 0; i < spinner.Children.Count; i++)
            {
                var dot = (Ellipse)spinner.Children[i];
                var a = i * 2 * System.Math.PI / spinner.Children.Count;
                dot.Width = dot.Height = 3;
                Canvas.SetLeft(dot, 6.5 + 6 * System.Math.Cos(a));
                Canvas.SetTop(dot, 6.5 + 6 * System.Math.Sin(a));
                dot.Opacity = 1.0 - (double)i / spinner.Children.Count;
                dot.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding("Foreground") { Source = this });
            }
            var turn = new RotateTransform(0, 8, 8);
            spinner.RenderTransform = turn;
            spinner.Width = spinner.Height = 16;
            turn.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, new Duration(System.TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever });
        }
    }
}
