namespace CALTADEX.ImageKit.Internal
{
    /// <summary>
    /// A LabScan-style calibration as two arrays (LabScanCalibration's CreateTagCurveParams and
    /// CreateTagCurvePoints say what they hold); LabScanCalibration is rebuilt from them.
    /// </summary>
    public interface ICalibrateLikeLabScan
    {
        double[] IntensityCalParametersArray { get; }
        double[] IntensityCalCurvePointsArray { get; }
    }
}
