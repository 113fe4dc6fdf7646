using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml;
using CALTADEX.ImageLib.TIFF.Internal;
using CALTADEX.CalibrationKit;
namespace CALTADEX.ImageLib.TIFF
{
    public class TLTiffCalibration : ICalibration
    {
        public TLTiffCalibration(CalibrationInfo cal)
        {
            this.cal = cal;
            min = cal.lookupTable.Min();
            max = cal.lookupTable.Max();
        }
        private CalibrationInfo cal { get; set; }
        public double min { get; }
        public double max { get; }
        public string unit { get { return cal.wedge.unitName; } }
        /// <summary>
        /// The index must lie within the lookup table; raw pixel values are used directly as
        /// indexes.
        /// </summary>
        public double lookup(int i) { return cal.lookupTable[i]; }
        public IDictionary<string, string> metadata {
            get {
                return 
                    new Dictionary<string, string>
                        {
                          {"curve type", cal.curveType.ToString() }
                        , {"image file", cal.imageFile }
                        , {"image hash", cal.imageHash }
                        , {"inverted", cal.manuallyInverted.ToString() }
                        , {"pc", cal.pc }
                        , {"timestamp", cal.timestamp }
                        , {"step wedge", cal.wedge.name }
                        , {"unit", cal.wedge.unitName }
                        , {"unit symbol", cal.wedge.unitSymbol }
                    };
            }
        }
        internal static TLTiffCalibration fromBytes(byte[] bytes)
        {
            return new TLTiffCalibration(CALTADEX.CalibrationKit.IO.calibrationInfo(XElement.Parse(System.Text.Encoding.UTF8.GetString(bytes))));
        }
    }
    public class GECountsCalibration : ICalibration
    {
        public GECountsCalibration(int maxgrey)
        {
            min = 0;
            max = lookup(maxgrey);
        }
        public string unit { get { return "COUNTS"; } }
        public double min { get; private set; }
        public double max { get; private set; }
        public IDictionary<string, string> metadata { get { return new Dictionary<string, string>(); } }
        /// <summary>
        /// The value grows with the square of the grey level: 42948 gives about 42948, and 1000
        /// gives about 23.3.
        /// </summary>
        public double lookup(int i) { return (((double)i*i)/42948.0); }
    }

    public class MelanieCalibration : ICalibration
    {
        internal static ICalibration fromBytes(byte[] tagbytes, IByteConversion byteOrder)
        {
            // The length field is read as 16-bit when the type word at offset 4 equals 7, and as
            // 32-bit otherwise, always from offset 6.
            uint xmllength = byteOrder.ToUInt16(tagbytes, 4) == 7
                ? byteOrder.ToUInt16(tagbytes, 6)
                : byteOrder.ToUInt32(tagbytes, 6);
            var s = System.Text.Encoding.UTF8.GetString(tagbytes);
            // The XML starts at the first "<?" in the decoded bytes. If none is found, sp is -1
            // and Substring throws.
            int sp = s.IndexOf ("<?");
            return new MelanieCalibration(XElement.Parse(s.Substring(sp, (int)xmllength)));
        }
        private MelanieCalibration(XElement xml)
        {
            maxGrayLevel = XmlConvert.ToInt32(xml.Element("Curve").Element("MaxGreyLevel").Value);
            ca = XmlConvert.ToDouble(xml.Element("Curve").Element("Parameters").Element("Coef1").Value);
            cb = XmlConvert.ToDouble(xml.Element("Curve").Element("Parameters").Element("Coef2").Value);
            cc = XmlConvert.ToDouble(xml.Element("Curve").Element("Parameters").Element("Coef3").Value);
            var md = new Dictionary<string, string>();
            traverse(xml, md, "");
            metadata = md;
        }
        private void traverse(XElement xml, Dictionary<string, string> md, string path)
        {
            if (xml.HasElements)
                foreach (var child in xml.Elements())
                    traverse(child, md, path + (path.Length<1 ? "" : ".") + child.Name?.ToString());
            // An element's Value includes the text of all its descendants, so a parent is stored
            // with its children's text concatenated.
            if (xml.Value?.Length > 0) {
                string p = path;
                // Repeated paths get a numeric suffix starting at 1, for example "Curve.X", then
                // "Curve.X1", "Curve.X2".
                for (int dup = 1; md.ContainsKey(p);)
                    p = path + (dup++).ToString();
                md.Add(p, xml.Value);
            }
        }
        public string unit { get { return "OD"; } }
        public double min { get { return lookup(0); } }
        public double max { get { return lookup((int)maxGrayLevel); } }
        public IDictionary<string, string> metadata { get; private set; }
        public double lookup(int i)
        {
            // k is the log of the transmitted fraction. With maxGrayLevel 255 and i 51, k =
            // log10(0.8), about -0.097. At or above the maximum, 1 / maxGrayLevel is used. When
            // maxGrayLevel is 1 or less, a 65535 scale is used and an out-of-range i gives
            // negative infinity.
            var k = maxGrayLevel > 1 ? i >= maxGrayLevel ? Math.Log10(1 / maxGrayLevel) : Math.Log10(1 - ((double)i / maxGrayLevel))
                                     : i >= maxGrayLevel ? Math.Log10(0) : Math.Log10((65535 - i) / 65535.0);
            // The optical density is a quadratic in k: ca*k^2 + cb*k + cc.
            return ca * Math.Pow(k, 2.0D) + cb * k + cc;
        }
        private readonly double maxGrayLevel;
        private readonly double ca;
        private readonly double cb;
        private readonly double cc;
    }
}
