/*
 * Single-rule tests that a password policy can combine: a mix of cases, presence of a symbol, and
 * a minimum length.
 */
using System;
using System.Linq;

namespace CALTADEX.CALVORIX
{
  public static class PasswordChecks
  {
    /// <summary>
    /// Only these symbols count. Digits, space, '-', '_', '+' and '=' do not, so "Ab-1" contains no
    /// listed symbol.
    /// </summary>
    public static readonly string nonAlphaCharacters = "!@#$%^&*()[]{}\\/?<>,.|~";
    public static bool mixedCase(string s)
    {
      return s.Any(uppercase) && s.Any(lowercase);
    }

    public static bool containsNonAlphaNumerics(string s)
    {
      return s.Any(nonalpha);
    }

    public static bool lengthAtLeast(string s, long len)
    {
      // Length counts UTF-16 code units, not displayed characters.
      return s.Length >= len;
    }

    /// <summary>
    /// Only ASCII letters count, so accented letters satisfy neither case test.
    /// </summary>
    static bool uppercase(char c)
    {
      return (c >= 'A' && c <= 'Z');
    }

    static bool lowercase(char c)
    {
      return (c >= 'a' && c <= 'z');
    }

    static bool nonalpha(char c)
    {
      return nonAlphaCharacters.IndexOf(c) >= 0;
    }
  }
}
