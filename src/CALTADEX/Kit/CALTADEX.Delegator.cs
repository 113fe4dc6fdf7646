namespace CALTADEX.Kit
{
	public static class TLEXT_Delegator
	{
		/// <summary>Calls a with the delegate, and does nothing while no delegate is set.</summary>
		public static void toDelegate<T>( this IDelegator<T> d, System.Action<T> a ) where T : class
		{
			if ( d.@delegate != null )
				a( d.@delegate );
		}
	}
}
