/*
 * Runs an action when a named property changes. on filters PropertyChanged by name, bind does the
 * same and then runs the action once immediately, and off removes handlers returned by either.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CALTADEX.Kit
{
	public static class TLEXT_INotifyPropertyChanged
	{
		public static PropertyChangedEventHandler on( this INotifyPropertyChanged self, string propertyName, Action action )
		{
			PropertyChangedEventHandler h = new PropertyChangedEventHandler( ( _, e ) => { if ( e.PropertyName == propertyName ) action(); } );
			self.PropertyChanged += h;
			// The lambda can't be unsubscribed by name, so the handler is returned for passing to
			// off.
			return h;
		}

		public static PropertyChangedEventHandler[] on( this INotifyPropertyChanged self, string[] propertyNames, Action action )
		{
			return propertyNames.map( n => self.on( n, action ) );
		}

		public static PropertyChangedEventHandler bind( this INotifyPropertyChanged self, string propertyName, Action action )
		{
			PropertyChangedEventHandler h = self.on( propertyName, action );
			action();
			return h;
		}

		public static PropertyChangedEventHandler[] bind( this INotifyPropertyChanged self, IEnumerable<string> propertyNames, Action action )
		{
			// array() forces the lazy map, so every handler is subscribed before action runs.
			// Without it nothing would be subscribed until the result was enumerated.
			var h = propertyNames.map( n => self.on( n, action ) ).array();
			action();
			return h;
		}

		public static void off( this INotifyPropertyChanged self, PropertyChangedEventHandler h )
		{
			self.PropertyChanged -= h;
		}

		public static void off( this INotifyPropertyChanged self, IEnumerable<PropertyChangedEventHandler> h )
		{
			foreach ( var hh in h )
				self.off( hh );
		}
	}

}
