/*
 * Reads and writes the 13-byte IHDR body: width and height as four bytes each in Motorola order,
 * then single bytes for bit depth, colour type, compression, filter and interlace. The
 * compression, filter and interlace fields are never set here, so Write emits them as 0.
 */
using System;
using System.IO;
using CALTADEX.ImageLib.TIFF.Internal;

namespace CALTADEX.ImageLib.PNG.Internal
{
    class HeaderChunk : Chunk
    {
        /// <summary>
        /// Offsets 0 to 12 match the order of the fields, giving 13 bytes in total.
        /// </summary>
        const int headerBytes = 13;
        const int widthOffset = 0;
        const int heightOffset = 4;
        const int bitDepthOffset = 8;
        const int colorTypeOffset = 9;
        const int compressionOffset = 10;
        const int filterOffset = 11;
        const int interlaceOffset = 12;

        public int Width { get; set; }
        public int Height { get; set; }
        public byte BitDepth { get; set; }
        public byte ColorType { get; set; }

        byte compression;
        byte filter;
        byte interlace;

        public const string Name = "IHDR";

        public override void Read(Stream input)
        {
            var buffer = new byte[headerBytes];

            if (input.Read(buffer, 0, headerBytes) != headerBytes)
                throw new ApplicationException("IncompleteBlock");

            Width = ByteOrdering.Motorola.ToInt32(buffer, widthOffset);
            Height = ByteOrdering.Motorola.ToInt32(buffer, heightOffset);
            BitDepth = buffer[bitDepthOffset];
            ColorType = buffer[colorTypeOffset];
            compression = buffer[compressionOffset];
            filter = buffer[filterOffset];
            interlace = buffer[interlaceOffset];

            // Read accepts only colour type 0 with compression, filter and interlace all 0;
            // anything else throws.
            if (ColorType != 0 || compression != 0 || filter != 0 || interlace != 0)
                throw new ApplicationException("UnsupportedFormat");
        }

        public override void Write(Stream output)
        {
            var buffer = new byte[4];

            ByteOrdering.Motorola.ToBytes(Width, buffer);
            output.Write(buffer, 0, 4);

            ByteOrdering.Motorola.ToBytes(Height, buffer);
            output.Write(buffer, 0, 4);

            output.WriteByte(BitDepth);
            output.WriteByte(ColorType);
            output.WriteByte(compression);
            output.WriteByte(filter);
            output.WriteByte(interlace);
        }

        public override ChunkIntro Introduction
        => new ChunkIntro(Name, headerBytes);
    }
}
