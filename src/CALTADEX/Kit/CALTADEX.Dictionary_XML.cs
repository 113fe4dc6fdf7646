/*
 * Converts values to and from an XML form in which each value is a "v" element whose "k" attribute
 * holds a Kind number and whose content is either text or child "v" elements. TLValueXML picks the
 * kind and recurses through valueDictXML and valueArrayXML for nested dictionaries and sequences,
 * and TLKeyedValueXML adds each dictionary key as an "n" attribute. parseTLValue reverses this by
 * reading the kind and dispatching to parseDict, parseArray or Parse, which call back into
 * parseTLValue for children.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CALTADEX.Kit
{
	public static class TLDictXML
	{
		public static IEnumerable<XElement> valueDictXML( TLDict m )
		{
			return m.keys.Select( c => TLKeyedValueXML(c, (object)m[c]) );
		}

		public static IEnumerable<XElement> valueArrayXML( IEnumerable values )
		{
			foreach ( object s in values )
				yield return TLValueXML( s );
		}

		/// <summary>
		/// These numbers are written into the XML, so changing one makes documents already written
		/// read back as a different kind.
		/// </summary>
		public enum Kind
		{
			Integer = 0
			, Real = 1
			, String = 2
			, Bool = 3
			, DEP_Any = 4
			, Dict = 5
			, Array = 6
			, Rect = 7
			, Point = 8
			, Color = 9
			, Null = 666
		}

		public static object parseTLValue( XElement itemNode )
		{
			// String is the fallback kind given to getInt.
			Kind kind = (Kind)XMLParsing.getInt( itemNode.Attribute("k"), (int)Kind.String );

			switch ( kind )
			{
				case Kind.Dict: return parseDict( itemNode );
				case Kind.Array: return parseArray( itemNode );
				default:
					return Parse( kind, itemNode );
			}
		}

		private static object Parse( Kind kind, XElement node )
		{
			switch ( kind )
			{
				case Kind.Array:
					List<Object> parts = new List<object>();
					foreach ( XElement itemNode in node.Elements() )
					{
						parts.Add( parseTLValue( itemNode ) );
					}
					return parts.ToArray();
				case Kind.Bool:
					return Boolean.Parse( node.Value );

				case Kind.Color: throw new NotSupportedException();
				case Kind.DEP_Any: throw new NotSupportedException();

				case Kind.Dict:
					return parseDict( node );
				case Kind.Integer:
					// The narrowest type that fits is tried first: "42" comes back as int,
					// "3000000000" as long, and a value above long's range as ulong.
					if ( int.TryParse( node.Value, out int i ) ) return i;
					return long.TryParse( node.Value, out long l ) ? (object)l : ulong.Parse( node.Value );
				case Kind.Null: return null;
				case Kind.Point:
					return Pointi.Parse( node.Value );
				case Kind.Real:
					return double.Parse( node.Value );
				case Kind.Rect:
					return Recti.parse( node.Value );
				case Kind.String:
					return node.Value;
				default: throw new NotSupportedException();
			}
		}

		public static TLDict parseDict( XElement dictNode )
		{
			TLDict r = new TLDict();
			// A null node gives an empty dictionary.
			if ( dictNode != null )
			{
				foreach ( XElement itemNode in dictNode.Elements() )
				{
					// Each child needs an "n" attribute for its key, and a repeated key keeps the
					// last value read.
					string keyValue = itemNode.Attribute( "n" ).Value;
					object d = parseTLValue( itemNode );
					r[keyValue] = d;
				}
			}
			return r;
		}

		private static Object[] parseArray( XElement arrayNode )
		{
			return arrayNode.Elements()
				.Select( node => parseTLValue( node ) )
				.ToArray();
		}

		/// <returns>never returns NULL</returns>
		public static XElement TLValueXML( object v )
		{
			object contents = null;
			Kind kind = Kind.Null;

			// A string is also IEnumerable, so TLDict and string are tested before the IEnumerable
			// branch to keep them from being written as arrays.
			if ( v is TLDict )
			{
				contents = valueDictXML( (TLDict)v );
				kind = Kind.Dict;
			}
			else if ( v is string )
			{
				contents = (string)v;
				kind = Kind.String;
			}
			else if ( v is IEnumerable )
			{
				contents = valueArrayXML( (IEnumerable)v );
				kind = Kind.Array;
			}
			else if ( v == null )
			{
				// The kind stays Null, and on load a Null kind returns null whatever the text is.
				contents = "(nil)";
			}
			else
			{
				// ToString and the Parse calls on load both use the current culture, so writer and
				// reader must agree on it. Int, uint, long and ulong values are tagged Integer and read
				// back as int where they fit, else as long or ulong. Float values come back as double.
				contents = v.ToString();

				if ( v is int || v is uint || v is long || v is ulong )
					kind = Kind.Integer;
				else if ( v is float || v is double )
					kind = Kind.Real;
				else if ( v is bool )
					kind = Kind.Bool;
				else if ( v is Recti )
					kind = Kind.Rect;
				else if ( v is Pointi )
					kind = Kind.Point;
				else
					throw new NotSupportedException( "Unsupported type" );
			}
			return new XElement( "v",
				new XAttribute( "k", (int)kind ), contents );
		}

		public static XElement TLKeyedValueXML( string name, object val )
		{
			XElement x = TLValueXML( val );
			x.Add( new XAttribute( "n", name ) );
			return x;
		}
	}

	public struct nf
	{
		public string name { get; set; }
		public Action action { get; set; }
	}
}
