/*
 * Reads typed values from XML attributes or elements that may be missing. A null node yields the
 * default's text, which is parsed like real content, and any text that fails to parse also yields
 * the default. Ints, longs and bools parse with the current culture; doubles parse with the
 * invariant culture.
 */
using System.Linq;
using CALTADEX.ImageKit;
using System.Xml.Linq;

namespace CALTADEX.Kit;

/// <summary>
/// Helpers that read typed values from XML attributes and elements, falling back to defaults
/// </summary>
public static class XMLParsing
{
    public static int getInt(XAttribute a, int defaultVal = 0)
    {
        return getInt(attrstr(a, defaultVal.ToString()), defaultVal);
    }

    public static int getInt(XElement a, int defaultVal = 0)
    {
        return getInt(estr(a, defaultVal.ToString()), defaultVal);
    }

    /// <summary>
    /// Unlike getInt, this reports failure. A missing attribute gives false and int.MinValue, and a
    /// present but unparsable value gives false and 0 from int.TryParse.
    /// </summary>
    public static bool tryGetInt(XAttribute a, out int x)
    {
        if(a == null)
        {
            x = int.MinValue;
            return false;
        }
        return int.TryParse(a.Value, out x);
    }
    
    private static int getInt(string s, int def)
    {
        int i;
        return (int.TryParse(s, out i)) ? i : def;
    }
    
    public static double getDouble(XAttribute a, double defaultVal = 0.0)
    {
        // The default is turned into text and then parsed back; where that text doesn't read back
        // (a fraction in a comma-decimal culture), the default itself is returned.
        return getDouble(attrstr(a, defaultVal.ToString()), defaultVal);
    }

    public static double getDouble(XElement a, double defaultVal = 0.0)
    {
        return getDouble(estr(a, defaultVal.ToString()), defaultVal);
    }
    
    private static double getDouble(string s, double def)
    {
        double i;
        return (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out i)) ? i : def;
    }

    public static bool getBool(XAttribute a, bool defaultVal = false)
    {
        return getBool(attrstr(a, defaultVal.ToString()), defaultVal);
    }

    public static bool getBool(XElement a, bool defaultVal = false)
    {
        return getBool(estr(a, defaultVal.ToString()), defaultVal);
    }
    
    private static bool getBool(string s, bool def)
    {
        bool i;
        // bool.TryParse accepts only true or false, in any letter case and with surrounding
        // spaces, so text such as 1 or yes yields def.
        return (bool.TryParse(s, out i)) ? i : def;
    }

    public static long getLong(XAttribute a, long defaultVal = 0L)
    {
        return getLong(attrstr(a, defaultVal.ToString()), defaultVal);
    }
    
    public static long getLong(XElement a, long defaultVal = 0L)
    {
        return getLong(estr(a, defaultVal.ToString()), defaultVal);
    }
    
    private static long getLong(string s, long def)
    {
        long i;
        return (long.TryParse(s, out i)) ? i : def;
    }

    public static string getString(this XAttribute a, string defaultVal = "")
    {
        // A present but empty attribute or element returns an empty string, not the default. For
        // an element, Value is the joined text of all its descendants.
        return attrstr(a, defaultVal);
    }
    
    public static string getString(this XElement e, string defaultVal = "")
    {
        return estr(e, defaultVal);
    }

    public static Colori getColor(this XAttribute a, string fallback = "#ffffff")
    {
        // A missing node passes the fallback text to Colori.fromHTML; a present node's text goes
        // there as it is.
        return colorFromString(attrstr(a, fallback));
    }

    public static Colori getColor(this XElement a, string fallback = "#ffffff")
    {
        return colorFromString(estr(a, fallback));
    }

    public static Colori colorFromString(string s)
    {
        return Colori.fromHTML(s);
    }
    
    private static string attrstr(XAttribute a, string def) { return a?.Value ?? def; }
    private static string estr(XElement e, string def) { return e?.Value ?? def; }
}
