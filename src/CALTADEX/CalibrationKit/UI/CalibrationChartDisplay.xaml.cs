/*
 * Supplies the chart control's XAML with value converters built from the calibration state. Each
 * converter reads CalState, and those that draw or label values first check through gotEnoughData
 * that an active wedge and a valid wedge application exist, returning null otherwise. The
 * converters give the unit name, the chart image, the notch labels for both axes and the label
 * offsets.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using CALTADEX.f;
using static CALTADEX.f.fp;

namespace CALTADEX.CalibrationKit.UI
{
    /// <summary>
    /// Interaction logic for CalibrationChartDisplay.xaml
    /// </summary>
    public partial class CalibrationChartDisplay : UserControl
    {
        public CalibrationChartDisplay()
        {
            // The converters are added before InitializeComponent so that the XAML can find them
            // when it loads.
            Resources.Add("wedgeUnit", new CALTADEX.UIKit.TLValueConverter((obj, _) => let((CalState)obj, s => s.activeWedge?.unitName), null));
            Resources.Add("profiles", new CALTADEX.UIKit.TLMultiValueConverter((props, _) => let((CalState)props[0], (double)props[1], (double)props[2], (s, canvasW, canvasH) =>
            {
                // The negated comparisons also reject NaN sizes, and a canvas of at most 1 by 2
                // pixels yields no chart.
                if (!gotEnoughData(s) || !(canvasW > 1) || !(canvasH > 2))
                    return null;
                return CalDrawing.drawChart((int)canvasW, (int)canvasH, s);
            })));
            Resources.Add("axisNotchesIntensity", new CALTADEX.UIKit.TLValueConverter((obj, _) => let((CalState)obj, s =>
            {
                if (!gotEnoughData(s))
                    return null;
                // The intensity axis spans every possible pixel value, e.g. 1 byte per pixel gives
                // 0 to 256 and 2 bytes give 0 to 65536.
                int high = (int)(Math.Pow(2, 8 * s.wedgeImage.BytesPerPixel));
                return decentRange(0, high);
            }), null));
            Resources.Add("axisNotchesCalculated", new CALTADEX.UIKit.TLValueConverter((obj, _) => let((CalState)obj, s =>
            {
                if (!gotEnoughData(s))
                    return null;
                var wedge = s.activeWedge;
                var table = CalUIMemo.lookupTable(s);
                double minWedge = wedge.steps.Min();
                // The range runs from the larger maximum down to the smaller minimum, e.g. steps
                // 0.1 to 3.0 and a table from 0 to 2.5 label position 0 with 3.0 and position 1
                // with 0.
                return decentRange(Math.Max(wedge.steps.Max(), table.max), Math.Min(minWedge, table.min));
            }), null));
            // Centres a label on its notch, e.g. axis 204, position 0.5, label 20 gives (200 *
            // 0.5) - 10 = 90.
            Resources.Add("axisLabelPlacement", new CALTADEX.UIKit.TLMultiValueConverter((props, _) => let((double)props[0], (double)props[1], (double)props[2], (axisSize, position, labelSize) => (axisSize - 4) * position - labelSize / 2)));
            InitializeComponent();
        }

        private static bool gotEnoughData(CalState s) => s.activeWedge != null && CalibrationKitControl.validApplication(s.wedgeApplication, s.wedgeImage);

        // five evenly spaced axis labels from a to b, each as { relative position, value }
        private static double[][] decentRange(double a, double b) => let(b - a, width => new double[][]
        {
            new double[] { 0, a },
            new double[] { 0.25, a + width * 0.25 },
            new double[] { 0.50, a + width * 0.50 },
            new double[] { 0.75, a + width * 0.75 },
            new double[] { 1, b }
        });
    }
}
