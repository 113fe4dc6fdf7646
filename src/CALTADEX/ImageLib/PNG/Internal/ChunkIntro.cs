/*
 * Models the eight bytes before each PNG chunk body: a four-byte length in Motorola order, then a
 * four-character ASCII name. Read fills both from a stream, and Write emits them in that order.
 */
using System;
using System.IO;
using System.Text;
using CALTADEX.ImageLib.TIFF.Internal;

namespace CALTADEX.ImageLib.PNG.Internal
{
    class ChunkIntro
    {
        const int lengthOffset = 0;
        const int nameOffset = 4;
        const int nameBytes = 4;
        const int headerBytes = nameOffset + nameBytes;

        public ChunkIntro()
        {
        }

        public ChunkIntro(string name, int dataLength)
        {
            this.dataLength = dataLength;
            this.name = name;
        }

        int dataLength;
        public int DataLength { get => dataLength; }

        string name;
        public string Name { get => name; }

        internal byte[] NameBytes
        { get => Encoding.ASCII.GetBytes(name); }

        /// <summary>
        /// A single Read call must return all eight bytes; a shorter read throws.
        /// </summary>
        public void Read(Stream input)
        {
            var buffer = new byte[headerBytes];
            var count = input.Read(buffer, 0, headerBytes);

            if (count != headerBytes)
                throw new ApplicationException("IncompleteHeader");

            dataLength = ByteOrdering.Motorola.ToInt32(buffer, lengthOffset);
            name = Encoding.ASCII.GetString(buffer, nameOffset, nameBytes);
        }

        /// <summary>
        /// Writes exactly four name bytes, so a name must be four ASCII characters.
        /// </summary>
        public void Write(Stream output)
        {
            // Write the data length
            var buffer = new byte[4];

            ByteOrdering.Motorola.ToBytes(dataLength, buffer);

            output.Write(buffer, 0, 4);

            // And the name to finish the introduction
            output.Write(NameBytes, 0, nameBytes);
        }
    }
}
