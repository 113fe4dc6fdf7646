/*
 * Extension helpers over sequences and collections for grouping, shuffling, searching, mapping,
 * filtering, concatenating and set-style tests. Many of them treat a null source as empty. Several
 * are iterators, so their null checks and the reads of their source happen only when the result is
 * enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.Kit
{
	public static class TLEXT_Enumerable
	{
		/// <summary>
		/// Shared by randomise when the caller passes no generator.
		/// </summary>
		public static Random def_random = new Random();

		/// <summary>
		/// Yields arrays of blocksize items in order, then any leftover as a shorter last array:
		/// seven items with blocksize 3 give [a,b,c], [d,e,f], [g]. A blocksize of zero or less
		/// never equals the count, so every item comes out in one final array.
		/// </summary>
		public static IEnumerable<T[]> partition<T>( this IEnumerable<T> collection, int blocksize )
		{
			var list = new List<T>();
			foreach ( T x in collection )
			{
				list.Add( x );
				if ( list.Count == blocksize )
				{
					yield return list.ToArray();
					list.Clear();
				}
			}
			if ( list.Count > 0 )
				yield return list.ToArray();
		}

		public static IEnumerable<T> flatten<T>( this IEnumerable<IEnumerable<T>> nested )
		{
			foreach ( var sublist in nested )
				foreach ( T x in sublist )
					yield return x;
		}

		/// <summary>
		/// A null value gives an empty array rather than an array holding null.
		/// </summary>
		public static T[] as_array<T>(this T t)
		{
			if (t != null)
				return new T[] { t };
			else return new T[0];
		}

		/// <summary>
		/// Fisher–Yates shuffle on a copy, so the input is left as it was. Each position i takes an
		/// item picked from i to the end. With three items, i runs through 0 and 1 only, because
		/// the last slot has nothing left to swap with.
		/// </summary>
		public static T[] randomise<T>( this IEnumerable<T> sequence, Random random = null )
		{
			random = random ?? def_random;

			T[] all = sequence.ToArray();

			for ( int i = 0; i < all.Length - 1; i++ )
			{
				int j = random.Next( i, all.Length );
				if ( j != i )
				{
					T temp = all[i];
					all[i] = all[j];
					all[j] = temp;
				}
			}
			return all;
		}

		// Returns the first object which meets the criteria, or null
		public static T first_obj<T>( this IEnumerable<T> coll, Func<T, bool> test = null ) where T : class
		{
			if ( coll == null )
				return null;
			// With no test, FirstOrDefault returns the first item, which may itself be null.
			if ( test == null )
				return coll.FirstOrDefault();
			else foreach ( T c in coll )
					if ( test( c ) )
						return c;
			return null;
		}

		// Returns the first value which meets the criteria, or null
		public static T? first_val<T>( this IEnumerable<T> coll, Func<T, bool> test )
			where T : struct
		{
			foreach ( T c in coll )
				if ( test( c ) )
					return c;
			return null;
		}

		// Returns the last value which meets the criteria, or null
		public static T? last_val<T>( this IEnumerable<T> coll, Func<T, bool> test )
			where T : struct
		{
			// The whole sequence is scanned, so the last match wins.
			T? result = null;
			foreach ( T c in coll )
				if ( test( c ) )
					result = c;
			return result;
		}

		// Returns the index of first object which meets the criteria, or -1
		public static int indexOf<T>( this IEnumerable<T> coll, Func<T, bool> test )
		{
			int index = 0;
			foreach ( T c in coll )
			{
				if ( test( c ) )
					return index;
				++index;
			}
			return -1;
		}

		// Returns the index of first object which meets the criteria, or null
		public static int? indexOfOrNull<T>( this IEnumerable<T> coll, Func<T, bool> test )
		{
			int index = 0;
			foreach ( T c in coll )
			{
				if ( test( c ) )
					return index;
				++index;
			}
			return null;
		}

		public static IEnumerable<T> except_index<T>( this IEnumerable<T> tis, int exclude_index )
		{
			int i = 0;

			// Every item is counted, so an exclude_index out of range leaves the sequence whole.
			using var e = tis.GetEnumerator();

			while ( e.MoveNext() )
			{
				if ( i != exclude_index)
					yield return e.Current;
				++i;
			}
		}

		public static IEnumerable<T> flatten<T>( this T[][] x )
		{
			foreach ( T[] vs in x )
				foreach ( T v in vs )
					yield return v;
		}

		/// <summary>
		/// A null array gives an empty result, and unlike the IEnumerable overload this runs f on
		/// every item at once.
		/// </summary>
		public static U[] map<T, U>( this T[] coll, Func<T, U> f )
		{
			if ( coll == null )
				return new U[0];
			return coll.Select( i => f( i ) ).ToArray();
		}

		/// <summary>
		/// f gets the zero-based position first, then the item.
		/// </summary>
		public static IEnumerable<U> mapi<T, U>( this IEnumerable<T> coll, Func<int, T, U> f )
		{
			if ( coll == null )
				return new U[0];
			return coll.Select( ( x, i ) => f( i, x ) );
		}

		public static IEnumerable<U> map<T, U>( this IEnumerable<T> coll, Func<T, U> f )
		{
			if ( coll == null )
				return new U[0];
			return coll.Select( f );
		}

		public static IEnumerable<T> filter<T>( this IEnumerable<T> coll, Func<T, bool> predicate )
		{
			if ( coll != null )
				foreach ( T x in coll )
					if ( predicate( x ) )
						yield return x;
		}

		public static IEnumerable<T> filteri<T>( this IEnumerable<T> coll, Func<int, T, bool> predicate )
		{
			if ( coll != null )
			{
				int i = 0;
				foreach ( T x in coll )
					if ( predicate( i++, x ) )
						yield return x;
			}
		}

		public static T[] array<T>( this IEnumerable<T> coll )
		{
			if ( coll != null )
				return coll.ToArray();

			return new T[0];
		}

		public static IEnumerable<T> withoutIndex<T>( this IEnumerable<T> t, int index )
		{
			int i = 0;
			foreach ( T x in t )
				if ( i++ != index )
					yield return x;
		}

		public static bool contains<T>( this IEnumerable<T> coll, Func<T, bool> test )
		{
			foreach ( T c in coll )
				if ( test( c ) )
					return true;
			return false;
		}

		public static bool contains_each<T>( this IEnumerable<T> items, T a, T b )
		{
			// Each Contains scans items again, so a lazy source can be enumerated twice.
			return items.Contains( a ) && items.Contains( b );
		}

		public static bool contains_any<T>( this IEnumerable<T> items, IEnumerable<T> subset )
		{
			foreach ( T item in items )
				if ( subset.Contains( item ) )
					return true;
			return false;
		}

		public static IEnumerable<T> concat<T>( this IEnumerable<T> list, T? t )
			where T : struct
		{
			foreach ( T x in list )
				yield return x;
			if ( t.HasValue )
				yield return t.Value;
		}

		/// <summary>
		/// A null list counts as empty, and a null t is not appended.
		/// </summary>
		public static IEnumerable<T> concat<T>( this IEnumerable<T> list, T t )
		{
			if ( list == null )
			{
				if ( t != null )
					yield return t;
			}
			else
			{
				foreach ( T x in list )
					yield return x;
				if ( t != null )
					yield return t;
			}
		}

		public static IEnumerable<T> concat<T>( this T t, IEnumerable<T> list )
		{
			if ( t != null )
				yield return t;
			if ( list != null )
				foreach ( T x in list )
					yield return x;
		}

		public static IEnumerable<T> concat<T>( this IEnumerable<T> list, IEnumerable<T> ts )
		{
			if ( list != null )
				foreach ( T x in list )
					yield return x;
			if ( ts != null )
				foreach ( T x in ts )
					yield return x;
		}

		public static IEnumerable<T> union<T>( this IEnumerable<T> list, IEnumerable<T> otherList, Func<T, T, bool> equalityTest )
		{
			// The comparer gives every item the same hash, so Union relies on equalityTest alone
			// to find duplicates. It keeps first occurrences and also drops duplicates within
			// list.
			return list.Union( otherList, new TLEqualityComparer<T>( equalityTest ) );
		}

		public static void remove_if<T>( this ICollection<T> collection, Func<T, bool> where )
		{
			if ( collection == null || where == null )
				return;
			remove( collection, collection.Where( where ) );
		}

		//A version of the collection "Remove" function that takes IEnumerable<>
		public static void remove<T>( this ICollection<T> collection, IEnumerable<T> thingsToRemove )
		{
			// The ToArray snapshot is needed when thingsToRemove is a query over the collection
			// itself, as remove_if passes. Removing from a List while that query walks it would
			// throw.
			foreach ( var y in thingsToRemove.ToArray() )
				collection.Remove( y );
		}

		public static bool contains_all_objects<T>( this IEnumerable<T> a, IEnumerable<T> b ) where T : class
		{
			foreach ( T x in b )
				if ( !a.Contains( x ) )
					return false;
			return true;
		}

		public static bool contains_all<T>( this IEnumerable<T> a, IEnumerable<T> b ) where T : IEquatable<T>
		{
			foreach ( T x in b )
				if ( !a.Contains( x ) )
					return false;
			return true;
		}

		public static IEnumerable<T> except<T>( this IEnumerable<T> collection, T thingToRemove ) where T : class
		{
			// For reference types != compares identity, so only that exact object is dropped and
			// an equal copy is kept.
			foreach ( var x in collection )
				if ( x != thingToRemove )
					yield return x;
		}

		public static IEnumerable<T> except<T>( this IEnumerable<T> collection, IEnumerable<T> thingToRemove ) where T : class
		{
			if ( collection == null )
				return new T[0];
			// Enumerable.Except also removes duplicates within collection and uses default
			// equality.
			return collection.Except( thingToRemove );
		}

		//A version of the collection "Add" function that takes IEnumerable<>
		public static void add_many<T>( this ICollection<T> collection, IEnumerable<T> thingsToAdd )
		{
			foreach ( T x in thingsToAdd )
				collection.Add( x );
		}

		public static bool is_null_or_empty<T>( this IEnumerable<T> c )
		{
			if ( c == null )
				return true;
			// At most one item is read, so a lazy source is not walked to its end.
			using ( var e = c.GetEnumerator() )
				return !e.MoveNext();
		}

		public static int count<T>( this IEnumerable<T> c )
		{
			if ( c != null )
				return c.Count();
			return 0;
		}
		public static TOut reduce<TOut, T>( this IEnumerable<T> c, TOut seed, Func<TOut, T, TOut> f )
		{
			if ( c != null )
				foreach ( T t in c )
					seed = f( seed, t );
			return seed;
		}

		public static T reduce<T>( this IEnumerable<T> c, Func<T, T, T> f )
		{
			if ( c == null )
				return default;
			// An empty sequence makes First throw, while a null one returns default.
			var ret = c.First();
			foreach ( var x in c.Skip( 1 ) )
				ret = f( ret, x );
			return ret;
		}

		public static T? firstOrNull<T>( this IEnumerable<T> c ) where T : struct
		{
			// Count walks the whole sequence before First reads it again.
			if ( c.Count() == 0 )
				return null;
			return c.First();
		}

		public static T? firstOrNull<T>( this IEnumerable<T> c, Func<T, bool> predicate )
			where T : struct
		{
			foreach ( T t in c )
				if ( predicate( t ) )
					return t;
			return null;
		}
	}

	/// <summary>
	/// Pass a predicate to this object to create a new equality comparer
	/// </summary>
	public sealed class TLEqualityComparer<T> : IEqualityComparer<T>
	{
		Func<T, T, bool> _f;

		public TLEqualityComparer( Func<T, T, bool> f )
		{
			_f = f;
		}

		public bool Equals( T x, T y ) { return _f( x, y ); }

		/// <summary>
		/// Every value gets the delegate's hash, so hashed collections put all items in one bucket
		/// and compare each pair with Equals.
		/// </summary>
		public int GetHashCode( T obj )
		{
			return _f.GetHashCode();
		}
	}
}
