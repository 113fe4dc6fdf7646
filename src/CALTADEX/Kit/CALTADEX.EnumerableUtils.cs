using System.Collections.Generic;

namespace CALTADEX.Kit
{
	public static class TLArray
	{
		//Passes an arbitrary collection of objects and items, 
		//returns an enumerable of the items contained within the items and collections that are objects of type T
		public static IEnumerable<T> flatten<T>( params object[] items ) where T : class
		{
			foreach ( var x in items )
			{
				// An object that is both T and IEnumerable<T> is yielded whole. Objects that are
				// neither are skipped silently.
				if ( x is T )
					yield return x as T;
				else if ( x is IEnumerable<T> )
					foreach ( T y in x as IEnumerable<T> )
						yield return y;
			}
		}
	}

}
