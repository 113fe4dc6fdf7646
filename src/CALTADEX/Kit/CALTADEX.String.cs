/*
 * Inserts a separator every interval characters, or strips characters not allowed in file names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CALTADEX.Kit
{
	public static class TLEXT_String
	{
		public static string insertAtRegularIntervals( this string self, string str, int interval )
		{
			StringBuilder ret = new StringBuilder();
			for ( int x = 0; x < self.Length; ++x )
			{
				// No separator goes before the first or after the last character: "abcdef" with
				// "-" and 2 gives "ab-cd-ef".
				if ( x > 0 && (x % interval == 0) )
					ret.Append( str );
				ret.Append( self[x] );
			}

			return ret.ToString();
		}

		static public string withoutBadPathChars( this string s )
		{
			char[] invalidChars = Path.GetInvalidFileNameChars();
			return new string( s.Where( x => !invalidChars.Contains( x ) ).ToArray() );
		}
	}
}
