/*
 * Builds test inputs in memory. A minimal TIFF writer handles either byte order, 8 or 16 bits,
 * several samples, strips, LZW, a horizontal predictor and extra UNDEFINED tags. A deterministic
 * pixel formula, value, is what tests compare decoded samples against. A helper collects every
 * sample a visit yields. Each dir() call gets a fresh folder under one random temp root, which is
 * removed at process exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.f;
using CALTADEX.ImageLib;

namespace CALTADEX.Tests.Imaging
{
    // Small TIFF fixtures (either byte order, 8/16-bit, strips, LZW, predictor) in temp folders removed at exit.
    static class Img
    {
        static readonly string root = Path.Combine(Path.GetTempPath(), "imgtest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Deletion is registered once, when the class is first used. An IOException, including a
        /// root that was never created, is swallowed so exit still completes.
        /// </summary>
        static Img() => AppDomain.CurrentDomain.ProcessExit += (_, __) => { try { Directory.Delete(root, true); } catch (IOException) { } };

        public static string dir() => Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Samples wrap at the bit depth. At 8 bits, (3,2,0) gives 21 + 26 = 47. The 16-bit
        /// multipliers change both bytes between neighbours, so a byte-order error shows.
        /// </summary>
        public static int value(int x, int y, int s, int bits) => bits == 8 ? (x * 7 + y * 13 + s * 50) % 256 : (x * 1009 + y * 7919 + s * 20011) % 65536;

        public static byte[] tiff(bool big, int w, int h, int bits = 8, int spp = 1, int compression = 1, int predictor = 1,
            int rowsPerStrip = 0, Func<int, int, int, int> px = null, params (ushort id, byte[] data)[] extra)
        {
            px ??= (x, y, s) => Img.value(x, y, s, bits);
            // A rowsPerStrip of zero or less means a single strip holding every row.
            rowsPerStrip = rowsPerStrip <= 0 ? h : rowsPerStrip;
            // Strip count is rounded up: h = 40 with 6 rows per strip gives 7 strips, the last
            // with 4 rows. The mask keeps predictor differences within the bit depth.
            int strips = (h + rowsPerStrip - 1) / rowsPerStrip, mask = (1 << bits) - 1;
            var o = new MemoryStream();
            // Writes the low n bytes of v in file order: most significant first for big-endian,
            // least significant first otherwise.
            void num(long v, int n) { for (int i = 0; i < n; i++) o.WriteByte((byte)(v >> (8 * (big ? n - 1 - i : i)))); }
            // Header: "MM" or "II", then 42, then a zero first-IFD offset that is patched once the
            // IFD's position is known.
            o.Write(big ? new byte[] { 77, 77 } : new byte[] { 73, 73 }); num(42, 2); num(0, 4);
            var offs = new List<long>(); var counts = new List<long>();
            for (int s = 0; s < strips; s++)
            {
                // The last strip may hold fewer rows.
                int rows = Math.Min(rowsPerStrip, h - s * rowsPerStrip), row = w * spp;
                var v = new int[rows * row];
                // Samples are interleaved: index i gives x = (i % row) / spp, sample i % spp and y
                // = strip start + i / row.
                for (int i = 0; i < v.Length; i++) v[i] = px(i % row / spp, s * rowsPerStrip + i / row, i % spp);
                if (predictor == 2)
                    for (int i = v.Length - 1; i >= 0; i--) if (i % row >= spp) v[i] = (v[i] - v[i - spp]) & mask;
                var raw = new MemoryStream();
                (o, raw) = (raw, o);
                foreach (var x in v) num(x, bits / 8);
                (o, raw) = (raw, o);
                var data = compression == 5 ? lzw(raw.ToArray()) : raw.ToArray();
                // Records the strip's start and byte count for StripOffsets and StripByteCounts.
                offs.Add(o.Position); counts.Add(data.Length); o.Write(data);
            }
            long[] one(long v) => new[] { v };
            // Type 3 is SHORT and 4 is LONG. Photometric is 2 for three samples, otherwise 1.
            var tags = new List<(int id, int type, long[] vals, byte[] bytes)>
            {
                (256, 4, one(w), null), (257, 4, one(h), null), (258, 3, Enumerable.Repeat((long)bits, spp).ToArray(), null), (259, 3, one(compression), null),
                (262, 3, one(spp == 3 ? 2 : 1), null), (273, 4, offs.ToArray(), null), (277, 3, one(spp), null), (278, 4, one(rowsPerStrip), null),
                (279, 4, counts.ToArray(), null), (317, 3, one(predictor), null),
            };
            tags.AddRange(extra.Select(e => ((int)e.id, 7, (long[])null, e.data))); // UNDEFINED
            // The IFD lists entries in ascending tag order, so extra tags are merged into place.
            tags.Sort((a, b) => a.id.CompareTo(b.id));
            int size(int type) => type == 3 ? 2 : type == 4 ? 4 : 1;
            void value((int id, int type, long[] vals, byte[] bytes) t) { if (t.bytes != null) o.Write(t.bytes); else foreach (var v in t.vals) num(v, size(t.type)); }
            var at = new Dictionary<int, long>();
            // Values longer than 4 bytes go before the IFD at even offsets, and their positions
            // are kept in at. Three 8-bit samples, for example, give 6 bytes of BitsPerSample.
            foreach (var t in tags.Where(t => (t.bytes?.Length ?? t.vals.Length * size(t.type)) > 4))
            {
                o.Position += o.Position % 2; at[t.id] = o.Position; value(t);
            }
            o.Position += o.Position % 2;
            var ifd = o.Position;
            num(tags.Count, 2);
            foreach (var t in tags)
            {
                // For raw-byte tags the count is the byte length; otherwise it is the number of
                // values.
                num(t.id, 2); num(t.type, 2); num(t.bytes?.Length ?? t.vals.Length, 4);
                var start = o.Position;
                if (at.TryGetValue(t.id, out var p)) num(p, 4); else value(t);
                // Every entry's value field takes 4 bytes. Growing the stream to start + 4
                // zero-fills what a short inline value left empty, such as the second half of one
                // SHORT.
                o.Position = start + 4; o.SetLength(Math.Max(o.Length, o.Position));
            }
            // A next-IFD offset of zero: one page.
            num(0, 4);
            o.Position = 4; num(ifd, 4);
            return o.ToArray();
        }

        // TIFF LZW (MSB first, early change), starting with a clear code and ending with end-of-information.
        public static byte[] lzw(byte[] data)
        {
            // Codes 256 and 257 are clear and end, so new entries start at 258.
            var o = new MemoryStream(); long acc = 0; int nacc = 0, next = 258;
            // The code width goes from 9 up to 12 bits, growing one code early, as early change
            // requires.
            int width(int n) => n < 511 ? 9 : n < 1023 ? 10 : n < 2047 ? 11 : 12;
            // Packs each code most significant bit first into acc and emits every whole byte.
            void put(int code) { int bits = width(next - 1); acc = (acc << bits) | (uint)code; nacc += bits; while (nacc >= 8) o.WriteByte((byte)(acc >> (nacc -= 8))); }
            var dict = new Dictionary<(int, byte), int>();
            put(256);
            // An empty input has no first byte and throws here.
            int prefix = data[0];
            for (int i = 1; i < data.Length; i++)
            {
                // Extends the current string while the dictionary already knows it.
                if (dict.TryGetValue((prefix, data[i]), out var code)) { prefix = code; continue; }
                put(prefix);
                dict[(prefix, data[i])] = next++;
                prefix = data[i];
                // The table is cleared at 4000 entries, below the 12-bit limit, and a clear code
                // is emitted.
                if (next >= 4000) { put(256); dict.Clear(); next = 258; }
            }
            // next is advanced once more, so the end code gets the width a decoder uses after
            // adding its final entry.
            put(prefix); next++; put(257);
            // Leftover bits are padded with zeros on the right.
            if (nacc > 0) o.WriteByte((byte)(acc << (8 - nacc)));
            return o.ToArray();
        }

        // Every sample the chunks give for the pages inside r, keyed by (page index, x, y, sample).
        public static async Task<Dictionary<(int, int, int, int), double>> pixels(IImage img, IPage[] pages, recti r, int spp = 1)
        {
            var got = new Dictionary<(int, int, int, int), double>();
            // p is the page's index within pages, and c.pos places the chunk in image coordinates.
            // The lock keeps callbacks that overlap from corrupting the dictionary.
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
