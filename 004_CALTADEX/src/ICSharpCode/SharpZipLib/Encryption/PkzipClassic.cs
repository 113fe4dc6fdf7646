using System;
using System.Security.Cryptography;

using ICSharpCode.SharpZipLib.Checksums;

namespace ICSharpCode.SharpZipLib.Encryption
{
	/// <summary>
	/// PkzipClassic embodies the classic or original encryption facilities used in Pkzip archives.
	/// While it has been superceded by more recent and more powerful algorithms, its still in use and
	/// is viable for preventing casual snooping
	/// </summary>
	public abstract class PkzipClassic : SymmetricAlgorithm
	{
		#region Key Generation

		/// <summary>
		/// Generates new encryption keys based on given seed
		/// </summary>
		/// <param name="seed">The seed value to initialise keys with.</param>
		/// <returns>A new key value.</returns>
		public static byte[] GenerateKeys(byte[] seed)
		{
			// The seed must be non-null and hold at least one byte.
			if (seed == null) {
				throw new ArgumentNullException("seed");
			}

			if (seed.Length == 0) {
				throw new ArgumentException("Length is zero", "seed");
			}

			// Every call starts from the same three words, so the same seed always yields the same
			// keys.
			uint[] newKeys = {
								0x12345678,
								0x23456789,
								0x34567890
							};

			// Each word is updated from the previous word's new value, so the three updates must
			// stay in this order. uint arithmetic wraps modulo 2^32.
			for (int i = 0; i < seed.Length; ++i) {
				newKeys[0] = Crc32.ComputeCrc32(newKeys[0], seed[i]);
				newKeys[1] = newKeys[1] + (byte)newKeys[0];
				newKeys[1] = newKeys[1] * 134775813 + 1;
				newKeys[2] = Crc32.ComputeCrc32(newKeys[2], (byte)(newKeys[1] >> 24));
			}

			// Each word is written little-endian: word 0 fills bytes 0–3, word 1 fills 4–7, word 2
			// fills 8–11. Example: 0x11223344 becomes 0x44, 0x33, 0x22, 0x11.
			byte[] result = new byte[12];

			result[0] = (byte)(newKeys[0] & 0xff);
			result[1] = (byte)((newKeys[0] >> 8) & 0xff);
			result[2] = (byte)((newKeys[0] >> 16) & 0xff);
			result[3] = (byte)((newKeys[0] >> 24) & 0xff);

			result[4] = (byte)(newKeys[1] & 0xff);
			result[5] = (byte)((newKeys[1] >> 8) & 0xff);
			result[6] = (byte)((newKeys[1] >> 16) & 0xff);
			result[7] = (byte)((newKeys[1] >> 24) & 0xff);

			result[8] = (byte)(newKeys[2] & 0xff);
			result[9] = (byte)((newKeys[2] >> 8) & 0xff);
			result[10] = (byte)((newKeys[2] >> 16) & 0xff);
			result[11] = (byte)((newKeys[2] >> 24) & 0xff);

			return result;
		}

		#endregion
	}
}
