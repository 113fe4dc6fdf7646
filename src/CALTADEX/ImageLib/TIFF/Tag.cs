using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace CALTADEX.ImageLib.TIFF {
    /// <summary>
    /// A Tiff Tag structure
    /// </summary>
    public class Tag {
        /// <summary>
        /// Default constructor 
        /// </summary>
        /// <param name="id">the Tiff tag ID</param>
        /// <param name="value">the tags value(s)</param>
        public Tag(uint id, object value) {
            this.id = id;
            this.value = value;
        }

        /// <summary>
        /// Gets this tag as an integer array value, the return type is a tuple of a closure which
        /// accepts that an index value and the length of the underlying data 
        /// </summary>
        /// <returns>a tuple value </returns>
        /// <exception cref="NotSupportedException"></exception>
        public (Func<int, uint>, int) integerArray() {
            // The returned closure widens each element to uint, so callers handle byte, ushort and
            // uint tags the same way.
            return integerArray(value);
        }

        private static (Func<int, uint>, int) integerArray(object array) {
            switch (array) {
                case byte[] b:
                    return (i => b[i], b.Length);
                case ushort[] s:
                    return (i => s[i], s.Length);
                case uint[] u:
                    return (i => u[i], u.Length);
            }
            // Only unsigned integer arrays are accepted; string, double[] and dictionary values
            // are rejected.
            throw new NotSupportedException("unsupported array type");
        }

        /// <summary>
        /// Gets the tag ID.
        /// </summary>
        /// <value>
        /// The Tiff tag ID
        /// </value>
        public uint id { get; }

        /// <summary>
        /// Gets the underlyiing array value.
        /// </summary>
        /// <value>
        /// The object holding the tag value
        /// </value>
        public object value { get; }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString() {
            // Ids with no TagID member print as their bare number after the cast.
            return $"{id} - {(TagID)id}";
        }

        /// <summary>
        /// These typed views give null, not an exception, when the stored value has a different
        /// type.
        /// </summary>
        [JsonIgnore]
        public byte[] byteArrayValue => value as byte[];

        [JsonIgnore]
        public ushort[] wordArrayValue => value as ushort[];

        [JsonIgnore]
        public uint[] intArrayValue => value as uint[];

        [JsonIgnore]
        public double[] realArrayValue => value as double[];

        /// <summary>
        /// returns the underlying value of a tag which is of a single number type no matter the tag data type. 
        /// If the tag is not a single number, and exception is thrown.
        /// </summary>
        /// <value>
        /// The UInt32 interpreted tag value
        /// </value>
        /// <exception cref="TiffReadException">Tag value is either not a single integer</exception>
        [JsonIgnore]
        public uint intValue {
            // Only single-element arrays count as a single value; a multi-valued tag throws even
            // if it is numeric.
            get {
                // has to be a single number stored in array of length 1 and a number of types
                if (value is ushort[] a && a.Length == 1)
                    return a[0];
                if (value is uint[] b && b.Length == 1)
                    return b[0];
                if (value is byte[] c && c.Length == 1)
                    return c[0];
                throw new TiffReadException("Tag value is either not a single integer");
            }
        }

        /// <summary>
        /// Gets the tags value as a string, in which case the tag must be of string type. If
        /// the tag does not hold a string then an exception is thrown.
        /// </summary>
        /// <value>
        /// The string value.
        /// </value>
        /// <exception cref="TiffReadException">Tag value is not a string</exception>
        [JsonIgnore]
        public string stringValue {
            get {
                if (value is string s)
                    return s;
                throw new TiffReadException("Tag value is not a string");
            }
        }

        /// <summary>
        /// Gets the tag value as a single number, 
        /// </summary>
        /// <value>
        /// The rational value.
        /// </value>
        /// <exception cref="TiffReadException">Tag value is not a single number</exception>
        [JsonIgnore]
        public double rationalValue {
            // Unlike intValue, this also accepts double[], so rational tags can be read.
            get {
                // has to be a single number stored in array of length 1 in double, uint32, ushort or byte values
                if (value is double[] a && a.Length == 1)
                    return a[0];
                if (value is uint[] b && b.Length == 1)
                    return b[0];
                if (value is ushort[] c && c.Length == 1)
                    return c[0];
                if (value is byte[] d && d.Length == 1)
                    return d[0];
                throw new TiffReadException("Tag value is not a single number");
            }
        }

        /// <summary>
        /// Returns null when the tag is absent and the first match when there are duplicates.
        /// </summary>
        public static Tag find(Tag[] tags, TagID id) {
            return tags.FirstOrDefault(t => t.id == (uint)id);
        }
    }

    /// <summary>
    /// Exception thrown when a Tiff file cannot be read
    /// </summary>
    public class TiffReadException : Exception {
        
        /// <summary>
        /// Initializes a new instance of the <see cref="TiffReadException"></see> class.
        /// </summary>
        public TiffReadException() : base("Tiff Read Exception") {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TiffReadException"></see> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public TiffReadException(string message) : base(message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TiffReadException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner.</param>
        public TiffReadException(string message, Exception inner) : base(message, inner) {
        }
    }
}
