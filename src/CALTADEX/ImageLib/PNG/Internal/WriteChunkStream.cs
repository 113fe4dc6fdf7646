/*
 * Write-only stream for one PNG chunk. Its constructor writes the chunk's length and name to the
 * base stream and seeds the CRC with the name bytes. Each Write passes data through and adds it to
 * the CRC. Flush appends the four-byte CRC. Flush therefore belongs after the last data write and
 * should run once.
 */
using System.IO;
using CALTADEX.ImageLib.TIFF.Internal;

namespace CALTADEX.ImageLib.PNG.Internal
{
    class WriteChunkStream : Stream
    {
        readonly Stream baseStream;
        readonly CrcCalculator crcCalculator;
        int position;

        public WriteChunkStream(Stream baseStream, ChunkIntro chunkIntro)
        {
            this.baseStream = baseStream;
            chunkIntro.Write(baseStream);
            crcCalculator = new CrcCalculator();
            // The CRC covers the name and data but not the length field, so only the name is added
            // here.
            crcCalculator.Update(chunkIntro.NameBytes, 0, 4);
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        /// <summary>
        /// Each call writes the current CRC again, so calling it twice writes the checksum twice.
        /// </summary>
        public override void Flush()
        {
            var buffer = new byte[4];
            ByteOrdering.Motorola.ToBytes((uint)crcCalculator.Crc, buffer);
            baseStream.Write(buffer, 0, 4);
        }

        public override long Length => throw new System.NotSupportedException();

        public override long Position { get => position; set => throw new System.NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => throw new System.NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new System.NotSupportedException();

        public override void SetLength(long value) => throw new System.NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            crcCalculator.Update(buffer, offset, count);
            baseStream.Write(buffer, offset, count);
            // Counts bytes written through this stream; Position reports this count.
            position += count;
        }
    }
}
