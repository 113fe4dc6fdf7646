/*
 * Wraps the .NET TryParse methods in two forms. One form calls fn with the parsed value, or fail
 * with the original string. The other returns the parsed value, or a given default. Parsing uses
 * the current culture, and a null string counts as a failure rather than throwing.
 */
using System;

namespace CALTADEX.Helpers
{
    internal static class parse
    {
        /// <summary>
        /// fail is optional, so a failed parse with no fail action has no effect.
        /// </summary>
        public static void ParseInt32(string s, Action<int> fn, Action<string> fail = null)
        {
            int val;
            if( int.TryParse(s, out val) )
            {
                fn(val);
                return;
            }
            fail?.Invoke(s);
        }
        public static int ParseInt32OrDefault(string s, int def)
        {
            int val;
            return int.TryParse(s, out val) ? val : def;
        }
        public static void ParseInt64(string s, Action<long> fn, Action<string> fail = null)
        {
            long val;
            if(long.TryParse(s, out val))
            {
                fn(val);
                return;
            }
            fail?.Invoke(s);
        }
        public static long ParseInt64OrDefault(string s, long def)
        {
            long val;
            return long.TryParse(s, out val) ? val : def;
        }
        public static void real32(string s, Action<float> fn, Action<string> fail = null)
        {
            float val;
            if( float.TryParse(s, out val) )
            {
                fn(val);
                return;
            }
            fail?.Invoke(s);
        }
        public static float real32(string s, float def)
        {
            float val;
            return float.TryParse(s, out val) ? val : def;
        }
        public static void real64(string s, Action<double> fn, Action<string> fail = null)
        {
            double val;
            if(double.TryParse(s, out val) )
            {
                fn(val);
                return;
            }
            fail?.Invoke(s);
        }
        public static double real64(string s, double def)
        {
            double val;
            return double.TryParse(s, out val) ? val : def;
        }
        public static void boolean(string s, Action<bool> fn, Action<string> fail = null)
        {
            bool val;
            if( bool.TryParse(s, out val) )
            {
                fn(val);
                return;
            }
            fail?.Invoke(s);
        }
        /// <summary>
        /// bool.TryParse ignores case and surrounding white space, so "True" gives true, while
        /// "yes" or "1" gives def.
        /// </summary>
        public static bool boolean(string s, bool def)
        {
            bool val;
            return bool.TryParse(s, out val) ? val : def;
        }
        /// <summary>
        /// Enum.TryParse matches names case-sensitively here and also accepts numeric strings, so
        /// "2" yields the enum value 2 even when no member has that value.
        /// </summary>
        public static T enumeration<T>(string value, T def) where T: struct
        {
            T result;
            return Enum.TryParse(value, out result) ? result : def;
        }
    }
}
