using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using CALTADEX.f;

namespace CALTADEX.CalibrationKit {
public class StepWedge {
	public string name { get; set; }
	public double[] steps { get; set; }
	public string unitName { get; set; }
	public string unitSymbol { get; set; }
	}


public class CalibrationInfo {
	public StepWedge wedge { get; set; }
	public CurveType curveType { get; set; }
	public string imageHash { get; set; }
	public string imageFile { get; set; }
	public string pc { get; set; }
	public string timestamp { get; set; }

	/// <summary>This is the normalized 1D look-up table that uses interpolation.</summary>
	public double[] lookupTable { get; set; }
	public bool manuallyInverted { get; set; }
	}


public static class IO {
	public static byte[] calibrationInfoAsBuffer(CalibrationInfo info) {
		using (var ms = new MemoryStream()) {
			calibrationInfo(info).Save(ms);
			return ms.ToArray();
			}
		}
	

	/// <summary>
	/// Attributes with null values are left out by XAttribute, so the matching reads fall back to
	/// their defaults.
	/// </summary>
	public static XElement calibrationInfo(CalibrationInfo info) => new XElement("CAL",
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
			from step in info.wedge.steps select new XElement("step", step)
			),

		new XElement("table",
			new XAttribute("n", info.lookupTable.Length),
			from v in info.lookupTable select new XElement("v", v)
			)
		);



	/// <summary>
	/// Unlike calibrationInfoAsBuffer, this writes no XML declaration and keeps the indented text
	/// from ToString.
	/// </summary>
	public static byte[] serializeCalibrationInfo(CalibrationInfo info) {
		var s = calibrationInfo(info).ToString();
		return System.Text.Encoding.UTF8.GetBytes(s);
		}



	/// <summary>
	/// Missing attributes fall back to defaults, but a missing wedge element throws, since
	/// Attribute is called on it without a null check.
	/// </summary>
	public static CalibrationInfo calibrationInfo(XElement xml) {
		var info = new CalibrationInfo {
			curveType        = parse.enumeration(xml.Attribute("curve")?.Value, def: CurveType.RODBARD),
			imageHash        = xml.Attribute("imageHash")?.Value ?? "",
			imageFile        = xml.Attribute("image")?.Value ?? "N/A",
			pc               = xml.Attribute("pc")?.Value ?? "N/A",
			timestamp        = xml.Attribute("date")?.Value ?? "N/A",
			manuallyInverted = parse.boolean(xml.Attribute("manuallyInverted")?.Value, def: false),
			};

		info.wedge = new StepWedge {
			name       = xml.Element("wedge").Attribute("name")?.Value ?? "UNNAMED",
			unitName   = xml.Element("wedge").Attribute("unit")?.Value ?? "Diffuse Density",
			unitSymbol = xml.Element("wedge").Attribute("symbol")?.Value ?? "",
			steps      = xml.Element("wedge")?.Elements("step").Select((v) => XmlConvert.ToDouble(v.Value)).ToArray() ?? new double[] { },
			};

		// Reads every child of table, not only v elements; the n attribute is ignored.
		info.lookupTable = xml.Element("table")?.Elements().Select((v) => XmlConvert.ToDouble(v.Value)).ToArray() ?? new double[] { };

		return info;
		}
	}
}
