/*
 * Returns the text of an element or attribute, or def when the node is null, such as a missing
 * lookup result.
 */
using System.Xml.Linq;

namespace CALTADEX.Kit
{
	public static class TLEXT_Xml
	{
		public static string value( this XElement e, string def = null )
		{
			if ( e != null )
				return e.Value;
			return def;
		}

		public static string value( this XAttribute e, string def = null )
		{
			if ( e != null )
				return e.Value;
			return def;
		}
	}
}
