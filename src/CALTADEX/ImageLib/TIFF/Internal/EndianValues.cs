/*
 * Converts between byte arrays and integers in either TIFF byte order. MotorolaValues reads and
 * writes the most significant byte first, and IntelValues the least significant byte first. Both
 * implement IByteConversion; IO.read chooses one from the file header and passes it to every later
 * decode. ByteOrdering exposes one shared instance of each, and neither class keeps any state.
 */
namespace CALTADEX.ImageLib.TIFF.Internal
{
    public abstract class ByteOrdering
    {
        protected ByteOrdering()
        {
        }

        public static MotorolaValues Motorola { get; } = new MotorolaValues();

        public static IntelValues Intel { get; } = new IntelValues();
    }

    public class MotorolaValues : IByteConversion
    {
        /// <summary>
        /// Shifts each byte in from the right, so the first byte ends up most significant, e.g.
        /// bytes 12 34 56 78 give 0x12345678.
        /// </summary>
        public uint ToUInt32(byte[] chunk, int offset)
        {
            uint result = 0;

            for (int i = 0; i < 4; i++)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }

            return result;
        }

        public int ToInt32(byte[] chunk, int offset)
        {
            // Built in an int, so a first byte of 0x80 or more gives a negative result, e.g. FF FF
            // FF FE is -2.
            int result = 0;

            for (int i = 0; i < 4; i++)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }

            return result;
        }

        public short ToInt16(byte[] chunk, int offset)
        {
            // Assembled unsigned and then cast, so FF FE reads as -2.
            ushort result = 0;

            for (int i = 0; i < 2; i++)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }

            return (short)result;
        }

        public ushort ToUInt16(byte[] chunk, int offset)
        {
            ushort result = 0;

            for (int i = 0; i < 2; i++)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }

            return result;
        }

        public char ToChar(byte[] chunk, int offset)
        {
            return (char)chunk[offset];
        }

        public byte ToByte(byte[] chunk, int offset)
        {
            return chunk[offset];
        }

        public sbyte ToSByte(byte[] chunk, int offset)
        {
            return (sbyte)chunk[offset];
        }

        /// <summary>
        /// Fills result[0..3] from the end, e.g. 0x12345678 gives 12 34 56 78; result must have
        /// room for at least 4 bytes.
        /// </summary>
        public void ToBytes(int value, byte[] result)
        {
            for (int i = 3; i >= 0; i--)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        public void ToBytes(uint value, byte[] result)
        {
            for (int i = 3; i >= 0; i--)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// Writes 2 bytes, most significant first, into result[0..1].
        /// </summary>
        public void ToBytes(short value, byte[] result)
        {
            for (int i = 1; i >= 0; i--)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        public void ToBytes(ushort value, byte[] result)
        {
            for (int i = 1; i >= 0; i--)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// Takes a 4-byte field read as one big-endian uint and returns the value held in its first
        /// bytes; bytes 00 2A 00 00 make the uint 0x002A0000, and the top 8 bits give 0.
        /// </summary>
        public byte LeadingBytesToByte(uint value)
        {
            return (byte)(value >> 24);
        }

        public sbyte LeadingBytesToSByte(uint value)
        {
            return (sbyte)(value >> 24);
        }

        /// <summary>
        /// For bytes 00 2A 00 00, shifting 0x002A0000 right by 16 gives 42.
        /// </summary>
        public short LeadingBytesToInt16(uint value)
        {
            return (short)(value >> 16);
        }

        public ushort LeadingBytesToUInt16(uint value)
        {
            return (ushort)(value >> 16);
        }

        /// <summary>
        /// A 4-byte value fills the whole field, so it is returned as is, with the int cast keeping
        /// the bits.
        /// </summary>
        public int LeadingBytesToInt32(uint value)
        {
            return (int)value;
        }

        public uint LeadingBytesToUInt32(uint value)
        {
            return value;
        }
    }

    public class IntelValues : IByteConversion
    {
        /// <summary>
        /// Walks the bytes from last to first so that the last byte ends up most significant, e.g.
        /// 12 34 56 78 give 0x78563412.
        /// </summary>
        public uint ToUInt32(byte[] chunk, int offset)
        {
            uint result = 0;

            for (int i = 3; i >= 0; i--)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }

            return result;
        }

        /// <summary>
        /// Same order as ToUInt32 but held in an int, so a last byte of 0x80 or more makes the
        /// result negative.
        /// </summary>
        public int ToInt32(byte[] chunk, int offset)
        {
            var result = 0;

            for (var i = 3; i >= 0; i--)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }

            return result;
        }

        public short ToInt16(byte[] chunk, int offset)
        {
            ushort result = 0;

            for (int i = 1; i >= 0; i--)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }

            return (short)result;
        }

        public ushort ToUInt16(byte[] chunk, int offset)
        {
            ushort result = 0;

            for (int i = 1; i >= 0; i--)
            {
                result <<= 8;
                result |= chunk[offset + i];
            }

            return result;
        }

        public char ToChar(byte[] chunk, int offset)
        {
            return (char)chunk[offset];
        }

        public byte ToByte(byte[] chunk, int offset)
        {
            return chunk[offset];
        }

        public sbyte ToSByte(byte[] chunk, int offset)
        {
            return (sbyte)chunk[offset];
        }

        /// <summary>
        /// Writes the low byte first into result[0..3], e.g. 0x12345678 gives 78 56 34 12.
        /// </summary>
        public void ToBytes(int value, byte[] result)
        {
            for (int i = 0; i < 4; i++)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        public void ToBytes(uint value, byte[] result)
        {
            for (var i = 0; i < 4; i++)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        public void ToBytes(short value, byte[] result)
        {
            for (int i = 0; i < 2; i++)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        public void ToBytes(ushort value, byte[] result)
        {
            for (int i = 0; i < 2; i++)
            {
                result[i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// In little-endian order a field's first bytes are its low bits, so masking takes the
        /// place of MotorolaValues' shift; bytes 2A 00 00 00 read as 0x0000002A give 42.
        /// </summary>
        public byte LeadingBytesToByte(uint value)
        {
            return (byte)(value & 0xFF);
        }

        public sbyte LeadingBytesToSByte(uint value)
        {
            return (sbyte)(value & 0xFF);
        }

        public short LeadingBytesToInt16(uint value)
        {
            return (short)(value & 0xFFFF);
        }

        public ushort LeadingBytesToUInt16(uint value)
        {
            return (ushort)(value & 0xFFFF);
        }

        public int LeadingBytesToInt32(uint value)
        {
            return (int)value;
        }

        public uint LeadingBytesToUInt32(uint value)
        {
            return value;
        }
    }
}
