/*
 * TLComparer adapts a delegate to IComparer. TLObservableCollection wraps a List<T> and raises
 * CollectionChanged and a PropertyChanged for "Count" after changes, so bound views refresh. Reads
 * go straight to the inner list, and each change updates the list first and then calls the emit
 * helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CALTADEX.Kit
{
	public sealed class TLComparer<T> : IComparer<T>
	{
		Func<T, T, int> _f;

		public TLComparer( Func<T, T, int> f ) { _f = f; }

		/// <summary>
		/// Returns the delegate's result: negative, zero or positive as x sorts before, equal to or
		/// after y.
		/// </summary>
		public int Compare( T x, T y ) { return _f( x, y ); }
	}

	/// <summary>
	/// A list that raises collection and Count notifications for WPF binding. Insert, the indexer
	/// setter and the range changes raise Reset; the indexer setter does not raise Count.
	/// </summary>
	public class TLObservableCollection<T> : IList<T>, INotifyCollectionChanged, INotifyPropertyChanged
	{
		/// <summary>
		/// Handlers always see this list already changed when an event fires.
		/// </summary>
		List<T> _list = new List<T>();

		public event NotifyCollectionChangedEventHandler CollectionChanged;
		public event PropertyChangedEventHandler PropertyChanged;

		public TLObservableCollection()
		{
			_list = new List<T>();
		}

		public TLObservableCollection( IEnumerable<T> initialItems )
		{
			_list = new List<T>( initialItems );
		}

		public int IndexOf( T item )
		{
			return _list.IndexOf( item );
		}

		public void Insert( int index, T item )
		{
			_list.Insert( index, item );
			emit( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
			emit( "Count" );
		}
		void emit( NotifyCollectionChangedEventArgs e )
		{
			CollectionChanged?.Invoke( this, e );
		}
		void emit( string prop )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( prop ) );
		}

		public void RemoveAt( int index )
		{
			// The item is read before removal because a Remove event must carry the removed item
			// and its old index.
			var o = _list[index];
			_list.RemoveAt( index );
			emit( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Remove, o, index ) );
			emit( "Count" );
		}

		public T this[int index]
		{
			get { return _list[index]; }
			set
			{
				_list[index] = value;
				emit( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
			}
		}

		public void Add( T item )
		{
			_list.Add( item );
			emit( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Add, item ) );
			emit( "Count" );
		}

		public void AddRange( IEnumerable<T> items )
		{
			_list.AddRange( items );
			// WPF views take one item to an Add event, so several come as a Reset.
			emit( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
			emit( "Count" );
		}

		public void RemoveRange( IEnumerable<T> todelete )
		{
			// Removes the first equal match of each item in todelete and skips items that are not
			// present.
			_list.remove( todelete );
			emit( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
			emit( "Count" );
		}

		public void Clear()
		{
			_list.Clear();
			emit( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
			emit( "Count" );
		}

		public bool Contains( T item )
		{
			return _list.Contains( item );
		}

		public void CopyTo( T[] array, int arrayIndex )
		{
			_list.CopyTo( array, arrayIndex );
		}

		public int Count
		{
			get { return _list.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove( T item )
		{
			int index = _list.IndexOf( item );
			if ( index >= 0 )
			{
				RemoveAt( index );
				emit( "Count" );
				return true;
			}
			return false;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		public void ReplaceAll( IEnumerable<T> sels )
		{
			// The inner list is cleared without an event, so the Reset from AddRange is the only
			// collection event for the whole swap.
			_list.Clear();
			AddRange( sels );
			emit( "Count" );
		}

		/// <summary>
		/// Raises Reset and Count without changing anything, so views rebuild from the current
		/// items, for example after items changed in place.
		/// </summary>
		public void forceNotify()
		{
			emit( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
			emit( "Count" );

		}
	}
}
