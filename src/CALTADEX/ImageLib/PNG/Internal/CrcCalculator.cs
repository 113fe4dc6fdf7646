/*
 * Computes the table-driven reflected CRC that PNG chunks carry. The 256-entry table is built once
 * and shared. Each instance starts from all ones and is updated with successive byte ranges. The
 * final value is inverted on read.
 */
namespace CALTADEX.ImageLib.PNG.Internal
{
    class CrcCalculator
    {
        static readonly uint[] table = GenerateTable();
        /// <summary>
        /// The running value, chained across Update calls so several ranges give one checksum.
        /// </summary>
        uint crc = init;

        const uint poly = 0xedb88320;
        const uint init = 0xffffffff;

        static uint[] GenerateTable()
        {
            var table = new uint[256];

            for (uint n = 0; n < table.Length; n++)
            {
                var c = n;
                for (var k = 8; k > 0; k--)
                    if ((c & 1) == 1)
                        c = poly ^ (c >> 1);
                    else
                        c >>= 1;
                table[n] = c;
            }

            return table;
        }

        /// <summary>
        /// Inverting the register gives the final checksum.
        /// </summary>
        public long Crc => crc ^ init;

        static uint UpdateCrc(uint crc, byte[] buffer,
            int offset, int count)
        {
            var end = offset + count;
            for (var n = offset; n < end; n++)
                crc = (crc >> 8) ^ table[(crc ^ buffer[n]) & 0xff];
            return crc;
        }

        public void Update(byte[] array, int offset, int count)
        {
            crc = UpdateCrc(crc, array, offset, count);
        }
    }
}
