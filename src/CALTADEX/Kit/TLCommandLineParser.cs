using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.Kit
{

    /** Parses the command line in a standard way */
    public sealed class TLCommandLineParser
    {
        public TLCommandLineParser(string exePath, string[] args = null)
        {
            // Drops every argument equal to the executable path, ignoring case. This matters
            // because Environment.GetCommandLineArgs puts the program path first.
            _args = (args ?? Environment.GetCommandLineArgs()).Where(a => string.Compare(a, exePath, true) != 0).ToArray();
            _keyvals = new List<KeyValuePair<string, string>>();

            foreach (var p in _args)
            {
                // Strips every leading '/' and '-', so "/sf=x", "-sf=x" and "--sf=x" all become
                // key "sf". Only the first '=' splits key from value, so a value may itself
                // contain '='.
                var x = p.TrimStart('/', '-');
                var i = x.IndexOf('=');
                if (i >= 0)
                {
                    var key = x.Substring(0, i);
                    var val = x.Substring(i + 1);
                    _keyvals.Add(new KeyValuePair<string, string>(key, val));
                }
                else
                {
                    // A flag with no '=' is stored with an empty value, so containsKey is true and
                    // value returns "".
                    _keyvals.Add(new KeyValuePair<string, string>(x, ""));
                }
            }

            // If there's a single value on the cmd line we can just establish it as a little bareValue
            if (_args.Length == 1)
            {
                this.bareValue = _args[0];
            }
        }


        /// <summary>
        /// Keys are compared with exact, case-sensitive matching.
        /// </summary>
        public bool containsKey(string key) => _keyvals.Any(p => p.Key == key);


        public string value(string key, string defval = null)
        {
            // If a key is repeated, the first occurrence wins. Use values to get all of them.
            return containsKey(key) ? _keyvals.First(p => p.Key == key).Value : defval;
        }


        public IEnumerable<string> values(string key)
        {
            return _keyvals.Where(k => k.Key == key).Select(k => k.Value);
        }


        public double doubleValue(string key, double defval = 0)
        {
            // The sentinel default is used only so that a missing key fails TryParse and falls
            // back to defval.
            if (double.TryParse(this.value(key, "not a number"), out var result))
                return result;
            return defval;
        }


        public bool boolValue(string key, bool defval = false)
        {
            if (bool.TryParse(this.value(key, "not a bool"), out var result))
                return result;
            return defval;
        }


        public int intValue(string key, int defval = 0)
        {
            if (int.TryParse(this.value(key, "not an int"), out var result))
                return result;
            return defval;
        }


        public long longValue(string key, long defval = 0)
        {
            if (long.TryParse(this.value(key, "not an long"), out var result))
                return result;
            return defval;
        }


        /** When there's just 1 value on the CL (no /key=value style) then this is what it is */
        public string bareValue { get; private set; }

        /** All of the arguments, in a string, space separated */
        public string raw => String.Join(" ", _args);


        // Internal key/val map of all stuff on the cmd line
        private List<KeyValuePair<string, string>> _keyvals;
        // Args passed to the constructor excluding the executable path
        private string[] _args;
    }
}
