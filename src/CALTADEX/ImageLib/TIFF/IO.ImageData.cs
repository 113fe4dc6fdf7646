/*
 * Reads the pixels of one TIFF page that lie inside a rectangle and passes them on in row chunks.
 * readImageData clips the rectangle and checks the compression and sample size. It then walks the
 * strips in file order, skipping those above the rectangle and stopping after it. For each strip
 * it reads the bytes, decompresses them with decompressLZW, widens them to ushort for 16-bit
 * samples, and reverses the predictor with undoPredictor. It copies the strip's rows into one
 * chunk buffer, which can carry on across strips, and calls onchunk each time that buffer fills.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.ImageLib.TIFF.Internal;
using CALTADEX.f;
using static CALTADEX.ImageLib.TIFF.TagID;

namespace CALTADEX.ImageLib.TIFF {
    public static partial class IO {
        /// <summary>
        /// Reads the strips of a page that overlap r (clipped to the page) and hands them on as
        /// chunks of whole rows of r, byte[] for 8-bit and ushort[] for 16-bit samples, each at most
        /// TargetMemSizeForChunks bytes. Extra samples (alpha) are left out of the chunks.
        /// </summary>
        static async Task readImageData(Stream stream, IByteConversion byteOrder, TiffPage page, recti r, Action<ImageChunk> onchunk) {
            // If the clip leaves no area, nothing is read and onchunk is never called.
            r = recti.intersect(r, new recti(0, 0, (int)page.width, (int)page.height));
            if (r.w <= 0 || r.h <= 0)
                return;
            var compression = establishCompressionTechnique(page);
            if (compression == CompressionType.Unknown)
                throw new TiffReadException("Unsupported compression");
            if (page.bitsPerSample != 8 && page.bitsPerSample != 16)
                throw new TiffReadException("Unsupported bits per sample: " + page.bitsPerSample);
            var wide = page.bitsPerSample == 16;
            var bytesPerSample = wide ? 2 : 1;
            var spp = page.samplesPerPixel;
            var bps = Tag.find(page.tags, BitsPerSample).wordArrayValue;
            if (bps == null || bps.Length < spp)
                bps = Enumerable.Repeat((ushort)page.bitsPerSample, (int)spp).ToArray();
            // The number of ExtraSamples values, or 0 when the tag is absent, is what is dropped
            // from each pixel.
            var extra = (uint)(Tag.find(page.tags, ExtraSamples)?.integerArray().Item2 ?? 0);
            var colours = (int)(spp - extra);
            // file samples per pixel, counted in samples of the page's width
            var filePixel = (colours * bytesPerSample + (int)calculateExtraBytesPerPixel(bps, spp, extra)) / bytesPerSample;
            var rowSamples = (int)page.width * filePixel;

            var (stripOffset, strips) = Tag.find(page.tags, StripOffsets).integerArray();
            var countTag = Tag.find(page.tags, StripByteCounts);
            // Without RowsPerStrip the whole page is one strip, and a value larger than the page
            // is capped at its height.
            var rowsPerStrip = (int)Math.Min(Tag.find(page.tags, RowsPerStrip)?.intValue ?? page.height, page.height);
            // The Math.Max keeps at least one row per chunk, even when a single row of r is over
            // the size target.
            var rowsPerChunk = (int)Math.Max(1, TargetMemSizeForChunks / ((long)r.w * colours * bytesPerSample));

            Array chunk = null;
            int chunkY = 0, chunkRows = 0;
            // Strip s starts at row s * rowsPerStrip, so strips must be taken in order for the
            // break and continue below to hold.
            for (var s = 0; s < strips; s++) {
                var y0 = s * rowsPerStrip;
                if (y0 >= r.bottom)
                    break;
                var rows = Math.Min(rowsPerStrip, (int)page.height - y0);
                if (y0 + rows <= r.y)
                    continue;
                var expected = rows * rowSamples * bytesPerSample;
                // Without StripByteCounts, the uncompressed size of the strip is read.
                var count = countTag != null ? (int)countTag.integerArray().Item1(s) : expected;
                // The strip's end is checked against the stream before any read.
                if (stripOffset(s) + (long)count > stream.Length)
                    throw new TiffReadException("Image data truncated");
                var raw = await getBytesAt(dl(stream), stripOffset(s), count);
                var bytes = compression == CompressionType.None ? raw : decompressLZW(raw, expected);
                Array data = wide ? toshort(bytes, bytes.Length, byteOrder) : bytes;
                // The predictor is undone after widening, so 16-bit differences are added as whole
                // ushort values and not byte by byte.
                if (compression == CompressionType.LzwHorizontalDiff)
                    undoPredictor(data, rows, rowSamples, filePixel);

                for (var y = Math.Max(y0, r.y); y < Math.Min(y0 + rows, r.bottom); y++) {
                    // A chunk left open by the previous strip is filled on. A new chunk is sized
                    // to the rows of r still to come, so the last one is shorter.
                    if (chunk == null) {
                        chunkY = y;
                        chunkRows = Math.Min(rowsPerChunk, r.bottom - y);
                        chunk = wide ? new ushort[r.w * colours * chunkRows] : new byte[r.w * colours * chunkRows];
                    }
                    var src = (y - y0) * rowSamples + r.x * filePixel;
                    var dst = (y - chunkY) * r.w * colours;
                    // With no extra samples a row is copied in one block, cut at the end of the
                    // data, so a short strip leaves zeros in the chunk.
                    if (filePixel == colours)
                        Array.Copy(data, src, chunk, dst, Math.Min(r.w * colours, Math.Max(0, data.Length - src)));
                    else
                        for (var x = 0; x < r.w && src + x * filePixel + colours <= data.Length; x++)
                            Array.Copy(data, src + x * filePixel, chunk, dst + x * colours, colours);
                    // A chunk is handed on only when all of its rows are filled. A new chunk is
                    // then started for the next row.
                    if (y - chunkY + 1 == chunkRows) {
                        onchunk(new ImageChunk(page, new recti(r.x, chunkY, r.w, chunkRows), chunk, 0, (uint)colours, (uint)(r.w * colours)));
                        chunk = null;
                    }
                }
            }
        }

        /// <summary>
        /// Reads until expected bytes are out or the LZW stream ends; any bytes not filled stay
        /// zero. Decoder errors of type InvalidOperationException surface as TiffReadException.
        /// </summary>
        private static byte[] decompressLZW(byte[] compressed, int expected) {
            var result = new byte[expected];
            try {
                using (var lzw = new LZW(new MemoryStream(compressed))) {
                    var n = 0;
                    int got;
                    while (n < expected && (got = lzw.Read(result, n, expected - n)) > 0)
                        n += got;
                }
            } catch (InvalidOperationException e) {
                throw new TiffReadException("Corrupt LZW data", e);
            }
            return result;
        }

        /// <summary>
        /// Horizontal differencing: each sample was stored as the difference to the same sample of
        /// the pixel on its left, wrapping at the sample size.
        /// </summary>
        private static void undoPredictor(Array data, int rows, int rowSamples, int pixelSamples) {
            for (var y = 0; y < rows; y++) {
                var row = y * rowSamples;
                // The loop starts at the second pixel of a row and runs left to right, so each
                // left neighbour is already restored. For example, the bytes 10, 5, 250 with one
                // sample per pixel become 10, 15, 9, because 15 + 250 wraps to 9.
                for (var i = row + pixelSamples; i < row + rowSamples && i < data.Length; i++) {
                    if (data is byte[] b)
                        b[i] = (byte)(b[i] + b[i - pixelSamples]);
                    else if (data is ushort[] w)
                        w[i] = (ushort)(w[i] + w[i - pixelSamples]);
                }
            }
        }
    }
}
