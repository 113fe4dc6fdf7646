using System.Collections.Generic;

namespace CALTADEX.ImageKit
{
    /// <summary>
    /// The TIFF tags of an ImageMemory by tag number (the numbers of Internal.CustomTags among them),
    /// other than those that describe the pixel layout, which the writer makes itself. Values are as
    /// the image library reads them (byte[], ushort[], uint[], double[], string), except tag 50500,
    /// held as the CalibrationKit.CalibrationInfo it carries, and the LabScan tag, held as its
    /// Internal.ICalibrateLikeLabScan.
    /// </summary>
    public class ImageTags
    {
        readonly Dictionary<int, object> _tags = new Dictionary<int, object>();

        /// <summary>
        /// The tag's value, or default(T) when the image has no such tag.
        /// </summary>
        public T Get<T>(int id)
        {
            return _tags.TryGetValue(id, out var v) && v is T t ? t : default(T);
        }

        public void AddOrReplace<T>(int id, T value)
        {
            _tags[id] = value;
        }

        public bool Contains(int id)
        {
            return _tags.ContainsKey(id);
        }

        public void Remove(int id)
        {
            _tags.Remove(id);
        }

        internal IEnumerable<KeyValuePair<int, object>> all => _tags;

        internal ImageTags copy()
        {
            var c = new ImageTags();
            foreach (var kv in _tags)
                c._tags[kv.Key] = kv.Value;
            return c;
        }
    }
}
