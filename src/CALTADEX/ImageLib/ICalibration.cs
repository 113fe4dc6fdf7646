using System.Collections.Generic;

namespace CALTADEX.ImageLib
{
    /// <summary>
    /// Maps a raw pixel value to a calibrated one; min and max are the calibrated range.
    /// </summary>
    public interface ICalibration
    {
        double min { get; }
        double max { get; }
        string unit { get; }
        IDictionary<string, string> metadata { get; }
        double lookup(int i);
    }
}
