using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CALTADEX.Kit;
using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// Rotation by any angle: the sidebar takes the angle in degrees (positive turns
    /// anticlockwise) and Apply hands it to the delegate.
    /// </summary>
    public class RotateMode : TLDict, IBMode, IDelegator<RotateMode.Delegate> {
        public interface Delegate {
            void rotateMode_didApplyRotation(RotateMode rotateMode, double rotation);
        }

        public Delegate @delegate { get; set; }

        public MultiplexedImage image { get; set; }

        public double angle {
            get { return valueForKey<double>("angle") ?? 0; }
            set { this["angle"] = value; }
        }

        public TLViewController viewController { get { return null; } }

        public TLViewController sidebarViewController {
            get {
                return new TLViewControllerBodge(() => {
                    var text = new TextBox();
                    text.SetBinding(TextBox.TextProperty, new Binding("angle") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                    var applyButton = new Button { Content = "Apply" };
                    applyButton.Click += (_, __) => apply();
                    return new StackPanel { Children = { new TextBlock { Text = "Angle (degrees)" }, text, applyButton } };
                });
            }
        }

        /// <summary>
        /// The angle goes back to 0 once applied, so the next rotation starts fresh.
        /// </summary>
        public void apply() {
            var a = angle;
            angle = 0;
            this.toDelegate(d => d.rotateMode_didApplyRotation(this, a));
        }

        public void applyInflightChanges() {
            apply();
        }

        public bool gotInFlightChanges {
            get { return angle != 0; }
        }

        public void mainImageDidResize(int w, int h) {
        }
    }
}
