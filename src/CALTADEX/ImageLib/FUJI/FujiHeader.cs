/*
 * Holds the fields read from a FUJI .inf header together with the derived scale and metadata. It
 * also defines two calibrations that turn raw grey levels into LAU or PSL values with one shared
 * logarithmic formula. The two differ only in the constant divided by sensitivity. Each
 * calibration's min and max are fixed in its constructor from the grey range passed in.
 */
using System;
using System.Collections.Generic;
using CALTADEX.ImageLib.TIFF;
using CALTADEX.ImageLib.TIFF.Internal;

namespace CALTADEX.ImageLib.FUJI
{
    public class FujiHeader : IPage
    {
        public string header { get; set; }
        public string trailingLines { get; set; }
        public string software { get; set; }
        public string originalImageHash { get; set; }
        public string originalImageKey { get; set; }
        public uint resolutionX { get; set; }
        public uint resolutionY { get; set; }
        public uint sensitivity { get; set; }
        public uint latitude { get; set; }
        public uint dateTime2 { get; set; }
        public string dateTime1 { get; set; }
        public string readerType { get; set; }
        public string comment { get; set; }
        public string filter { get; set; }
        public string wavelength { get; set; }
        public string name { get; set; }

        public uint bitsPerSample { get; set; }
        /// <summary>
        /// Always one sample per pixel, matching the single-channel arrays the reader builds.
        /// </summary>
        public uint samplesPerPixel => 1;
        public uint width { get; set; }
        public uint height { get; set; }
        public ICalibration calibration { get; set; }

        /// <summary>
        /// Scale is resolution divided by 1000, so a resolutionX of 100 gives 0.1.
        /// </summary>
        public double mmscalex => resolutionX / 1000.0;
        public double mmscaley => resolutionY / 1000.0;

        public double maxValue { get; set; }

        public IDictionary<string, object> metadata
        {
            get
            {
                // Starts from a fixed set of header fields; width, height, bitsPerSample and
                // latitude are not among them.
                var result = new Dictionary<string, object>(){
                    {"software",software},
                    {"originalImageHash",originalImageHash},
                    {"originalImageKey",originalImageKey},
                    {"resolutionX",resolutionX},
                    {"resolutionY",resolutionY},
                    {"sensitivity",sensitivity},
                    {"dateTime2",dateTime2},
                    {"dateTime1",dateTime1},
                    {"readerType",readerType},
                    {"comment", comment},
                    {"filter",filter},
                    {"wavelength", wavelength},
                    {"name",name},
                    };
                // Each trailing line of the form key=value is added with carriage returns removed.
                // Lines with no '=' or with more than one are skipped. A key already in the
                // dictionary makes Add throw.
                foreach (var line in trailingLines.Split('\n'))
                {
                    var x = line.Split('=');
                    if (x.Length == 2)
                        result.Add(x[0].Replace("\r", ""), x[1].Replace("\r", ""));
                }
                return result;
            }
        }
    }


    /// <summary>
    /// Maps grey level i to constScale * 10^(latitude * (i / 2^bitsPerSample - 0.5)), with
    /// constScale = (resolutionX/100) * (resolutionY/100) * (100/sensitivity).
    /// </summary>
    public class FujiLAUCalibration : ICalibration
    {
        readonly FujiHeader hdr;
        double constScale;
        double pd;

        public FujiLAUCalibration(FujiHeader page, int mingrey, int maxgrey)
        {
            hdr = page;
            double px = hdr.resolutionX / 100.0; //Pixel size
            double py = hdr.resolutionY / 100.0;
            double sr = 100.0 / hdr.sensitivity; //Laser power setting

            // Example: resolution 100 by 100 and sensitivity 1000 give 1 * 1 * 0.1 = 0.1. A
            // sensitivity of zero gives an infinite double, not an exception.
            constScale = px * py * sr;
            // Reads the header's bitsPerSample, so it must be set before construction.
            pd = Math.Pow(2, hdr.bitsPerSample);
            min = this.lookup(mingrey);
            max = this.lookup(maxgrey);

        }

        public double min { get; private set; }
        public double max { get; private set; }

        public string unit => "LAU";

        public IDictionary<string, string> metadata => new Dictionary<string, string>();

        /// <summary>
        /// For 16 bits and latitude 5, i = 32768 makes the exponent 0, so the result equals
        /// constScale. i = 0 gives constScale / 10^2.5.
        /// </summary>
        public double lookup(int i)
            => constScale * Math.Pow(10, hdr.latitude * ((i / pd) - 0.5));
    }

    /// <summary>
    /// Same formula as the LAU calibration, but with 4000 instead of 100 over sensitivity.
    /// Sensitivity 1000 therefore scales by 4, not 0.1.
    /// </summary>
    public class FujiPSLCalibration : ICalibration
    {
        readonly FujiHeader hdr;
        double constScale;
        double pd;

        public FujiPSLCalibration(FujiHeader page, int mingrey, int maxgrey)
        {
            hdr = page;
            double px = hdr.resolutionX / 100.0; //Pixel size
            double py = hdr.resolutionY / 100.0;
            double sr = 4000.0 / hdr.sensitivity; //Laser power setting

            constScale = px * py * sr;
            pd = Math.Pow(2, hdr.bitsPerSample);
            min = this.lookup(mingrey);
            max = this.lookup(maxgrey);

        }

        public double min { get; private set; }
        public double max { get; private set; }

        public string unit => "PSL";

        public IDictionary<string, string> metadata => new Dictionary<string, string>();

        public double lookup(int i)
            => constScale * Math.Pow(10, hdr.latitude * ((i / pd) - 0.5));
    }
}
