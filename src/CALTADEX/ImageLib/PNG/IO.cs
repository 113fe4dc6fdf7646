/*
 * Writes 8-bit RGBA pixels as a PNG stream. It emits the signature, an IHDR chunk, a single IDAT
 * chunk holding the deflated scanlines, and an empty IEND chunk. Each chunk goes through a
 * WriteChunkStream, whose constructor writes the length and name. Flush must be called after the
 * data to append the CRC.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using CALTADEX.ImageLib.PNG.Internal;

namespace CALTADEX.ImageLib.PNG
{
    public static class IO
    {
        public static void writePNG(Stream stream, byte[] rgbaPixels, uint w)
        {
            // Height follows from the buffer size: 40 bytes at width 2 give 40 / 4 / 2 = 5 rows.
            // Any remainder bytes are not written.
            var h = (uint)rgbaPixels.Length / 4 / w;
            Signature.Write(stream);

            var ihdr = new HeaderChunk
            {
                Width = (int)w,
                Height = (int)h,
                BitDepth = 8,
                ColorType = 6
            };

            using (var writeChunkstream = new WriteChunkStream(stream, ihdr.Introduction))
            {
                ihdr.Write(writeChunkstream);
                writeChunkstream.Flush();

                var idatStream = new MemoryStream();
                // The false argument keeps the zlib header and checksum, which the IDAT data must
                // carry.
                var deflater = new Deflater(Deflater.BEST_SPEED, false);
                var deflaterOutputStream = new DeflaterOutputStream(idatStream, deflater);
                var filterType = new byte[1];

                // output each scanline to the image data compressor
                for (var i = 0; i < h; i++)
                {
                    // Every scanline starts with filter byte 0, so rows are stored unfiltered.
                    deflaterOutputStream.Write(filterType, 0, 1);
                    deflaterOutputStream.Write(rgbaPixels, (int)(i * w * 4), (int)(w * 4));
                }

                deflaterOutputStream.Finish();
                deflaterOutputStream.Flush();

                // The length is read before Close, because closing the deflater stream can also
                // close idatStream. GetBuffer may also return extra unused capacity, so this
                // length limits what is written.
                var idatLength = (int)idatStream.Length;

                deflaterOutputStream.Close();

                // prefix the IDAT header to the compressed image data
                var idatBuffer = idatStream.GetBuffer();

                var idatChunkIntro = new ChunkIntro("IDAT", idatLength);

                using (var idatChunkStream = new WriteChunkStream(stream, idatChunkIntro))
                {
                    idatChunkStream.Write(idatBuffer, 0, idatLength);
                    idatStream.Close();
                    idatChunkStream.Flush();

                    var iend = new EndChunk();

                    using (var endChunkStream = new WriteChunkStream(stream, iend.Introduction))
                    {
                        iend.Write(endChunkStream);
                        endChunkStream.Flush();
                    }
                }
            }
        }
    }
}
