/*
 * Base for controllers that build one WPF view lazily and bind its Visibility and Opacity to their
 * own keyed values. Reading view calls the subclass's loadView, sets the controller as DataContext
 * and raises viewDidLoad. Unloading that view drops the cache, so the next read builds a new view.
 * Closing goes through dismiss, which runs the close action that a presenter installs.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.ComponentModel;
using System.Collections.Generic;
using CALTADEX.Kit;

namespace CALTADEX.UIKit {
    public abstract class TLViewController : TLDict {
        FrameworkElement _view;
		object _header;

		public object header {
			get {
				// With no header set, this falls back to the runtime type name, so a subclass
				// named FooController shows "FooController".
				return _header ?? this.GetType().Name;
			}

			set {
				_header = value;
				emit( new[] { "header", "headerString" } );
			}
		}

		public string headerString {
			get {
				// Null when header holds a non-string, such as another controller. The default
				// type name is a string, so it is returned here.
				return header as string;
			}
		}

		public TLViewController headerViewController {
			get {
				return _header as TLViewController;
			}
		}

		public abstract FrameworkElement loadView();

		#region life cycle

		public class PremountEventArgs : EventArgs {
			public PremountEventArgs( object ui ) {
				this.ui = ui;
			}

			public object ui { get; private set; }
		}

		public event EventHandler<PremountEventArgs> on_premount;
		public void premount( object ui ) {
			if ( on_premount != null )
				on_premount( this, new PremountEventArgs( ui ) );
		}

		public FrameworkElement view { 
            get {
                // makeView throws if _view is already set, so this null check is what limits it to
                // one call per cached view.
                if ( _view == null ) {
                    _view = makeView();
                    // Memory management
                    _view.Unloaded += ( _, __ ) => { _view = null; };
                }

                return _view; 
            } 
        }
		public bool gotView {
			get {
				return _view != null;
			}
		}

		public event EventHandler viewDidLoad;
		FrameworkElement makeView() {
			if ( _view != null )
				throw new NotSupportedException( "don't call makeView more than once" );
			// The field is stored before the null check, so when loadView returns null it stays
			// null and a later read of view tries again.
			_view = loadView();
			if ( _view == null )
				throw new NotSupportedException( "loadView must set this.view" );
			_view.DataContext = this;
			_view.SetBinding( UIElement.VisibilityProperty, new Binding( "visible" ) { Source = this, Converter = Converter.TrueVisible } );
			_view.SetBinding( UIElement.OpacityProperty, new Binding( "opacity" ) { Source = this } );
			if ( viewDidLoad != null )
				viewDidLoad( this, EventArgs.Empty );
			return _view;
		}

		#endregion

		public bool visible {
			get {
				return valueForKey<bool>( "visible" ) ?? true;
			}

			set {
				this[ "visible" ] = value;
			}
		}

		public double opacity {
			get {
				return valueForKey<double>( "opacity" ) ?? 1.0;
			}

			set {
				this[ "opacity" ] = value;
			}
		}
		
		public virtual Dictionary<DependencyProperty, object> parametersForPresentation( string presentationType ) {
			return new Dictionary<DependencyProperty, object>();
		}

        internal Action __presenter_dismissaction {
            get {
                return objectForKey<Action>( "__presenter_dismissaction" );
            }
            set {
                this[ "__presenter_dismissaction" ] = value;
            }
        }

        public void dismiss() {
            var cancelargs = new CancelEventArgs();
            viewController_willDismiss( cancelargs );
            // If a willDismiss override sets Cancel, dismiss stops here: no action runs and no
            // didDismiss is sent.
            if ( cancelargs.Cancel )
                return;

            if ( __presenter_dismissaction != null ) {
                __presenter_dismissaction();
                // The action is cleared after it runs, so a second dismiss skips it but still
                // sends didDismiss.
                __presenter_dismissaction = null;
            }

            __sendDidDismiss();
        }

        internal void __sendDidDismiss() {
            viewController_didDismiss();
            if ( didDismiss != null )
                didDismiss(this, EventArgs.Empty);
        }

        public virtual void viewController_didDismiss() {
        }

		public virtual void viewController_willDismiss( CancelEventArgs e ) {
		}

		public event EventHandler didDismiss;

		public TLViewController() {
			visible = true;
			opacity = 1;
		}
    }
}
