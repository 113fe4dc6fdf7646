using System;
using System.Linq;

namespace CALTADEX.ImageLib.TIFF
{
    public class Tag
    {
        public Tag(uint id, object value) { this.id = id; this.value = value; }
        public uint id { get; }
        public object value { get; }
        public override string ToString() { return string.Format("{0} - {1}", id, (TagID) id); }
        public byte[] byteArrayValue { get { return value as byte[]; }}
        public ushort[] wordArrayValue { get { return value as ushort[]; }}
        public uint[] intArrayValue { get { return value as uint[]; }}
        public double[] realArrayValue { get { return value as double[]; }}
        public ValueTuple<Func<int, uint>, int> integerArray() { return Tag.integerArray(value); }
        private static ValueTuple<Func<int, uint>, int> integerArray(object array) {
            if (array is byte[])
                return new ValueTuple<Func<int, uint>, int>(i => ((byte[]) array)[i], ((byte[]) array).Length);
            if (array is ushort[])
                return new ValueTuple<Func<int, uint>, int>(i => ((ushort[]) array)[i], ((ushort[]) array).Length);
            if (array is uint[])
                return new ValueTuple<Func<int, uint>, int>(i => ((uint[]) array)[i], ((uint[]) array).Length);
            throw new NotSupportedException("unsupported array type"); 
        }
        /// <summary>
        /// Only an array of exactly one element is accepted. Longer arrays and other types throw
        /// TiffReadException.
        /// </summary>
        public uint intValue { get {
            var sh = value as ushort[];
            if (sh != null && sh.Length == 1) return sh[0];
            var i = value as uint[];
            if (i != null && i.Length == 1) return i[0];
            var b = value as byte[];
            if (b != null && b.Length == 1) return b[0];
            throw new TiffReadException("Tag value is either not a single integer"); }}
        public string stringValue { get { return value is string s ? s : throw new TiffReadException("Tag value is not a string"); }}
        /// <summary>
        /// Double values are checked first, then integer arrays are widened. An array longer than
        /// one element throws.
        /// </summary>
        public double rationalValue { get {
            if (value is double[] d && d.Length == 1) return d[0];
            var i = value as uint[];
            if (i != null && i.Length == 1) return i[0];
            var s = value as ushort[];
            if (s != null && s.Length == 1) return s[0];
            var b = value as byte[];
            if (b != null && b.Length == 1) return b[0];
            throw new TiffReadException("Tag value is not a single number"); }}
        /// <summary>
        /// Returns null when the tag is absent, and the first match when an id is repeated.
        /// </summary>
        public static Tag find(Tag[] tags, TagID id) { return tags.FirstOrDefault(t => t.id == (int)id); }
    }
}
