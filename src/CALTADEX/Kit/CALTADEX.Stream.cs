/*
 * Reads a stream to its end into a byte array, and can decode it as text (UTF-8 unless told
 * otherwise) or split that text into lines.
 */
using System;
using System.IO;
using System.Text;

namespace CALTADEX.Kit
{
	public static class TLEXT_Stream
	{
		public static byte[] readAll( this Stream s )
		{
			var memStream = new MemoryStream();
			byte[] buf = new byte[1024];
			// Copies 1024-byte chunks until Read returns 0, which marks the end of the stream.
			int bytesread = s.Read( buf, 0, buf.Length );
			while ( bytesread > 0 )
			{
				memStream.Write( buf, 0, bytesread );
				bytesread = s.Read( buf, 0, buf.Length );
			}

			var data = new byte[memStream.Length];
			memStream.Position = 0;
			memStream.Read( data, 0, (int)memStream.Length );
			return data;
		}

		public static string readAllText( this Stream s )
		{
			return readAllText( s, Encoding.UTF8 );
		}

		public static string readAllText( this Stream s, Encoding enc )
		{
			var data = readAll( s );
			return enc.GetString( data );
		}

		public static string[] readAllLines( this Stream s )
		{
			return readAllLines( s, Encoding.UTF8 );
		}

		public static string[] readAllLines( this Stream s, Encoding enc )
		{
			// Splits on '\n' only, so '\r' stays on Windows line ends, and text that ends in a
			// newline gives an empty last element.
			return readAllText( s, enc ).Split( new char[] { '\n' } );
		}

	}
}
