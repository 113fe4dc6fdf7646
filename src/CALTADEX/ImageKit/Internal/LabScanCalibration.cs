using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using MathNet.Numerics;

namespace CALTADEX.ImageKit.Internal
{
    /// <summary>
    /// A LabScan-style intensity calibration: a polynomial in the raw pixel value,
    /// calibrated = c0 + c1*raw (+ c2*raw^2 (+ c3*raw^3)), fitted by least squares to sample points
    /// (raw value measured on a step wedge, the step's calibrated value). Forced through the origin,
    /// c0 is 0. With the direct method the coefficients are given and there are no points.
    /// </summary>
    public class LabScanCalibration : ICalibrateLikeLabScan
    {
        /// <summary>
        /// In rising degree: linear 1, quadratic 2, cubic 3.
        /// </summary>
        public enum CurveTypeUsed
        {
            INTEN_CAL_CURVE_LINEAR,
            INTEN_CAL_CURVE_QUADRATIC,
            INTEN_CAL_CURVE_CUBIC,
        }

        public enum CalibrationUnits
        {
            INTEN_CAL_UNITS_DIFFUSE_DENSITY,
            INTEN_CAL_UNITS_TRANSMISSION_DENSITY,
            INTEN_CAL_UNITS_OTHER,
        }

        public enum CalibrationMethod
        {
            INTEN_CAL_METHOD_CURVE,
            INTEN_CAL_METHOD_CURVE_FIT_DIRECT_WITHOUT_POINTS,
        }

        readonly int _bitsPerPixel;
        List<CIntensityCalibrationSamplePoint> _points;
        double[] _givenCoefficients;
        double[] _coefficients;
        double[] _table;

        public LabScanCalibration(int bitsPerPixel)
        {
            _bitsPerPixel = bitsPerPixel;
        }

        /// <summary>
        /// Rebuilds a calibration from the arrays of CreateTagCurveParams and CreateTagCurvePoints.
        /// </summary>
        public LabScanCalibration(double[] parameters, double[] curvePoints, int bitsPerPixel) : this(bitsPerPixel)
        {
            load(parameters, curvePoints);
        }

        public CurveTypeUsed UpdateCurveTypeUsed { get; set; }
        public CalibrationUnits UpdateCalibrationUnits { get; set; }
        public CalibrationMethod UpdateCalibrationMethod { get; set; }
        public bool UpdateForceThroughOrigin { get; set; }

        /// <summary>
        /// curve type, units, method, force through origin (1 or 0), then the coefficients c0, c1, ...
        /// </summary>
        public double[] IntensityCalParametersArray { get; private set; }

        /// <summary>
        /// Six numbers a sample point: raw value, calibrated value, left, top, right, bottom.
        /// </summary>
        public double[] IntensityCalCurvePointsArray { get; private set; }

        /// <summary>
        /// Replaces the sample points.
        /// </summary>
        public void AddSamplePoints(List<CIntensityCalibrationSamplePoint> points)
        {
            _points = points;
        }

        /// <summary>
        /// The sample points; null until some are added.
        /// </summary>
        public List<CIntensityCalibrationSamplePoint> GetSamplePoints() => _points;

        /// <summary>
        /// Fits the curve to the present settings and points and tabulates it for the raw values
        /// 0..entries-1. When the fit fails it throws and the last table is kept.
        /// </summary>
        /// <exception cref="InvalidOperationException">too few points, or points that don't fix the curve</exception>
        public double[] CreateCalibrationTable(int entries)
        {
            _coefficients = null;
            var c = curve();
            _table = Enumerable.Range(0, entries).Select(i => c.Select((ck, k) => ck * Math.Pow(i, k)).Sum()).ToArray();
            _coefficients = c;
            return _table;
        }

        /// <summary>
        /// Whether the last CreateCalibrationTable fitted a curve and tabulated it, finite, for every
        /// value of the image's depth.
        /// </summary>
        public bool IsValid()
            => _coefficients != null && _table.Length == 1 << _bitsPerPixel && _table.All(double.IsFinite);

        /// <summary>
        /// The tabulated value of raw; 0 before any table is made.
        /// </summary>
        public double GetCalibrated(int raw) => _table == null ? 0 : _table[raw];

        public void CreateTagCurveParams()
        {
            IntensityCalParametersArray = new double[] { (int)UpdateCurveTypeUsed, (int)UpdateCalibrationUnits, (int)UpdateCalibrationMethod, UpdateForceThroughOrigin ? 1 : 0 }
                .Concat(_coefficients ?? _givenCoefficients ?? new double[0]).ToArray();
        }

        public void CreateTagCurvePoints()
        {
            IntensityCalCurvePointsArray = (_points ?? new List<CIntensityCalibrationSamplePoint>()).SelectMany(p => new double[] {
                p.m_rawValue, p.m_calibValue, p.m_tifSampleArea.Left, p.m_tifSampleArea.Top, p.m_tifSampleArea.Right, p.m_tifSampleArea.Bottom }).ToArray();
        }

        /// <summary>
        /// Writes the settings, coefficients and sample points as XML (the format of xml below).
        /// </summary>
        public void SaveXmlFile(string path)
        {
            CreateTagCurveParams();
            CreateTagCurvePoints();
            xml(IntensityCalParametersArray, IntensityCalCurvePointsArray).Save(path);
        }

        /// <summary>
        /// Replaces settings, coefficients and sample points with those of a file SaveXmlFile wrote.
        /// </summary>
        public void LoadXmlFile(string path)
        {
            var a = arrays(XElement.Load(path));
            load(a.parameters, a.points);
        }

        /// <summary>
        /// The calibration's XML, as in its files and its TIFF tag:
        /// &lt;LabScanCalibration curveType=".." units=".." method=".." forceThroughOrigin="false"&gt;
        /// &lt;c&gt;c0&lt;/c&gt;... &lt;point raw="" calib="" left="" top="" right="" bottom=""/&gt;...
        /// </summary>
        internal static XElement xml(double[] parameters, double[] points)
        {
            string n(double v) => XmlConvert.ToString(v);
            points = points ?? new double[0];
            return new XElement("LabScanCalibration",
                new XAttribute("curveType", (CurveTypeUsed)(int)parameters[0]),
                new XAttribute("units", (CalibrationUnits)(int)parameters[1]),
                new XAttribute("method", (CalibrationMethod)(int)parameters[2]),
                new XAttribute("forceThroughOrigin", parameters[3] != 0),
                parameters.Skip(4).Select(c => new XElement("c", n(c))),
                Enumerable.Range(0, points.Length / 6).Select(i => new XElement("point",
                    new XAttribute("raw", n(points[6 * i])), new XAttribute("calib", n(points[6 * i + 1])),
                    new XAttribute("left", n(points[6 * i + 2])), new XAttribute("top", n(points[6 * i + 3])),
                    new XAttribute("right", n(points[6 * i + 4])), new XAttribute("bottom", n(points[6 * i + 5])))));
        }

        internal static LabScanCalibration fromXml(XElement x, int bitsPerPixel)
        {
            var a = arrays(x);
            return new LabScanCalibration(a.parameters, a.points, bitsPerPixel);
        }

        static (double[] parameters, double[] points) arrays(XElement x)
        {
            double d(XElement e, string a) => XmlConvert.ToDouble(e.Attribute(a).Value);
            var parameters = new double[] {
                (int)Enum.Parse<CurveTypeUsed>(x.Attribute("curveType").Value),
                (int)Enum.Parse<CalibrationUnits>(x.Attribute("units").Value),
                (int)Enum.Parse<CalibrationMethod>(x.Attribute("method").Value),
                XmlConvert.ToBoolean(x.Attribute("forceThroughOrigin").Value) ? 1 : 0 }
                .Concat(x.Elements("c").Select(c => XmlConvert.ToDouble(c.Value))).ToArray();
            var points = x.Elements("point").SelectMany(p => new[] { d(p, "raw"), d(p, "calib"), d(p, "left"), d(p, "top"), d(p, "right"), d(p, "bottom") }).ToArray();
            return (parameters, points);
        }

        void load(double[] parameters, double[] points)
        {
            UpdateCurveTypeUsed = (CurveTypeUsed)(int)parameters[0];
            UpdateCalibrationUnits = (CalibrationUnits)(int)parameters[1];
            UpdateCalibrationMethod = (CalibrationMethod)(int)parameters[2];
            UpdateForceThroughOrigin = parameters[3] != 0;
            _givenCoefficients = parameters.Skip(4).ToArray();
            _points = Enumerable.Range(0, points.Length / 6).Select(i => new CIntensityCalibrationSamplePoint
            {
                m_rawValue = points[6 * i],
                m_calibValue = points[6 * i + 1],
                m_tifSampleArea = new CIntensityCalibrationSamplePoint.SamplePointRect {
                    Left = (int)points[6 * i + 2], Top = (int)points[6 * i + 3], Right = (int)points[6 * i + 4], Bottom = (int)points[6 * i + 5] }
            }).ToList();
            IntensityCalParametersArray = parameters;
            IntensityCalCurvePointsArray = points;
            _coefficients = null;
            _table = null;
        }

        /// <summary>
        /// The coefficients c0..cn: given ones for the direct method, else the least-squares fit to the
        /// points (in raw/scale, so high powers of 16-bit values stay well conditioned).
        /// </summary>
        double[] curve()
        {
            if (UpdateCalibrationMethod == CalibrationMethod.INTEN_CAL_METHOD_CURVE_FIT_DIRECT_WITHOUT_POINTS)
            {
                if (_givenCoefficients == null || _givenCoefficients.Length == 0)
                    throw new InvalidOperationException("The calibration holds no curve");
                return _givenCoefficients;
            }
            var degree = (int)UpdateCurveTypeUsed + 1;
            var powers = Enumerable.Range(UpdateForceThroughOrigin ? 1 : 0, UpdateForceThroughOrigin ? degree : degree + 1).ToArray();
            var pts = _points ?? new List<CIntensityCalibrationSamplePoint>();
            if (pts.Count < powers.Length)
                throw new InvalidOperationException($"At least {powers.Length} sample points are needed for this curve");
            var scale = Math.Max(1, pts.Max(p => Math.Abs(p.m_rawValue)));
            var d = Fit.LinearCombination(pts.Select(p => p.m_rawValue / scale).ToArray(), pts.Select(p => p.m_calibValue).ToArray(),
                powers.Select(k => (Func<double, double>)(u => Math.Pow(u, k))).ToArray());
            var c = new double[degree + 1];
            for (int i = 0; i < powers.Length; i++)
                c[powers[i]] = d[i] / Math.Pow(scale, powers[i]);
            if (!c.All(double.IsFinite))
                throw new InvalidOperationException("The sample points don't determine the curve");
            return c;
        }
    }
}
