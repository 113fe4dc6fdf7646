using System.Drawing;

namespace CALTADEX.ImageKit.Internal
{
    /// <summary>
    /// One sample of a calibration: the raw pixel value measured over an area of the image and the
    /// calibrated value it stands for.
    /// </summary>
    public class CIntensityCalibrationSamplePoint
    {
        /// <summary>
        /// Pixel edges of the sampled area (inclusive).
        /// </summary>
        public struct SamplePointRect
        {
            public int Left;
            public int Right;
            public int Top;
            public int Bottom;
        }

        public double m_rawValue;
        public double m_calibValue;
        public SamplePointRect m_tifSampleArea;

        public Point GetCentrePoint()
            => new Point((m_tifSampleArea.Left + m_tifSampleArea.Right) / 2, (m_tifSampleArea.Top + m_tifSampleArea.Bottom) / 2);
    }
}
