/*
 * Holds the calibration wedge data that CalibrateModeImageView shows: the observable Rects
 * collection, which the view listens to and positions. Rects is rebuilt from WedgeValues when that
 * property is assigned, rebuilt again by ResetRects, or built from a calibration's sample points
 * by InitialiseRects. WedgeRect calls emit for each property it sets.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CALTADEX.ImageEditor;
using CALTADEX.ImageKit.Internal;
using CALTADEX.Kit;
using CALTADEX.UIKit;

namespace CALTADEX
{
    public sealed class CalibrateModeImageViewController : TLViewController, TLScrollView.Delegate 
    {
        private ObservableCollection<WedgeValue> _wedgeValues;
        public ObservableCollection<WedgeRect> Rects { get; set; }
        public System.Action<Point, Point> finish_LineDrag;

        public CalibrateModeImageViewController()
        {
            Rects = new ObservableCollection<WedgeRect>();
            dragController = new DragMouseViewController();
            CanDrawWedge = true;

        }
        public override System.Windows.FrameworkElement loadView() { return new CALTADEX.CalibrateModeImageView(this); }
        public DragMouseViewController dragController { get; private set; }
        /// <summary>
        /// Lets the view report a finished line drag; nothing happens when no handler is assigned.
        /// </summary>
        internal void __sendfinish_LineDrag(Point start, Point end) { if (finish_LineDrag != null) finish_LineDrag(start, end); }
        public bool CanDrawWedge { get; set; }

        public ObservableCollection<WedgeValue> WedgeValues
        {
            get { return _wedgeValues; }
            set 
            {
                _wedgeValues = value;
                UpdateRects();
            }
        }

        private void UpdateRects()
        {
            
            // New rectangles are appended before the old ones are removed from the front, so the
            // count goes through old plus new rather than zero. The view parks its line whenever
            // fewer than two remain, so it keeps the drawn line when both lists hold at least two.
            // A null WedgeValues throws in the loop.
            int baseCount = Rects.Count;
            foreach (WedgeValue wv in WedgeValues)
            {
                Rects.Add(new WedgeRect {Value = wv.Value});
            }
            for (var i = 0; i < baseCount; i++)
            {
                Rects.RemoveAt(0);
            }
            
            
        }
        public void TLScrollView_viewportDidMoveToPosition(Recti pos,double scale) { }

        public void ResetRects()
        {
            // Clear empties the collection first, which makes a listening view park its line at
            // -10, -10. The re-added rectangles are then laid out on that parked point.
            Rects.Clear();
            foreach (WedgeValue wv in WedgeValues)
                Rects.Add(new WedgeRect { Value = wv.Value });
        }

        /// <summary>
        /// Each sample point becomes a rectangle carrying its centre and value, and WedgeValues is
        /// refilled in step. WedgeValues must already be set, and clearing it here does not run
        /// UpdateRects.
        /// </summary>
        public void InitialiseRects(LabScanCalibration calibrationinfo)
        {
            int baseCount = Rects.Count;
            WedgeValues.Clear();
            if (calibrationinfo.GetSamplePoints()!=null)
            {
                foreach(CIntensityCalibrationSamplePoint v in calibrationinfo.GetSamplePoints())
                {
                    Rects.Add(new WedgeRect { Value = v.m_calibValue, Left = v.GetCentrePoint().X, Top= v.GetCentrePoint().Y });
                    WedgeValues.Add(new WedgeValue(v.m_calibValue));
                }
            }
            for (var i = 0; i < baseCount; i++)
            {
                Rects.RemoveAt(0);
            }
        }
    }

    public class WedgeRect : TLDict
    {
        private double _value;
        private double _left;
        private double _top;
        public double Value {
            get { return _value; }
            set
            {
                _value = value;
                emit("Value");
            }
        }

        public double Left
        {
            get { return _left; }
            set
            {
                _left = value;
                emit("Left");
            }
        }

        public double Top
        {
            get { return _top; }
            set
            {
                _top = value;
                emit("Top");
            }
        }
    }
}
