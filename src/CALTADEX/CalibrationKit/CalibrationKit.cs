/*
 * Holds the data for one calibration: a step wedge, a fitted lookup table and some metadata. It
 * converts that data to and from a CAL XML element, and it builds the lookup table from measured
 * intensities. GEN.lookupTable fits the wedge's step values against the intensities and samples
 * the fit at each integer intensity. The resulting array is stored in CalibrationInfo.lookupTable,
 * and IO writes it as child elements alongside the wedge. Reading uses the same attribute and
 * element names and fills in a default for each missing attribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CALTADEX.CalibrationKit
{
    public class StepWedge
    {
        public string name { get; set; }
        public double[] steps { get; set; } // as of now only relevant for LUT
        public string unitName { get; set; } // human readaboe label for data unit
        public string unitSymbol { get; set; } // symbol for data unit
    }
    /// <summary>
    /// The XML attribute names written by IO differ from these property names: imageFile is stored
    /// as image, timestamp as date and curveType as curve.
    /// </summary>
    public class CalibrationInfo
    {
        public StepWedge wedge { get; set; }
        public CurveType curveType { get; set; }
        public string imageHash { get; set; }
        public string imageFile { get; set; }
        public string pc { get; set; }
        public string timestamp { get; set; }
        /// <summary>
        /// Holds one value per integer intensity, starting at index 0, as produced by
        /// GEN.lookupTable.
        /// </summary>
        public double[] lookupTable { get; set; }
        public bool manuallyInverted { get; set; }
    }

    public static class IO
    {
        /// <summary>
        /// Goes through XElement.Save, which writes an XML declaration. serializeCalibrationInfo
        /// uses ToString, which omits it, so the two byte forms differ.
        /// </summary>
        public static byte[] calibrationInfoAsBuffer(CalibrationInfo info)
        {
            using (var s = new MemoryStream())
            {
                calibrationInfo(info).Save(s);
                return s.ToArray();
            }
        }

        /// <summary>
        /// Numbers and the bool become text through LINQ to XML's invariant conversion, which is
        /// why the reader parses them back with XmlConvert. The enum is written by its name. The n
        /// attribute records the table length, but the reader never uses it.
        /// </summary>
        public static XElement calibrationInfo(CalibrationInfo info)
            => new XElement("CAL",
                    new XAttribute("imageHash", info.imageHash),
                    new XAttribute("image", info.imageFile),
                    new XAttribute("pc", info.pc),
                    new XAttribute("date", info.timestamp),
                    new XAttribute("manuallyInverted", info.manuallyInverted),
                    new XAttribute("curve", info.curveType),
                    new XElement("wedge",
                        new XAttribute("name", info.wedge.name),
                        new XAttribute("unit", info.wedge.unitName),
                        new XAttribute("symbol", info.wedge.unitSymbol),
                        info.wedge.steps.Select(step => new XElement("step", step))
                    ),
                    new XElement("table" ,
                        new XAttribute("n", info.lookupTable.Length),
                        info.lookupTable.Select(v => new XElement("v", v))
                    )
               );


        public static byte[] serializeCalibrationInfo(CalibrationInfo info)
        {
            var c = calibrationInfo(info).ToString();
            return System.Text.Encoding.UTF8.GetBytes(c);
        }

        /// <summary>
        /// Each missing attribute gets a default: no curve attribute gives RODBARD, and no image
        /// attribute gives N/A. The lookup table takes every child of table whatever its name, and
        /// a missing table gives an empty array.
        /// </summary>
        public static CalibrationInfo calibrationInfo(XElement xml) => new CalibrationInfo()
        {
            curveType = Helpers.parse.enumeration<CurveType>(xml.Attribute("curve")?.Value, CurveType.RODBARD),
            imageHash = xml.Attribute("imageHash")?.Value ?? "",
            imageFile = xml.Attribute("image")?.Value ?? "N/A",
            pc = xml.Attribute("pc")?.Value ?? "N/A",
            timestamp = xml.Attribute("date")?.Value ?? "N/A",
            manuallyInverted = Helpers.parse.boolean(xml.Attribute("manuallyInverted")?.Value, false),
            wedge = new StepWedge
            {
                name = xml.Element("wedge").Attribute("name")?.Value ?? "UNNAMED",
                unitName = xml.Element("wedge").Attribute("unit")?.Value ?? "Diffuse Density",
                unitSymbol = xml.Element("wedge").Attribute("symbol")?.Value ?? "",
                steps = xml.Element("wedge")?.
                            Elements("step")?.
                            Select(v => XmlConvert.ToDouble(v.Value))?.
                            ToArray() ?? new double[0],
            },
            lookupTable = xml.Element("table")?.
                            Elements()?.
                            Select(v => XmlConvert.ToDouble(v.Value))?.
                            ToArray() ?? new double[0],
        };
    }

    public static class GEN // lookup table generation
    {
        public static double[] lookupTable(StepWedge wedge, double[] intensities, CurveType curveType, int range)
        {
            // The intensities are the x values and the wedge's step values are the y values, so
            // the two arrays pair up index by index.
            var fitter = new ImageJ.CurveFitter(intensities, wedge.steps);
            fitter.doFit( (int)curveType );
            // Samples the fit at 0..range-1, so range 256 gives 256 entries; range must be at
            // least 2 because the check below reads lut[1]. Example: with lut[0]=12 and lut[1]=2,
            // 12 exceeds 2*5=10, so lut[0] becomes 2.
            var lut = Enumerable.Range(0, range).Select(v => nanToZero(fitter.f(v))).ToArray();
            // if the top values are spiking, flatten them
            if (lut[0] > lut[1] * 5.0) lut[0] = lut[1];
            return lut;
        }
        /// <summary>
        /// NaN and negative fit values both become 0 (for example, -0.3 maps to 0.0), so the table
        /// never holds a negative value.
        /// </summary>
        static double nanToZero(double v) => double.IsNaN(v) ? 0.0 : Math.Max(v, 0.0);
    }
}
