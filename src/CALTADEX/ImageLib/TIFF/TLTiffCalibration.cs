/*
 * Calibration backed by a CalibrationInfo that CalibrationKit parses from XML held in a TIFF tag;
 * lookup indexes its lookup table by grey level, while unit and metadata come from the wedge and
 * the other info fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CALTADEX.CalibrationKit;
using static CALTADEX.CalibrationKit.IO;

namespace CALTADEX.ImageLib.TIFF {
    public class TLTiffCalibration : ICalibration {

        public TLTiffCalibration(CalibrationInfo cal) {
            this.cal = cal;
            // Min and max are found once by scanning the whole table; an empty table makes the
            // constructor throw.
            min = cal.lookupTable.Min();
            max = cal.lookupTable.Max();
        }

        CalibrationInfo cal { get; set; }

        public double min { get; }
        public double max { get; }
        public string unit { get => cal.wedge.unitName; }

        public double lookup(int i) {
            return cal.lookupTable[i];
        }

        /// <summary>
        /// A new dictionary is built on each read, so changes a caller makes to it are not kept.
        /// </summary>
        public IDictionary<string,string> metadata {
            get => new Dictionary<string, string>() {
                { "curve type", cal.curveType.ToString() },
                { "image file", cal.imageFile },
                { "image hash", cal.imageHash },
                { "inverted", cal.manuallyInverted.ToString() },
                { "pc", cal.pc },
                { "timestamp", cal.timestamp },
                { "step wedge", cal.wedge.name },
                { "unit", cal.wedge.unitName },
                { "unit symbol", cal.wedge.unitSymbol }
            };
        }

        internal static TLTiffCalibration fromBytes(byte[] bytes) {
            // The tag bytes are decoded as UTF-8 before the XML is parsed.
            return new TLTiffCalibration(calibrationInfo(XElement.Parse(System.Text.Encoding.UTF8.GetString(bytes))));
        }
    }
}
