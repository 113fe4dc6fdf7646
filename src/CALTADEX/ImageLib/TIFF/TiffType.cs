namespace CALTADEX.ImageLib.TIFF
{
	/// <summary>
	/// Field type codes as stored in a TIFF directory entry; the numeric values are fixed by the
	/// TIFF format, so renumbering breaks reading existing files.
	/// </summary>
	public enum TiffType
	{
		/// <summary>unsigned 8 bit integer</summary>
		@byte = 1,
		/// <summary>NULL terminated string</summary>
		ascii = 2,
		/// <summary>unsigned 16 bit integer</summary>
		word = 3,
		/// <summary>unsigned 32 bit integer</summary>
		dword = 4,
		/// <summary>fraction composed of two unsigned 32 bit integers</summary>
		rational = 5,
		/// <summary>signed 8 bit integer</summary>
		signedbyte = 6, // 0x6
		/// <summary>raw data with single byte in the range 0..255</summary>
		undefine = 7, // 0x7
		/// <summary>signed 16 bit integer</summary>
		signedshort = 8,
		/// <summary>signed 32 bit integer</summary>
		signedlong = 9, // 0x9
		/// <summary>fraction composed of two signed 32 bit integers</summary>
		signedrational = 10, // 0xA
		/// <summary>32-bit (4-byte) IEEE format.</summary>
		ffloat = 11, // 0xB
		/// <summary>64-bit (8-byte) IEEE format.</summary>
		fdouble = 12, // 0xC
	}
}
