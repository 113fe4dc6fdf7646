using System.Collections.Generic;

namespace CALTADEX.Kit
{
	public static class TLEXT_Dictionary
	{
		/// <summary>
		/// A later pair with the same key overwrites the earlier one instead of throwing.
		/// </summary>
		public static Dictionary<K, T> toDictionary<K, T>( this IEnumerable<KeyValuePair<K, T>> vals )
		{
			Dictionary<K, T> ret = new Dictionary<K, T>();
			foreach ( KeyValuePair<K, T> kvp in vals )
				ret[kvp.Key] = kvp.Value;
			return ret;
		}

		/// <summary>
		/// Evaluates the dictionary d with key "key". If the dictionary or value is null, returns "def"
		/// </summary>
		public static T valueOrDefault<K, T>( this IDictionary<K, T> d, K key, T def = default )
		{
			if ( d == null )
				return def;
			// def is returned only when d is null or the key is absent; a stored null is returned
			// as it is.
			if ( d.ContainsKey( key ) )
				return d[key];
			return def;
		}
		/// <summary>
		/// Evaluates the dictionary d with key "key". If the dictionary or value is null, returns null
		/// </summary>
		public static T? valueOrNull<K, T>( this IDictionary<K, T> d, K key ) where T : struct
		{
			if ( d == null )
				return null;
			if ( d.ContainsKey( key ) )
				return d[key];
			return null;
		}

	}

}
