/*
 * Reads a classic TIFF file into pages of tags, attaching a calibration to each page when one can
 * be found. read checks the 8-byte header, picks the byte order, then follows the chain of image
 * file directories. readIFD collects the raw 12-byte entries, readPendingTagValues turns them into
 * typed Tag values through tagValueFromBytes, and each directory becomes a TiffPage. The result is
 * a StreamingTiff holding the path, byte order and pages; visit later passes each page to
 * readImageData. Every helper moves the shared stream position, so calls on one stream must run
 * one at a time.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using CALTADEX.ImageLib.TIFF.Internal;
using System.Xml.Linq;
using System.Linq;
using CALTADEX.f;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using static CALTADEX.ImageLib.TIFF.TagID;

namespace CALTADEX.ImageLib.TIFF {
    public static partial class IO {
        /// <summary>
        /// Decoding paths derived from the Compression and Predictor tags; Unknown covers every
        /// combination establishCompressionTechnique does not map.
        /// </summary>
        private enum CompressionType {
            Unknown,
            None,
            Lzw,
            LzwHorizontalDiff
        }

        /// <summary>
        /// Reads the Tiff file at the indicated path
        /// </summary>
        /// <param name="path">a valid path to a Tiff file</param>
        /// <returns>a Tiff Image instance</returns>
        /// <exception cref="TiffReadException">file is invalid</exception>
        /// <exception cref="FileNotFoundException"></exception>
        public static async Task<IImage> read(string path) {
            var header = new byte[8];
            using (var stream = File.OpenRead(path)) {
                // read the header
                if (await stream.ReadAsync(header, 0, 8) != 8)
                    throw new TiffReadException("IncompleteHeader");
                // Bytes 0-1 are the byte-order mark; only a first byte of 77 ('M') selects
                // big-endian, and any other value is read as little-endian.
                IByteConversion byteOrder = header[0] != 77 ? new IntelValues() : new MotorolaValues();
                // Bytes 2-3 hold the version, decoded in the byte order just chosen.
                validateTiffVersion(byteOrder.ToUInt16(header, 2));
                // Bytes 4-7 give the offset of the first directory; a zero offset yields a result
                // with no pages.
                uint nextDirectoryPosition = byteOrder.ToUInt32(header, 4);
                try {
                    var pages = new List<IPage>();
                    // Each directory ends with the offset of the next one, and a zero offset ends
                    // the chain.
                    while (nextDirectoryPosition > 0) {
                        IFD ifd = await readIFD(stream, byteOrder, nextDirectoryPosition);
                        nextDirectoryPosition = ifd.nextDirectoryPosition;
                        // this creates the tag values by reading on demand from the stream
                        var tags = await readPendingTagValues(stream, byteOrder, ifd.tags);
                        // this page uses the on demand loaded tags against the stream to load its own data
                        var page = new TiffPage("Channel " + (pages.Count + 1), tags);
                        // attach any calibration info we can find
                        var acal = Tag.find(tags, TL_CALIBRATION_2019);
                        var mcal = Tag.find(tags, MelanieOD);
                        // Melanie data takes priority over the CALTADEX calibration when a page
                        // has both tags.
                        if (mcal != null)
                            page.calibration = MelanieCalibration.fromBytes(mcal.byteArrayValue, byteOrder);
                        else if (acal != null) {
                            page.calibration = TLTiffCalibration.fromBytes(acal.byteArrayValue);
                        } else {
                            // Without either tag, only files ending in .gel (case-insensitive) get
                            // a calibration; 8-bit data builds GECountsCalibration(256), whose max
                            // is 256*256/42948 ≈ 1.526.
                            if (path.ToLower().EndsWith(".gel"))
                                page.calibration = new GECountsCalibration((int)Math.Pow(2, page.bitsPerSample));
                        }
                        // Without a calibration, the maximum is the largest raw sample, e.g. 2^16
                        // - 1 = 65535 for 16 bits per sample.
                        page.maxValue = page.calibration?.max ?? (Math.Pow(2, page.bitsPerSample) - 1);
                        pages.Add(page);

                    }
                    // A lone page takes the file name without its extension; with several pages
                    // the names stay "Channel 1", "Channel 2" and so on.
                    if (pages.Count == 1)
                        pages[0].name = Path.GetFileNameWithoutExtension(path);
                    return new StreamingTiff(path, byteOrder, pages.ToArray());
                } catch (Exception e) {
                    // Failures while reading directories, tags or calibrations are rewrapped with
                    // the same message and the original as the inner exception; header failures
                    // above the try are thrown unwrapped.
                    throw new TiffReadException(e.Message, e);
                }
            }
        }

        /// <summary>
        /// Pages are read in order, each awaited before the next starts, so the shared stream
        /// serves one read at a time and callbacks made during a page's read receive that page's
        /// index.
        /// </summary>
        internal static async Task visit(TiffPage[] pages, Stream stream, IByteConversion byteOrder, recti r, Action<int, ImageChunk> onchunk) {
            for (var i = 0; i < pages.Length; i++) {
                var page = pages[i];
                await readImageData(stream, byteOrder, page, r, c => onchunk(i, c));
            }
        }

        /// <summary>
        /// 512 * 512 * 256 = 67,108,864.
        /// </summary>
        public const int TargetMemSizeForChunks = 512 * 512 * 256;

        /// <summary>
        /// Reads one directory at ifdPosition: a 2-byte entry count, that many 12-byte entries,
        /// then the 4-byte offset of the next directory; values are not resolved here.
        /// </summary>
        private static async Task<IFD> readIFD(Stream stream, IByteConversion byteOrder, uint ifdPosition) {
            stream.Position = ifdPosition;
            var tagsPending = new List<TiffTag>();
            ushort entryCount = byteOrder.ToUInt16(await getBytes(stream, 2), 0);
            for (var tagIndex = 0; tagIndex < entryCount; tagIndex++) {
                var entry = await getBytes(stream, 12);
                var id = byteOrder.ToUInt16(entry, 0);
                var type = (TiffType)byteOrder.ToUInt16(entry, 2);
                // For the undefined type only the low 16 bits of the count are kept, e.g.
                // 0x00010004 becomes 4; other types use the full 32 bits.
                uint count = type == TiffType.undefine ? byteOrder.ToUInt32(entry, 4) & 0xFFFF : byteOrder.ToUInt32(entry, 4);
                // Counts above int.MaxValue turn negative in the cast below and are rejected later
                // by readPendingTagValues.
                tagsPending.Add(new TiffTag {
                    id = id,
                    type = type,
                    count = (int)count,
                    offset = new byte[] { entry[8], entry[9], entry[10], entry[11] }
                });
            }
            var nextPosition = byteOrder.ToUInt32(await getBytes(stream, 4), 0);
            return new IFD { nextDirectoryPosition = nextPosition, tags = tagsPending.ToArray() };
        }

        private static void validateTiffVersion(ushort v) {
            if (v == 43)
                throw new TiffReadException("BigTIFF not yet supported");
            if (v != 42)
                throw new TiffReadException("Unsupported version: " + v);
        }

        /// <summary>
        /// Sums the bit widths of the last extraSamplesPerPixel samples and rounds up to whole
        /// bytes, e.g. one extra 12-bit sample gives (12 + 7) / 8 = 2.
        /// </summary>
        private static uint calculateExtraBytesPerPixel(ushort[] bitsPerPixelPerSample, uint samplesPerPixel, uint extraSamplesPerPixel) {
            uint bits = 0;
            for (var s = samplesPerPixel - extraSamplesPerPixel; s < samplesPerPixel; s++)
                bits += bitsPerPixelPerSample[(int)s];
            return (bits + 7) / 8;
        }

        /// <summary>
        /// Reads at the current position and moves it forward by the bytes read.
        /// </summary>
        private static async Task<byte[]> getBytes(Stream s, int n) {
            var bytes = new byte[n];
            await s.ReadAsync(bytes, 0, n);
            return bytes;
        }

        /// <summary>
        /// Seeks to pos first, so the caller need not know where the stream was left.
        /// </summary>
        private static async Task<byte[]> getBytesAt(Stream s, long pos, int n) {
            s.Position = pos;
            var bytes = new byte[n];
            await s.ReadAsync(bytes, 0, n);
            return bytes;
        }

        /// <summary>
        /// Turns raw tag bytes into a typed value; the bytes must hold at least count times the
        /// type size, and word, dword and rational decoding reads only count elements, ignoring any
        /// extra bytes.
        /// </summary>
        private static object tagValueFromBytes(IByteConversion byteOrder, TiffTag t, byte[] bytes) {
            if (bytes.Length < t.count * TiffTypeSize.forType(t.type))
                throw new TiffReadException("Tag data inconsistency - unexpected data length");
            switch (t.type) {
                case TiffType.@byte:
                    // XMP byte data becomes a dictionary of XML leaf values and the XP tag range
                    // becomes UTF-16 big-endian text; any other byte tag stays raw.
                    if (t.id == (uint)XMP)
                        return parseXML(bytes);
                    if (t.id >= (uint)XPTitle && t.id <= (uint)XPSubject)
                        return parseUCS2(bytes);
                    return bytes;
                case TiffType.ascii:
                    // Any terminating NUL characters stay in the returned string.
                    return Encoding.ASCII.GetString(bytes);
                case TiffType.word:
                    var words = new ushort[t.count];
                    for (var i = 0; i < t.count; i++)
                        words[i] = byteOrder.ToUInt16(bytes, i * 2);
                    return words;
                case TiffType.dword:
                    var dwords = new uint[t.count];
                    for (var i = 0; i < t.count; i++)
                        dwords[i] = byteOrder.ToUInt32(bytes, i * 4);
                    return dwords;
                case TiffType.rational:
                    var rationals = new double[t.count];
                    for (var i = 0; i < t.count; i++) {
                        // Numerator and denominator are signed; a zero denominator gives infinity
                        // or NaN instead of an exception.
                        var numerator = byteOrder.ToInt32(bytes, i * 8);
                        var denominator = byteOrder.ToInt32(bytes, i * 8 + 4);
                        rationals[i] = (double)numerator / denominator;
                    }
                    return rationals;
                case TiffType.undefine:
                    return bytes;
                default:
                    // Other types give a placeholder string instead of throwing, so a single
                    // unreadable tag does not stop the file from loading.
                    return $"[unsupported field data type ({t.type})]";
            }
        }

        private static string parseUCS2(byte[] bytes) {
            return Encoding.BigEndianUnicode.GetString(bytes);
        }

        /// <summary>
        /// Flattens the XML to its leaf elements in document order, keyed by local name; repeated
        /// names get suffixes starting at 2, e.g. Title, Title2, Title3.
        /// </summary>
        private static IDictionary<string, object> parseXML(byte[] bytes) {
            var xml = XElement.Parse(Encoding.UTF8.GetString(bytes));
            var result = new Dictionary<string, object>();
            foreach (var leaf in xml.Descendants().Where(x => !x.HasElements)) {
                var name = leaf.Name.LocalName;
                var key = name;
                var counter = 2;
                while (result.ContainsKey(key))
                    key = name + (counter++);
                result.Add(key, leaf.Value);
            }
            return result;
        }

        /// <summary>
        /// Resolves each pending entry to a Tag: entries with count zero are dropped, and negative
        /// counts are rejected.
        /// </summary>
        private static async Task<Tag[]> readPendingTagValues(Stream stream, IByteConversion byteOrder, IEnumerable<TiffTag> pending) {
            var tags = new List<Tag>();
            foreach (var pt in pending) {
                if (pt.count == 0)
                    continue;
                if (pt.count < 0)
                    throw new TiffReadException("Tag data inconsistency - unexpected data length");
                // ExifVersion is read from its stored offset through the end of the stream, not by
                // count and type size.
                if (pt.id == (uint)ExifVersion) {
                    var position = byteOrder.ToUInt32(pt.offset, 0);
                    if (position > stream.Length)
                        throw new TiffReadException("Tag data inconsistency - unexpected data length");
                    var bytes = await getBytesAt(stream, position, (int)(stream.Length - position));
                    tags.Add(new Tag(pt.id, tagValueFromBytes(byteOrder, pt, bytes)));
                } else {
                    // The size is computed in long so that large counts cannot overflow, e.g. 3
                    // rationals take 8 * 3 = 24 bytes.
                    var len = (long)TiffTypeSize.forType(pt.type) * pt.count;
                    if (len < 0 || len > int.MaxValue)
                        throw new TiffReadException("Tag data inconsistency - unexpected data length");
                    var dataPosition = byteOrder.ToUInt32(pt.offset, 0);
                    if (len > 4 && dataPosition + len > stream.Length)
                        throw new TiffReadException("Tag data inconsistency - unexpected data length");
                    // Values of 4 bytes or fewer sit in the entry's own offset field, e.g. two
                    // shorts; larger values are read at that offset after the bounds check above.
                    var bytes = len > 4 ? await getBytesAt(stream, dataPosition, (int)len) : pt.offset;
                    tags.Add(new Tag(pt.id, tagValueFromBytes(byteOrder, pt, bytes)));
                }
            }
            return tags.ToArray();
        }

        private static CompressionType establishCompressionTechnique(TiffPage page) {
            // regular TIFF compression technique has code 1
            // lzw compression technique has code 5
            // lzw predictor algorithm code has code 2 or 1
            var tag = Tag.find(page.tags, Compression);
            if (tag == null)
                return CompressionType.None;
            // intValue throws TiffReadException if the Compression tag is not a single integer.
            var ct = tag.intValue;
            if (ct == 1)
                return CompressionType.None;
            if (ct == 5) {
                var ptag = Tag.find(page.tags, Predictor);
                // A missing Predictor counts as 1, which is plain LZW.
                var p = 1u;
                if (ptag != null)
                    p = ptag.intValue;
                if (p == 1)
                    return CompressionType.Lzw;
                if (p == 2)
                    return CompressionType.LzwHorizontalDiff;
            }
            // Any other compression code, or LZW with any other predictor, is Unknown.
            return CompressionType.Unknown;
        }

        struct IFD {
            public uint nextDirectoryPosition { get; set; }
            public TiffTag[] tags { get; set; }

        }

        /// <summary>
        /// An entry whose value has not been read yet; offset holds the entry's last 4 bytes in
        /// file order, either the value itself or its position.
        /// </summary>
        struct TiffTag {
            public uint id;
            public TiffType type;
            public byte[] offset;
            public int count;
        }

        /// <summary>
        /// Decodes the first bufferlen bytes as 16-bit values; an odd last byte is dropped, e.g.
        /// bufferlen 5 gives 2 values.
        /// </summary>
        private static ushort[] toshort(byte[] buffer, long bufferlen, IByteConversion byteOrder) {
            var buflen = bufferlen / 2;
            var a = new ushort[buflen];
            for (int j = 0; j < buflen; j++) {
                a[j] = byteOrder.ToUInt16(buffer, 2 * j);
            }
            return a;
        }

        /// <summary>
        /// Returns the stream it is given, unchanged.
        /// </summary>
        internal static Stream dl(Stream a) => a;
    }
}
