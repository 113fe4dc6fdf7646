/*
 * A TIFF page described only by its tags. Width, height, bit depth and sample count are looked up
 * in the tags on every access, the millimetre scales are fixed in the constructor, and metadata
 * flattens the tags into a new dictionary on each call.
 */
using System.Collections.Generic;
namespace CALTADEX.ImageLib.TIFF
{
    public class TiffPage : IPage
    {
        public TiffPage (string name, Tag[] tags) {
            this.tags = tags;
            this.name = name;
            var resunit = Tag.find(tags, TagID.ResolutionUnit);
            // Under the TIFF standard, unit 2 means pixels per inch and unit 3 means pixels per
            // centimetre, so both branches give millimetres per pixel. For example, 300 per inch
            // gives 25.4/300 ≈ 0.0847, and 100 per centimetre gives 0.1. A missing resolution
            // counts as 1.0, and -1 marks an unknown scale.
            if (resunit == null) 
                mmscalex = mmscaley = -1;
            else if (resunit.intValue == 2) {
                mmscalex = 1.0/(Tag.find(tags, TagID.XResolution)?.rationalValue ?? 1.0) * 25.4;
                mmscaley = 1.0/(Tag.find(tags, TagID.YResolution)?.rationalValue ?? 1.0) * 25.4;
            } else if (resunit.intValue == 3) {
                mmscalex = 10.0/(Tag.find(tags, TagID.XResolution)?.rationalValue ?? 1.0);
                mmscaley = 10.0/(Tag.find(tags, TagID.YResolution)?.rationalValue ?? 1.0);
            } else mmscalex = mmscaley = -1;
        }
        public string name { get; set; }
        public Tag[] tags { get; }
        /// <summary>
        /// Returns 0 when the tag is absent.
        /// </summary>
        public uint width { get { return Tag.find(tags, TagID.ImageWidth)?.intValue ?? 0; } }
        public uint height { get { return Tag.find(tags, TagID.ImageLength)?.intValue ?? 0; } }
        public uint bitsPerSample {
            get {
                var bps = Tag.find(tags, TagID.BitsPerSample);
                // A missing BitsPerSample tag means the format's default depth of 1. Only the first
                // sample's depth is reported.
                if (bps == null)
                    return 1;
                if (bps.wordArrayValue != null)
                    return bps.wordArrayValue[0];
                else
                    return bps.intValue;
                }
        }
        public uint samplesPerPixel { get { return Tag.find(tags, TagID.SamplesPerPixel)?.intValue ?? 1; } }
        public ICalibration calibration { get; set; }
        public double maxValue { get; set; }
        public double mmscalex { get; }
        public double mmscaley { get; }
        public IDictionary<string, object> metadata {
            get {
                var result = new Dictionary<string, object>();
                foreach (var tag in tags) {
                    // Tags whose value is a dictionary are merged key by key. Dictionary.Add
                    // throws ArgumentException if any key repeats.
                    if (tag.value is IDictionary<string, object> iddata)
                        foreach (var kv in iddata)
                            result.Add (kv.Key, kv.Value);
                    else
                        result.Add(tag.id.ToString(), tag.value);
                }
                return result;
            }
        }
    }
}
