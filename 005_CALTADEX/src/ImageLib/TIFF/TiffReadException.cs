using System;

namespace CALTADEX.ImageLib.TIFF
{
	/// <summary>
	/// Exception when loading or reading file tiff
	/// </summary>
	public class TiffReadException : Exception
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="TiffReadException" /> class.
		/// </summary>
		public TiffReadException() : base("Tiff Read Exception") {}

		/// <summary>
		/// Initializes a new instance of the <see cref="TiffReadException" /> class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public TiffReadException(string message) : base(message) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="TiffReadException" /> class.
		/// </summary>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		/// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
		public TiffReadException(string message, Exception inner) : base(message, inner) {}
	}
}
