using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.f;
using CALTADEX.ImageLib;

namespace VcTests.Imaging
{
    /// <summary>Writes small TIFF fixtures (either byte order, 8/16-bit, strips, LZW, predictor) and temp folders.</summary>
    static class Img
    {
        public static string Dir()
        {
            var d = Path.Combine(Path.GetTempPath(), "imgtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int Value(int x, int y, int s, int bits) => bits == 8 ? (x * 7 + y * 13 + s * 50) % 256 : (x * 1009 + y * 7919 + s * 20011) % 65536;

        public static byte[] Tiff(bool big, int w, int h, int bits = 8, int spp = 1, int compression = 1, int predictor = 1,
            int rowsPerStrip = 0, Func<int, int, int, int> px = null, params (ushort id, byte[] data)[] extra)
        {
            px ??= (x, y, s) => Value(x, y, s, bits);
            rowsPerStrip = rowsPerStrip <= 0 ? h : rowsPerStrip;
            int bps = bits / 8, strips = (h + rowsPerStrip - 1) / rowsPerStrip;
            var o = new MemoryStream();
            void u16(int v) { if (big) { o.WriteByte((byte)(v >> 8)); o.WriteByte((byte)v); } else { o.WriteByte((byte)v); o.WriteByte((byte)(v >> 8)); } }
            void u32(long v) { if (big) { u16((int)(v >> 16)); u16((int)(v & 0xffff)); } else { u16((int)(v & 0xffff)); u16((int)(v >> 16)); } }
            o.Write(big ? new byte[] { 77, 77 } : new byte[] { 73, 73 }); u16(42); u32(0);
            var offs = new List<long>(); var counts = new List<long>();
            for (int s = 0; s < strips; s++)
            {
                int rows = Math.Min(rowsPerStrip, h - s * rowsPerStrip);
                var samples = new int[rows * w * spp];
                for (int y = 0; y < rows; y++)
                    for (int x = 0; x < w; x++)
                        for (int c = 0; c < spp; c++)
                            samples[(y * w + x) * spp + c] = px(x, s * rowsPerStrip + y, c);
                if (predictor == 2)
                    for (int y = 0; y < rows; y++)
                        for (int i = w * spp - 1; i >= spp; i--)
                            samples[y * w * spp + i] = (samples[y * w * spp + i] - samples[y * w * spp + i - spp]) & (bits == 8 ? 0xff : 0xffff);
                var raw = new byte[samples.Length * bps];
                for (int i = 0; i < samples.Length; i++)
                    if (bps == 1) raw[i] = (byte)samples[i];
                    else { raw[2 * i + (big ? 0 : 1)] = (byte)(samples[i] >> 8); raw[2 * i + (big ? 1 : 0)] = (byte)samples[i]; }
                var data = compression == 5 ? Lzw(raw) : raw;
                offs.Add(o.Position); counts.Add(data.Length); o.Write(data);
            }
            var tags = new List<(int id, int type, long count, byte[] bytes, long[] vals)>
            {
                (256, 4, 1, null, new long[] { w }), (257, 4, 1, null, new long[] { h }),
                (258, 3, spp, null, Enumerable.Repeat((long)bits, spp).ToArray()), (259, 3, 1, null, new long[] { compression }),
                (262, 3, 1, null, new long[] { spp == 3 ? 2 : 1 }), (273, 4, strips, null, offs.ToArray()),
                (277, 3, 1, null, new long[] { spp }), (278, 4, 1, null, new long[] { rowsPerStrip }), (279, 4, strips, null, counts.ToArray()),
            };
            if (predictor != 1) tags.Add((317, 3, 1, null, new long[] { predictor }));
            tags.AddRange(extra.Select(e => ((int)e.id, 1, (long)e.data.Length, e.data, (long[])null)));
            tags.Sort((a, b) => a.id.CompareTo(b.id));
            var outOfLine = new Dictionary<int, long>();
            foreach (var t in tags)
            {
                int size = t.type == 3 ? 2 : t.type == 4 ? 4 : 1;
                if (t.count * size <= 4) continue;
                if (o.Position % 2 == 1) o.WriteByte(0);
                outOfLine[t.id] = o.Position;
                if (t.bytes != null) o.Write(t.bytes); else foreach (var v in t.vals) if (size == 2) u16((int)v); else u32(v);
            }
            if (o.Position % 2 == 1) o.WriteByte(0);
            var ifd = o.Position;
            u16(tags.Count);
            foreach (var t in tags)
            {
                int size = t.type == 3 ? 2 : t.type == 4 ? 4 : 1;
                u16(t.id); u16(t.type); u32(t.count);
                if (outOfLine.TryGetValue(t.id, out var at)) { u32(at); continue; }
                var start = o.Position;
                if (t.bytes != null) o.Write(t.bytes); else foreach (var v in t.vals) if (size == 2) u16((int)v); else u32(v);
                while (o.Position < start + 4) o.WriteByte(0);
            }
            u32(0);
            o.Position = 4; u32(ifd);
            return o.ToArray();
        }

        /// <summary>TIFF LZW (MSB first, early change), starting with a clear code and ending with end-of-information.</summary>
        public static byte[] Lzw(byte[] data)
        {
            var o = new MemoryStream(); long acc = 0; int nacc = 0;
            int width(int n) => n < 511 ? 9 : n < 1023 ? 10 : n < 2047 ? 11 : 12;
            void put(int code, int bits) { acc = (acc << bits) | (uint)code; nacc += bits; while (nacc >= 8) { o.WriteByte((byte)(acc >> (nacc - 8))); nacc -= 8; } }
            var dict = new Dictionary<(int, byte), int>(); int next = 258;
            put(256, 9);
            if (data.Length == 0) { put(257, 9); }
            else
            {
                int prefix = data[0];
                for (int i = 1; i < data.Length; i++)
                {
                    if (dict.TryGetValue((prefix, data[i]), out var code)) { prefix = code; continue; }
                    put(prefix, width(next - 1));
                    dict[(prefix, data[i])] = next++;
                    prefix = data[i];
                    if (next >= 4000) { put(256, width(next - 1)); dict.Clear(); next = 258; }
                }
                put(prefix, width(next - 1)); next++;
                put(257, width(next - 1));
            }
            if (nacc > 0) o.WriteByte((byte)(acc << (8 - nacc)));
            return o.ToArray();
        }

        /// <summary>Every pixel sample of the given pages inside r, keyed by (page, x, y, sample), as the chunks give them.</summary>
        public static async Task<Dictionary<(int, int, int, int), double>> Pixels(IImage img, IPage[] pages, recti r, int spp = 1)
        {
            var got = new Dictionary<(int, int, int, int), double>();
            await img.visit(pages, r, (p, c) =>
            {
                for (int y = 0; y < c.pos.h; y++)
                    for (int x = 0; x < c.pos.w; x++)
                        for (int s = 0; s < spp; s++)
                            lock (got) got[(p, c.pos.x + x, c.pos.y + y, s)] = c.pixelXY((uint)x, (uint)y, (uint)s);
            });
            return got;
        }
    }
}
