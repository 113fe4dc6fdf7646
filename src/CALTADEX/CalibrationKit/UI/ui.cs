/*
 * Plain UI state: a file entry with status and index, and a state bundling calibration info with
 * files; calibrating needs both present.
 */
using System.IO;

namespace CALTADEX.CalibrationKit.UI {
struct FILE {
	public string filename { get; set; }
	public string status { get; set; }
	public int index { get; set; }

	public string nameOnly => Path.GetFileName(filename);
	}


struct STATE {
	public string calibrationFilename { get; set; }
	public CalibrationInfo calibrationInfo { get; set; }
	public FILE[] files { get; set; }

	public bool canCalibrate => files?.Length > 0 && calibrationInfo != null;
	}

}
