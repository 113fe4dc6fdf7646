/*
 * Sidebar for the calibration mode. A thin view controller hands the mode to a WPF user control,
 * which plots the mode's fitted curve and measured points. Button clicks become mode calls for
 * adding, deleting and flipping wedge values, saving or applying a calibration file, and clearing.
 * The plot is rebuilt from scratch whenever the mode raises a change to its curve, points or axis
 * limits, until the control unloads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor
{
    public sealed class CalibrateSidebarViewController : TLViewController
    {
        public CalibrateSidebarViewController(CalibrateMode calibrateMode)
        {
            mode = calibrateMode;
        }

        public CalibrateMode mode { get; private set; }

        public override FrameworkElement loadView()
        {
            return new CalibrateSidebarView(this);
        }
    }
    /// <summary>
    /// Interaction logic for CalibrateSidebar.xaml
    /// </summary>
    public partial class CalibrateSidebarView : UserControl
    {

        public CalibrateSidebarViewController c { get; private set; }
        public CalibrateSidebarView(CalibrateSidebarViewController c)
        {
            this.c = c;
            this.InitializeComponent();
            // Removing all bindings leaves the plot without mouse or keyboard interaction.
            plot.Controller = new PlotController();
            plot.Controller.UnbindAll();

            // The plot shows the fitted curve and the measured points, redrawn whenever the mode
            // changes them.
            System.ComponentModel.PropertyChangedEventHandler onChange = (_, e) =>
            {
                if (e.PropertyName == "Points" || e.PropertyName == "CalibPoints" || e.PropertyName == "MaxX" || e.PropertyName == "MaxY")
                    updatePlot();
            };
            c.mode.PropertyChanged += onChange;
            // Unsubscribed on unload, so the mode stops calling into a detached control.
            Unloaded += (_, __) => c.mode.PropertyChanged -= onChange;
            updatePlot();
        }

        /// <summary>
        /// Builds a new model on each call. Before the first table, MaxX and MaxY are 0 and the
        /// axes get NaN, leaving the maximum to the plot; a FontSize of 0 keeps the default size.
        /// </summary>
        void updatePlot()
        {
            var model = new PlotModel();
            if (c.mode.FontSize > 0)
                model.DefaultFontSize = c.mode.FontSize;
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Minimum = 0, Maximum = c.mode.MaxX > 0 ? c.mode.MaxX : double.NaN });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Minimum = 0, Maximum = c.mode.MaxY > 0 ? c.mode.MaxY : double.NaN });
            var curve = new LineSeries();
            if (c.mode.Points != null)
                curve.Points.AddRange(c.mode.Points);
            model.Series.Add(curve);
            // The scatter series is added whenever the list exists, even when it is empty.
            if (c.mode.CalibPoints != null)
            {
                var measured = new ScatterSeries { MarkerType = MarkerType.Circle };
                measured.Points.AddRange(c.mode.CalibPoints);
                model.Series.Add(measured);
            }
            plot.Model = model;
        }


        

        private void AddClick(object sender, RoutedEventArgs e)
        {

            c.mode.AddWedgeValue();
        }

        private void DelClick(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the wedge for its row; a Tag that is not a WedgeValue
            // becomes null, which the mode ignores.
            var wv = (sender as Button).Tag as WedgeValue;
            c.mode.DelWedgeValue(wv);
        }


        private void SaveClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*",
                Title = "Save Calibration File"
            };

            // ShowDialog returns a nullable bool, so only an explicit true counts as confirmed.
            if (saveFileDialog.ShowDialog() == true)
            {
                c.mode.Save(saveFileDialog.FileName);
            }
        }

        

        private void ApplyClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*",
                Title = "Apply Calibration File"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // Loads the file into the mode's current calibration and pushes it to the host.
                c.mode.Open(openFileDialog.FileName);
            }
        }

        private void ClearClick(object sender, RoutedEventArgs e)
        {
            c.mode.Clear();
        }

        private void onFocusWedgeVal(object sender, RoutedEventArgs e)
        {
            // Selecting the whole text on focus lets typing replace the value.
            var tb = sender as System.Windows.Controls.TextBox;
            if( tb != null)
                tb.SelectAll();

        }

        // Re-order Values in Reverse order
        private void onFlipValues(object sender, RoutedEventArgs e)
        {
            // The reversed sequence is copied to an array first, because it reads the same
            // collection that Clear empties next.
            var reversedArray = c.mode.WedgeValues.Reverse().ToArray();
            c.mode.WedgeValues.Clear();
            foreach (var v in reversedArray)
                c.mode.WedgeValues.Add(v);
            // Recomputes, pushes to the host and persists the new order.
            c.mode.applyAll(); 
        }

        


    }
}
