/*
 * Calibration that reports grey level i as i squared divided by 42948 COUNTS, ranging from 0 up to
 * the lookup of the given grey level.
 */
using System.Collections.Generic;

namespace CALTADEX.ImageLib.TIFF {
    public class GECountsCalibration : ICalibration {
        public GECountsCalibration(int maxgrey) {
            min = 0;
            max = lookup(maxgrey);
        }

        public string unit => "COUNTS";

        public double min { get; private set; }
        public double max { get; private set; }
        public IDictionary<string, string> metadata => new Dictionary<string,string>();

        public double lookup(int i) {
            // The cast to double applies to the first i before the multiply, so i*i is computed in
            // double and cannot overflow int.
            return (double)i*i/42948.0;
        }
    }
}
