using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CALTADEX.ImageLib.TIFF;

namespace CALTADEX.ImageKit.TiffOut
{
    /// <summary>
    /// Baseline TIFF writer: little-endian ("II"), one uncompressed strip of 8- or 16-bit grey, then
    /// the directory with the layout tags it makes itself and the tags it is given.
    /// </summary>
    internal static class TiffWriter
    {
        /// <summary>
        /// Tags that describe how pixels lie in the file: a written file gets its own, so these are not
        /// kept from a file read nor taken from the tags given.
        /// </summary>
        internal static bool isLayoutTag(int id)
            => new[] { 256, 257, 258, 259, 273, 277, 278, 279, 284, 317, 322, 323, 324, 325, 338, 339 }.Contains(id);

        struct Entry
        {
            public int id;
            public TiffType type;
            public int count;
            public byte[] data;
        }

        /// <summary>
        /// tags: values as the image library reads them (byte[], string, ushort[], uint[], double[]);
        /// null and other values (such as a parsed XMP) are left out.
        /// </summary>
        internal static byte[] write(ImageMemory m, IEnumerable<KeyValuePair<int, object>> tags)
        {
            var pixelBytes = m.pixels.Length * m.BytesPerPixel;
            var entries = new Dictionary<int, Entry>();
            entries[(int)TagID.PhotometricInterpretation] = words((int)TagID.PhotometricInterpretation, 1); // BlackIsZero, unless the tags say otherwise
            foreach (var t in tags)
            {
                var e = entry(t.Key, t.Value);
                if (e.HasValue && !isLayoutTag(t.Key))
                    entries[t.Key] = e.Value;
            }
            entries[(int)TagID.ImageWidth] = longs((int)TagID.ImageWidth, (uint)m.Width);
            entries[(int)TagID.ImageLength] = longs((int)TagID.ImageLength, (uint)m.Height);
            entries[(int)TagID.BitsPerSample] = words((int)TagID.BitsPerSample, (ushort)(8 * m.BytesPerPixel));
            entries[(int)TagID.Compression] = words((int)TagID.Compression, 1);
            entries[(int)TagID.StripOffsets] = longs((int)TagID.StripOffsets, 8);
            entries[(int)TagID.SamplesPerPixel] = words((int)TagID.SamplesPerPixel, 1);
            entries[(int)TagID.RowsPerStrip] = longs((int)TagID.RowsPerStrip, (uint)m.Height);
            entries[(int)TagID.StripByteCounts] = longs((int)TagID.StripByteCounts, (uint)pixelBytes);
            var sorted = entries.Values.OrderBy(e => e.id).ToArray();

            var s = new MemoryStream();
            var w = new BinaryWriter(s); // little-endian
            var ifd = 8 + pixelBytes + (pixelBytes & 1);
            w.Write((byte)'I'); w.Write((byte)'I'); w.Write((ushort)42); w.Write((uint)ifd);
            foreach (var v in m.pixels)
            {
                if (m.BytesPerPixel == 1)
                    w.Write((byte)v);
                else
                    w.Write(v);
            }
            if ((pixelBytes & 1) == 1)
                w.Write((byte)0);

            // values longer than 4 bytes follow the directory, each at an even offset
            var next = ifd + 2 + 12 * sorted.Length + 4;
            w.Write((ushort)sorted.Length);
            foreach (var e in sorted)
            {
                w.Write((ushort)e.id); w.Write((ushort)e.type); w.Write((uint)e.count);
                if (e.data.Length <= 4)
                {
                    w.Write(e.data);
                    w.Write(new byte[4 - e.data.Length]);
                }
                else
                {
                    w.Write((uint)next);
                    next += e.data.Length + (e.data.Length & 1);
                }
            }
            w.Write((uint)0); // no further directory
            foreach (var e in sorted.Where(e => e.data.Length > 4))
            {
                w.Write(e.data);
                if ((e.data.Length & 1) == 1)
                    w.Write((byte)0);
            }
            w.Flush();
            return s.ToArray();
        }

        static Entry? entry(int id, object value)
        {
            switch (value)
            {
                // XMP as UNDEFINED: the reader gives only that one's bytes (a BYTE one comes parsed, and is left out)
                case byte[] b:
                    return new Entry { id = id, type = id == (int)TagID.XMP ? TiffType.undefine : TiffType.@byte, count = b.Length, data = b };
                case string str:
                    var a = Encoding.ASCII.GetBytes(str.EndsWith("\0") ? str : str + "\0");
                    return new Entry { id = id, type = TiffType.ascii, count = a.Length, data = a };
                case ushort[] u:
                    return words(id, u);
                case uint[] l:
                    return longs(id, l);
                case double[] d:
                    return new Entry { id = id, type = TiffType.rational, count = d.Length, data = d.SelectMany(rational).ToArray() };
            }
            return null;
        }

        static Entry words(int id, params ushort[] v)
            => new Entry { id = id, type = TiffType.word, count = v.Length, data = v.SelectMany(BitConverter.GetBytes).ToArray() };

        static Entry longs(int id, params uint[] v)
            => new Entry { id = id, type = TiffType.dword, count = v.Length, data = v.SelectMany(BitConverter.GetBytes).ToArray() };

        /// <summary>
        /// v as numerator/denominator with the smallest power-of-ten denominator (up to 10^6) that
        /// holds it exactly, e.g. 72 as 72/1, 0.25 as 25/100.
        /// </summary>
        static byte[] rational(double v)
        {
            var d = 1;
            while (d < 1000000 && v * d != Math.Floor(v * d) && Math.Abs(v * d * 10) < int.MaxValue)
                d *= 10;
            return BitConverter.GetBytes((int)Math.Round(v * d)).Concat(BitConverter.GetBytes(d)).ToArray();
        }
    }
}
