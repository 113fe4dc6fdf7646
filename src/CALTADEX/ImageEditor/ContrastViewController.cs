using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CALTADEX.ImageKit;
using CALTADEX.Kit;
using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// Brightness and contrast: the display range (lo, hi) of each channel over its histogram, set
    /// by hand or automatically. Apply hands the channels back through didApply.
    /// </summary>
    public sealed class ContrastViewController : TLViewController {
        readonly Action<ContrastViewController> _didApply;

        public ContrastViewController(IEnumerable<imageComponent_t> components, Action<ContrastViewController> didApply) {
            // Channels and their histograms are built once, here, and not rebuilt when the ranges
            // change.
            channels = components.Select(c => new Channel(c)).ToArray();
            _didApply = didApply;
        }

        public override FrameworkElement loadView() {
            return new ContrastView(this);
        }

        public Channel[] channels { get; private set; }

        public IEnumerable<imageComponent_t> imageComponents {
            get { return channels.Select(c => c.imageComponent); }
        }

        /// <summary>
        /// With no didApply callback this does nothing.
        /// </summary>
        public void apply() {
            _didApply?.Invoke(this);
        }

        public sealed class Channel : TLDict {
            imageComponent_t _component;

            public Channel(imageComponent_t component) {
                _component = component;
                // 100 bins, each a unit-wide bar at x = i with height equal to its count, so the
                // drawing is 100 wide and as tall as the largest bin.
                var values = new Histogram(component.imageMemory).reduce(100).values;
                var geom = new GeometryGroup();
                for(int i = 0; i < values.Length; i++)
                    geom.Children.Add(new RectangleGeometry(new Rect(i, 0, 1, values[i])));
                histogram = new GeometryDrawing { Geometry = geom, Brush = Brushes.Black };
            }

            public imageComponent_t imageComponent { get { return _component; } }
            public string name { get { return _component.name; } }
            public double max { get { return _component.imageMemory.MaximumPossiblePixelValue; } }
            public Drawing histogram { get; private set; }

            public double lo {
                get { return _component.range.lo; }
                // The range is written back whole, so the change holds whether range is a struct
                // or a class. The cast truncates, so 12.9 stores 12.
                set { var r = _component.range; r.lo = (int)value; _component.range = r; emit("lo"); }
            }

            public double hi {
                get { return _component.range.hi; }
                set { var r = _component.range; r.hi = (int)value; _component.range = r; emit("hi"); }
            }

            /// <summary>
            /// Sets lo then hi through the setters, so each raises its own change. Nothing checks
            /// that lo ≤ hi.
            /// </summary>
            public void auto() {
                var r = HistogramAnalysis.autoLevels(_component.imageMemory);
                lo = r.lo;
                hi = r.hi;
            }
        }
    }

    public partial class ContrastView : UserControl {
        public ContrastView(ContrastViewController c) {
            this.c = c;
            InitializeComponent();
        }

        public ContrastViewController c { get; private set; }

        /// <summary>
        /// The button's Tag must be a Channel; any other Tag throws InvalidCastException.
        /// </summary>
        void onAuto(object sender, RoutedEventArgs e) {
            ((ContrastViewController.Channel)((FrameworkElement)sender).Tag).auto();
        }

        void onApply(object sender, RoutedEventArgs e) {
            c.apply();
        }

        void onClose(object sender, RoutedEventArgs e) {
            c.dismiss();
        }
    }
}
