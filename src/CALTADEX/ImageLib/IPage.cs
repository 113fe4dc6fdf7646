using System.Collections.Generic;

namespace CALTADEX.ImageLib
{
    /// <summary>
    /// One channel or page of an image; mmscalex/mmscaley are -1 when no scale is known.
    /// </summary>
    public interface IPage
    {
        string name { get; set; }
        uint width { get; }
        uint height { get; }
        uint bitsPerSample { get; }
        uint samplesPerPixel { get; }
        IDictionary<string, object> metadata { get; }
        ICalibration calibration { get; }
        double maxValue { get; }
        double mmscalex { get; }
        double mmscaley { get; }
    }
}
