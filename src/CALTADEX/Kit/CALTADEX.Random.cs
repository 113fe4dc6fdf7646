/*
 * Draws from one shared Random. nextInt(10) scales a double in [0,1) by 10 and truncates it,
 * giving 0 to 9.
 */
using System;

namespace CALTADEX.Kit
{
	public static class TLRandom
	{
		public static readonly Random _rand = new Random();

		public static double next() { return _rand.NextDouble(); }

		public static double nextDouble( double maxval ) { return next() * maxval; }
		public static int nextInt( int max ) { return (int)(next() * max); }
	}
}
