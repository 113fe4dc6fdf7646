/*
 * Gives each user name a new UserDefs over that user's own file, and adds a ToDictionary extension
 * for key-value pairs.
 */
using System.Collections.Generic;

namespace CALTADEX.CALVORIX.VersionControl
{
    public static class DefVC
    {
        public static UserDefs user(string user)
        {
            return new UserDefs(user);
        }

        //for old versions of .net
        public static Dictionary<K,V> ToDictionary<K,V>(this IEnumerable<KeyValuePair<K,V>> pairs)
        {
            Dictionary<K,V> d = new Dictionary<K,V>();
            foreach(var pair in pairs)
            {
                // Add throws on a repeated key, so a duplicate aborts the whole conversion.
                d.Add(pair.Key, pair.Value);
            }
            return d;
        }

    }
}
