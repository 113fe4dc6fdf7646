/*
 * Edits a colour through four 0 to 255 sliders and a text box. Any slider change refreshes the
 * swatch and the hex text from the current slider values. When the text box loses focus, its text
 * is parsed and written back through color, so the sliders remain the one store of the colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CALTADEX.UIKit {
    /// <summary>
    /// A colour picker: a slider each for red, green, blue and alpha, the hex value, and a swatch
    /// of the result. The alpha slider can be hidden, and the colour is then opaque.
    /// </summary>
    public class TLColorPicker : UserControl {
        readonly Slider[] _sliders;
        readonly StackPanel _alphaRow;
        readonly Border _swatch = new Border { Height = 32, BorderBrush = Brushes.Black, BorderThickness = new Thickness( 1 ) };
        readonly TextBox _hex = new TextBox();
        /// <summary>
        /// Set while color moves all four sliders, so their ValueChanged events skip the refresh. A
        /// single refresh follows.
        /// </summary>
        bool _updating;

        public TLColorPicker() {
            var panel = new StackPanel { MinWidth = 220 };
            _sliders = new Slider[4];
            string[] names = { "R", "G", "B", "A" };
            for ( int i = 0; i < 4; i++ ) {
                _sliders[i] = new Slider { Minimum = 0, Maximum = 255, Width = 180, IsSnapToTickEnabled = true, TickFrequency = 1 };
                _sliders[i].ValueChanged += ( _, __ ) => sliderDidChange();
                var row = new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = names[i], Width = 16 }, _sliders[i] } };
                panel.Children.Add( row );
                // The alpha row is kept so hidesAlpha can collapse and show it.
                if ( i == 3 ) _alphaRow = row;
            }
            _hex.LostFocus += ( _, __ ) => hexDidChange();
            panel.Children.Add( _hex );
            panel.Children.Add( _swatch );
            Content = panel;
            // Setting the colour here also fills the swatch and text, which start empty.
            color = Colors.White;
        }

        public Color color {
            // When alpha is hidden the colour is reported as opaque. The alpha slider keeps its
            // own value.
            get { return Color.FromArgb( hidesAlpha ? (byte)255 : channel( 3 ), channel( 0 ), channel( 1 ), channel( 2 ) ); }
            set {
                _updating = true;
                _sliders[0].Value = value.R;
                _sliders[1].Value = value.G;
                _sliders[2].Value = value.B;
                // The alpha slider is set even while hidden, so showing it again shows the alpha
                // that was given.
                _sliders[3].Value = value.A;
                _updating = false;
                sliderDidChange();
            }
        }

        public bool hidesAlpha {
            get { return _alphaRow.Visibility != Visibility.Visible; }
            set { _alphaRow.Visibility = value ? Visibility.Collapsed : Visibility.Visible; sliderDidChange(); }
        }

        byte channel( int i ) {
            // Snapping to ticks of 1 keeps slider values whole, so the cast drops nothing.
            return (byte)_sliders[i].Value;
        }

        void sliderDidChange() {
            if ( _updating ) return;
            var c = color;
            _swatch.Background = new SolidColorBrush( c );
            // WPF's Color.ToString writes the colour as #AARRGGBB.
            _hex.Text = c.ToString();
        }

        /// <summary>
        /// Text that is not a colour is replaced by the current colour.
        /// </summary>
        void hexDidChange() {
            try {
                // ColorConverter accepts hex forms and named colours. Assigning color rewrites the
                // text in #AARRGGBB form.
                color = (Color)ColorConverter.ConvertFromString( _hex.Text );
            }
            catch {
                // Text that fails to parse is replaced by the current colour, so the box never
                // keeps a value the sliders don't show.
                _hex.Text = color.ToString();
            }
        }
    }
}
