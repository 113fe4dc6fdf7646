/*
 * Clamps a value to the range 0 to 1: -3 gives 0, 0.4 stays, and 7 gives 1, so integers always end
 * up as 0 or 1.
 */
using System;
using System.Linq;
using System.Windows;

namespace CALTADEX.Kit
{
	public static class TLEXT_Numbers
	{
		public static int clamp01( this int x )
		{
			return Math.Max( 0, Math.Min( 1, x ) );
		}

		public static long clamp01( this long x )
		{
			return Math.Max( 0, Math.Min( 1, x ) );
		}

		public static double clamp01( this double x )
		{
			return Math.Max( 0, Math.Min( 1, x ) );
		}

	}
}
