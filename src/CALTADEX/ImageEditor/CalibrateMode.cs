/*
 * Drives an image calibration mode. Wedge values kept in an observable list are paired with raw
 * pixel values sampled from the image, fed into a LabScanCalibration, turned into a lookup table
 * and plotted as a curve plus measured points. A line dragged in the image view controller
 * produces the samples. Edits to a wedge's Data re-pair the stored samples, and curve type, unit
 * and origin changes rebuild the table. The calibration only exists after mainImageDidResize. The
 * host sees results only through apply, and settings and wedge values are written back into the
 * "imageEditor" defaults.
 */
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using CALTADEX.UIKit;
using System.Windows;
using System.Collections.Specialized;
using CALTADEX.ImageKit.Internal;
using CALTADEX.Kit;



namespace CALTADEX.ImageEditor
{
    /// <summary>
    /// Bindable state is raised through emit from fields, except Error, which is kept in the
    /// inherited dictionary.
    /// </summary>
    public class CalibrateMode : TLDict, IBMode, IDelegator<CalibrateMode.Delegate>
    {

        /// <summary>
        /// Host callbacks: the mode reads raw pixel values and any existing calibration through
        /// them, and hands back each rebuilt calibration, or null during Clear.
        /// </summary>
        public interface Delegate
        {
            double calibMode_getRawValue(Point point);
            void calibMode_setCalibration(LabScanCalibration calibrationinfo);

            ICalibrateLikeLabScan calibMode_getCalibration();
            Boolean Invalid();
        }


        /// <summary>
        /// Loads wedge values and settings from the "imageEditor" sub-dictionary, then builds and
        /// wires the image view controller.
        /// </summary>
        public CalibrateMode(TLDict defaults)
        {

            _defs = defaults.sub("imageEditor");
            // Subscribed before any wedge is added, so each wedge loaded below gets its Data
            // handler.
            _wedgeInfo.CollectionChanged += WedgeInfoCollectionChanged;
            Points = new List<DataPoint>();
            if (_defs["wedgeValues"] != null)
            {
                var values = _defs["wedgeValues"] as object[];
                // The first element decides the format: doubles are taken as they are, and strings
                // are parsed, with any that fail to parse skipped.
                if (values.Length > 0 && values[0] is double)
                {
                    foreach (double d in values)
                    {
                        _wedgeInfo.Add(new WedgeValue(d));
                    }
                }
                else if (values.Length > 0 && values[0] is string)
                {
                    foreach(string s in values)
                    {
                        double d;
                        if (double.TryParse(s, out d))
                        {
                        _wedgeInfo.Add(new WedgeValue(d));
                        }
                    }
                }
                


            }
            else
            {
                // With no stored list there are ten wedges from 0.05 to 1.40 in steps of 0.15,
                // written back to the defaults straight away.
                _wedgeInfo.Add(new WedgeValue(0.05));
                _wedgeInfo.Add(new WedgeValue(0.20));
                _wedgeInfo.Add(new WedgeValue(0.35));
                _wedgeInfo.Add(new WedgeValue(0.50));
                _wedgeInfo.Add(new WedgeValue(0.65));
                _wedgeInfo.Add(new WedgeValue(0.80));
                _wedgeInfo.Add(new WedgeValue(0.95));
                _wedgeInfo.Add(new WedgeValue(1.10));
                _wedgeInfo.Add(new WedgeValue(1.25));
                _wedgeInfo.Add(new WedgeValue(1.40));
                RecalcDefaultWedges();
            }


            // Missing keys fall back to origin off, curve type 0 and unit 0.
            _origin = _defs["Origin"] ?? false;
            _curvetype = _defs["CurveType"] ?? 0;
            _unit = _defs["Unit"] ?? 0;

            // Created eagerly here, and again lazily by CalibViewController after each dismissal.
            _viewController = new CalibrateModeImageViewController();
            SetupViewController();

        }

        void SetupViewController()
        {
            _viewController.didDismiss += ViewControllerDidDismiss;
            _viewController.WedgeValues = _wedgeInfo;
            // Runs when a line drag ends. It places one sample per wedge, evenly spaced in x from
            // start to end, reads the raw value at each through the delegate and pairs it with
            // wedge i. Example: start (10,20), end (110,70) and three wedges give m 0.5, b 15 and
            // step 50, with samples at (10,20), (60,45) and (110,70) for wedges 0, 1 and 2.
            _viewController.finish_LineDrag = (Point start,Point end) =>
                {
                    
                    // Slope of the drawn line; a perfectly vertical drag gives a zero denominator
                    // and an infinite or NaN slope, and y then steps from end to end as x does.
                    var m = (start.Y - end.Y)/(start.X - end.X);
                    //"y = mx + b"
                    var step = (end.X - start.X) / (_wedgeInfo.Count - 1);
                    // Intercept of the line through start, used with m for each sample's y.
                    var b = start.Y - m * start.X;
                    var points = new List<CIntensityCalibrationSamplePoint>();
                    for (int i = 0; i < _wedgeInfo.Count;i++ )
                    {
                        var newX = start.X + (i * step);
                        var newY = double.IsFinite(m) ? m * newX + b : start.Y + i * (end.Y - start.Y) / (_wedgeInfo.Count - 1);
                        // Stays 0 unless the delegate callback below sets it.
                        double value = 0;
                        this.toDelegate( d =>
                            {
                                value = d.calibMode_getRawValue(new Point(newX, newY));
                            });
                        CIntensityCalibrationSamplePoint.SamplePointRect rect;
                        // The sample area is a single point: the coordinates are truncated toward
                        // zero, with Left equal to Right and Top equal to Bottom.
                        rect.Left = (int)newX;
                        rect.Right = (int)newX;
                        rect.Top =(int) newY;
                        rect.Bottom = (int)newY;
                        points.Add(new CIntensityCalibrationSamplePoint(){ m_rawValue = value, m_calibValue = _wedgeInfo[i].Value, m_tifSampleArea = rect  });
                    }
                    // The new samples become a table and plot first, and then the calibration is
                    // pushed to the host.
                    _calibrationinfo.AddSamplePoints(points);
                    UpdateCalibrationData();
                    apply();
                };
        }

        /// <summary>
        /// Recomputes, pushes to the host and persists the wedge list, in that order; the sidebar
        /// calls it after reversing the wedges.
        /// </summary>
        internal void applyAll()
        {
            UpdateCalibrationData();
            apply();
            RecalcDefaultWedges();

        
        }
        /// <summary>
        /// Wires added wedges to WedgeValue_PropertyChanged and unwires removed ones, so editing a
        /// wedge's Data re-pairs the samples.
        /// </summary>
        void WedgeInfoCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (WedgeValue newItem in e.NewItems)
                {
                    newItem.PropertyChanged += WedgeValue_PropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (WedgeValue oldItem in e.OldItems)
                {
                    oldItem.PropertyChanged -= WedgeValue_PropertyChanged;
                }
            }

        }
        /// <summary>
        /// Pushes the wedge list to the view controller. If a calibration with samples exists, it
        /// rebuilds each sample with the raw value re-read at the middle of its stored area and the
        /// current value of wedge i.
        /// </summary>
        private void sendNewWedgeValues()
        {
            // Sample i is paired again with wedge i after an edit; samples past the last wedge
            // entry (one was deleted after sampling) are dropped.
            CalibViewController.WedgeValues = _wedgeInfo;

            // Find out if I need to update calibration data
            if (_calibrationinfo != null)
            {
                var samplePoints = _calibrationinfo.GetSamplePoints();
                if (samplePoints != null)
                {
                    // For samples from a line drag the area is one pixel, so its midpoint is that
                    // same pixel.
                    _calibrationinfo.AddSamplePoints(
                        samplePoints.Take(_wedgeInfo.Count).Select((t, i) => new CIntensityCalibrationSamplePoint()
                        {
                            m_rawValue = this.@delegate.calibMode_getRawValue(new Point()
                            {
                                X = (t.m_tifSampleArea.Left + t.m_tifSampleArea.Right) / 2,
                                Y = (t.m_tifSampleArea.Bottom + t.m_tifSampleArea.Top) / 2
                            }),
                            m_calibValue = _wedgeInfo[i].Value,
                            m_tifSampleArea = t.m_tifSampleArea

                        })
                            .ToList());
                }
                // Runs even when there are no samples, so a wedge edit still refreshes the plot,
                // the host and the defaults.
                UpdateCalibrationData();
                apply();
                RecalcDefaultWedges();

            }
        }

        private void WedgeValue_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to Data count; other WedgeValue notifications are ignored.
            if (e.PropertyName == "Data")
            {
                sendNewWedgeValues();
            }
        }
        /// <summary>
        /// Wedge reference values, in the order they pair with samples; the view controller shares
        /// this list, and it is persisted under wedgeValues.
        /// </summary>
        private ObservableCollection<WedgeValue> _wedgeInfo = new ObservableCollection<WedgeValue>();

        /// <summary>
        /// Null until mainImageDidResize or Clear creates it, and briefly null inside Clear.
        /// </summary>
        private LabScanCalibration _calibrationinfo;

        private UIKit.MultiplexedImage _image;


        public ObservableCollection<WedgeValue> WedgeValues
        {
            get { return _wedgeInfo; }
            private set { _wedgeInfo = value; emit("WedgeValues"); }
        }

        /// <summary>
        /// Fitted curve with one point per possible raw value, replaced as a whole by
        /// UpdateCalibrationData.
        /// </summary>
        IList<DataPoint> _points;
        public IList<DataPoint> Points
        {
            get { return _points; }
            private set { _points = value; emit("Points"); }
        }

        /// <summary>
        /// Measured samples as (raw, calibrated) pairs; null until a calibration with samples is
        /// first plotted.
        /// </summary>
        IList<OxyPlot.Series.ScatterPoint> _calibpoints;
        public IList<OxyPlot.Series.ScatterPoint> CalibPoints
        {
            get { return _calibpoints; }
            private set { _calibpoints = value; emit("CalibPoints"); }
        }

        int _curvetype;
        /// <summary>
        /// CurveType, Unit and Origin act only on a real change. They persist the value to the
        /// defaults and, once a calibration exists, copy it in and rebuild the table, but they do
        /// not call apply.
        /// </summary>
        public int CurveType
        {
            get { return _curvetype; }
            set {
                if(_curvetype != value)
                {
                    _curvetype = value; emit("CurveType");
                    _defs["CurveType"] = value;
                    if (_calibrationinfo != null)
                    {
                        // The int is cast straight to the enum, so stored values follow its
                        // numbering.
                        _calibrationinfo.UpdateCurveTypeUsed = (LabScanCalibration.CurveTypeUsed)value;
                        UpdateCalibrationData();
                    }
                }
            }
        }

        int _unit;
        public int Unit
        {
            get { return _unit; }

            set
            {
                if (_unit != value)
                {
                    _unit = value; emit("Unit");
                    _defs["Unit"] = value;
                    if (_calibrationinfo != null)
                    {
                        _calibrationinfo.UpdateCalibrationUnits = (LabScanCalibration.CalibrationUnits)value;
                        UpdateCalibrationData();
                    }
                }
            }
        }
        bool _origin;
        public bool Origin
        {
            get { return _origin; }
            set
            {
                if (_origin != value)
                {
                    _origin = value; emit("Origin");
                    _defs["Origin"] = value;
                    if (_calibrationinfo != null)
                    {
                        _calibrationinfo.UpdateForceThroughOrigin = value;
                        UpdateCalibrationData();
                    }
                }
            }
        }

        /// <summary>
        /// Set by UpdateCalibrationData to 2 to the power of the bit depth.
        /// </summary>
        double _maxX;
        public double MaxX
        {
            get { return _maxX; }
            set
            {
                _maxX = value;
                emit("MaxX");
            }
        }

        /// <summary>
        /// Set to the calibrated value at the highest raw value.
        /// </summary>
        double _maxY;
        public double MaxY
        {
            get { return _maxY; }
            set
            {
                _maxY = value;
                emit("MaxY");
            }
        }

        /// <summary>
        /// Null when the table is valid; otherwise it holds an error message.
        /// </summary>
        public string Error
        {
            get { return objectForKey<string>("Error"); }
            private set { this["Error"] = value; }
        }


        private CalibrateModeImageViewController _viewController;
        public TLViewController viewController
        {
            get { return CalibViewController; }
        }


        /// <summary>
        /// Recreates and rewires the view controller after a dismissal has dropped it, so a
        /// controller is returned every time.
        /// </summary>
        public CalibrateModeImageViewController CalibViewController
        {
            get
            {
                if (_viewController == null)
                {
                    _viewController = new CalibrateModeImageViewController();
                    SetupViewController();
                }
                return _viewController;

            }
        }

        /// <summary>
        /// Unhooks and drops the dismissed controller; the next access to CalibViewController
        /// builds a fresh one.
        /// </summary>
        private void ViewControllerDidDismiss(object sender, EventArgs e)
        {
            _viewController.didDismiss -= ViewControllerDidDismiss;
            _viewController = null;
        }

        /// <summary>
        /// Each read builds a new sidebar bound to this mode.
        /// </summary>
        public TLViewController sidebarViewController
        {
            get { return new CalibrateSidebarViewController(this); }
        }

        public UIKit.MultiplexedImage image
        {
            get {return _image; }
            // Setting the image re-pairs any existing samples by reading raw values again.
            set { _image = value; sendNewWedgeValues(); }
        }
        /// <summary>
        /// Hands the current calibration, possibly null, to the delegate and marks changes as
        /// pending; nothing in this class clears that flag.
        /// </summary>
        public void apply()
        {
            this.toDelegate((d) => d.calibMode_setCalibration(_calibrationinfo));
            gotInFlightChanges = true;
        }

        public Delegate @delegate
        {
            get;
            set;
        }

        public void applyInflightChanges()
        {
        }

        public bool gotInFlightChanges
        {
            get ;
            private set;
        }

        /// <summary>
        /// True when the delegate reports its calibration invalid, and stays true if the callback
        /// does not run.
        /// </summary>
        public bool Empty
        {
            get 
            {
                Boolean empty = true;
                this.toDelegate(d => empty = d.Invalid());
                return empty;
            
            }
        }

        /// <summary>
        /// Builds the working calibration once the image is known: from the delegate's existing
        /// calibration when there is one, otherwise as a fresh curve calibration.
        /// </summary>
        public void mainImageDidResize(int w, int h)
        {
            ICalibrateLikeLabScan calibInfo = null;
            this.toDelegate(d => calibInfo = d.calibMode_getCalibration());
            if (calibInfo != null)
            {
                // Bit depth is bytes per pixel times 8; for example, 2 bytes give 16 bits.
                _calibrationinfo = new LabScanCalibration(calibInfo.IntensityCalParametersArray, calibInfo.IntensityCalCurvePointsArray, _image.channelZero.imageMemory.BytesPerPixel * 8);

                // Copying through the properties also writes these settings into the defaults,
                // replacing those loaded in the constructor.
                CurveType = (int)_calibrationinfo.UpdateCurveTypeUsed;
                Unit = (int)_calibrationinfo.UpdateCalibrationUnits;
                Origin = _calibrationinfo.UpdateForceThroughOrigin;
                UpdateCalibrationData();
                CalibViewController.InitialiseRects(_calibrationinfo);
                // Wedge drawing is turned off for a calibration fitted without sample points.
                CalibViewController.CanDrawWedge = !CalibratedWithNoPoints;
                RecalcDefaultWedges();
            }
            else
            {
                _calibrationinfo = new LabScanCalibration(this.image.channelZero.imageMemory.BytesPerPixel * 8);
                _calibrationinfo.UpdateCalibrationMethod = LabScanCalibration.CalibrationMethod.INTEN_CAL_METHOD_CURVE;
                // The settings loaded from the defaults (unit, curve type, origin) go with it.
                _calibrationinfo.UpdateCalibrationUnits = (LabScanCalibration.CalibrationUnits)_unit;
                _calibrationinfo.UpdateCurveTypeUsed = (LabScanCalibration.CurveTypeUsed)_curvetype;
                _calibrationinfo.UpdateForceThroughOrigin = _origin;
            }
            FontSize = 8;
            emit("Empty", "Origin", "Unit", "CurveType", "WedgeValues", "Points", "CalibPoints", "MaxX", "MaxY", "CalibratedWithNoPoints");
            
        }


        public int FontSize { get; set; }

        /// <summary>
        /// Does nothing until a calibration exists.
        /// </summary>
        public void Save(string filename)
        {
            if (_calibrationinfo != null)
                _calibrationinfo.SaveXmlFile(filename);
        }

        /// <summary>
        /// Loads into the existing calibration, takes over its settings, pushes it to the host and
        /// rebuilds the wedge list from the loaded samples' values, so wedge i matches sample i.
        /// </summary>
        public void Open(string filename)
        {
            
            if (_calibrationinfo != null)
            {
                _calibrationinfo.LoadXmlFile(filename);
                CurveType = (int)_calibrationinfo.UpdateCurveTypeUsed;
                Unit = (int)_calibrationinfo.UpdateCalibrationUnits;
                Origin = _calibrationinfo.UpdateForceThroughOrigin;

                UpdateCalibrationData();
                apply();
                // Clear and Add raise no Data changes, so samples are not re-read while the list
                // is rebuilt.
                WedgeValues.Clear();
                foreach (var point in _calibrationinfo.GetSamplePoints())
                {
                    WedgeValues.Add(new WedgeValue(point.m_calibValue));
                }
                CalibViewController.CanDrawWedge = false;
                RecalcDefaultWedges();
                emit("Empty", "Origin", "Unit", "CurveType", "WedgeValues", "Points", "CalibPoints", "MaxX", "MaxY", "CalibratedWithNoPoints");
            }
        }

        /// <summary>
        /// Rebuilds the lookup table and both plot series. Example: 1 byte per pixel gives 8 bits,
        /// MaxX 256 and 256 curve points for raw values 0 to 255, and MaxY is the calibrated value
        /// at 255.
        /// </summary>
        public void UpdateCalibrationData()
        {
            var bitsPerChannel =  this.image.channelZero.imageMemory.BytesPerPixel * 8;
            MaxX = Math.Pow(2, bitsPerChannel);
             
            // A failing or invalid table is reported through Error instead of being thrown, and
            // the curve is still sampled afterwards.
            try
            {
                _calibrationinfo.CreateCalibrationTable(_image.channelZero.imageMemory.MaximumPossiblePixelValue + 1);
                Error = _calibrationinfo.IsValid() ? null : "Invalid Calibration";
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
            // The old list is emptied in place before the new one replaces it, so any holder of
            // the previous list sees it empty.
            Points.Clear();
            var points = new List<DataPoint>();
            for (int i = 0; i < MaxX; i++)
            {
                points.Add(new DataPoint(i, _calibrationinfo.GetCalibrated(i)));
            }
            Points = points;
            MaxY = Points[(int)MaxX -1].Y;
            // When there are no samples, the emptied list stays in place.
            if (CalibPoints != null)
            {
                CalibPoints.Clear();
            }
            if (_calibrationinfo.GetSamplePoints() != null && _calibrationinfo.GetSamplePoints().Count > 0)
            {
                CalibPoints = _calibrationinfo.GetSamplePoints().Select((t)
                    =>
                {
                    return new OxyPlot.Series.ScatterPoint(t.m_rawValue, t.m_calibValue, double.NaN, double.NaN);
                })
                    .ToList();
            }
        }
        /// <summary>
        /// False when no calibration exists.
        /// </summary>
        public bool CalibratedWithNoPoints
        {
            get
            {
                if (_calibrationinfo == null)
                {
                    return false;
                }
                return (_calibrationinfo.UpdateCalibrationMethod ==  LabScanCalibration.CalibrationMethod.INTEN_CAL_METHOD_CURVE_FIT_DIRECT_WITHOUT_POINTS);
            }
        }
        private readonly TLDict _defs;
        /// <summary>
        /// Appends 0.15 above the last wedge, or 0.05 into an empty list; for example, 1.55 follows
        /// 1.40.
        /// </summary>
        public void AddWedgeValue()
        {
            double nextVal = 0.05;
            if(_wedgeInfo.Count > 0)
                nextVal = _wedgeInfo.Last().Value + 0.15;
            _wedgeInfo.Add( new WedgeValue(nextVal )  );
            RecalcDefaultWedges();
            CalibViewController.WedgeValues = _wedgeInfo;
        }

        /// <summary>
        /// Ignores null and keeps at least two wedges, since it removes only when more than two
        /// remain.
        /// </summary>
        public void DelWedgeValue(WedgeValue value)
        {
            if (value != null && _wedgeInfo.Count > 2)
            {
                _wedgeInfo.Remove(value);
                RecalcDefaultWedges();
                CalibViewController.WedgeValues = _wedgeInfo;
            }
        }
        /// <summary>
        /// Stores each wedge's Data under wedgeValues, which the constructor reads back as doubles
        /// or as parsable strings.
        /// </summary>
        private void RecalcDefaultWedges()
        {
            _defs["wedgeValues"] = _wedgeInfo.Select((wedgeValue) =>
                {
                    return wedgeValue.Data;
                }).ToArray();
        }

        /// <summary>
        /// Resets to an empty curve calibration that keeps the current unit, curve type and origin,
        /// and re-enables wedge drawing.
        /// </summary>
        internal void Clear()
        {
            _calibrationinfo = null;            
            // The host first receives null, so it drops the old calibration.
            apply();
            _calibrationinfo = new LabScanCalibration( image.channelZero.imageMemory.BytesPerPixel * 8);
            _calibrationinfo.UpdateCalibrationMethod = LabScanCalibration.CalibrationMethod.INTEN_CAL_METHOD_CURVE;
            _calibrationinfo.UpdateCalibrationUnits = (LabScanCalibration.CalibrationUnits)_unit;
            _calibrationinfo.UpdateCurveTypeUsed = (LabScanCalibration.CurveTypeUsed)_curvetype;
            _calibrationinfo.UpdateForceThroughOrigin = _origin;
            // Emptied here because UpdateCalibrationData only replaces it when samples exist.
            if (CalibPoints != null)
                CalibPoints.Clear();
            UpdateCalibrationData();
            CalibViewController.CanDrawWedge = true;
            CalibViewController.WedgeValues = _wedgeInfo;
            CalibViewController.ResetRects();
            emit("Empty", "Origin", "Unit", "CurveType", "WedgeValues", "Points", "CalibPoints", "MaxX", "MaxY", "CalibratedWithNoPoints");
        }
    }
}
