using System;

namespace CALTADEX.f {
/// <summary>
/// Lenient parsing: failures go to the optional fail callback or return the default, never throw. A
/// null string counts as failure.
/// </summary>
static class parse {
	public static void int32(string s, Action<int> fn, Action<string> fail = null) {
		int val;
		if (int.TryParse(s, out val))
			fn(val);
		else
			fail?.Invoke(s);
		}


	public static int int32(string s, int def) {
		int val;
		if (int.TryParse(s, out val))
			return val;
		return def;
		}


	public static void int64(string s, Action<long> fn, Action<string> fail = null) {
		long val;
		if (long.TryParse(s, out val))
			fn(val);
		else
			fail?.Invoke(s);
		}


	public static long int64(string s, long def) {
		long val;
		if (long.TryParse(s, out val))
			return val;
		return def;
		}


	/// <summary>
	/// float and double parsing follow the current culture, unlike the XmlConvert reads used for
	/// saved files.
	/// </summary>
	public static void real32(string s, Action<float> fn, Action<string> fail = null) {
		float val;
		if (float.TryParse(s, out val))
			fn(val);
		else
			fail?.Invoke(s);
		}


	public static float real32(string s, float def) {
		float val;
		if (float.TryParse(s, out val))
			return val;
		return def;
		}


	public static void real64(string s, Action<double> fn, Action<string> fail = null) {
		double val;
		if (double.TryParse(s, out val))
			fn(val);
		else
			fail?.Invoke(s);
		}


	public static double real64(string s, double def) {
		double val;
		if (double.TryParse(s, out val))
			return val;
		return def;
		}


	public static void boolean(string s, Action<bool> fn, Action<string> fail = null) {
		bool val;
		if (bool.TryParse(s, out val))
			fn(val);
		else
			fail?.Invoke(s);
		}


	public static bool boolean(string s, bool def) {
		bool val;
		if (bool.TryParse(s, out val))
			return val;
		return def;
		}



	/// <summary>
	/// Enum.TryParse also accepts numeric strings, even ones that match no named member.
	/// </summary>
	public static T enumeration<T>(string value, T def) where T : struct {
		if (Enum.TryParse<T>(value, out var val))
			return val;
		return def;
		}
	}
}
