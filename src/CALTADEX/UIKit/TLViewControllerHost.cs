/*
 * A Decorator that shows a controller's view as its single child, with the controller given either
 * directly or through a getter delegate. Each change dismisses the previous controller, whose
 * embed action clears the child, and then embeds the new one. Unloading the host dismisses the
 * directly set controller.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CALTADEX.UIKit {
    public class TLViewControllerHost : Decorator {
        public static readonly DependencyProperty viewControlerProperty =
            DependencyProperty.Register( "viewController", typeof( TLViewController ), typeof( TLViewControllerHost ), new FrameworkPropertyMetadata( viewControllerDidChange ) );

        public TLViewController viewController {
            get {
                return GetValue( viewControlerProperty ) as TLViewController;
            }
            set {
                SetValue( viewControlerProperty, value );
            }
        }

        static void viewControllerDidChange( DependencyObject s, DependencyPropertyChangedEventArgs e ) {
            var host = s as TLViewControllerHost;

            // The old controller is dismissed before the new one is embedded, so its action's
            // Child = null cannot remove the newly placed view.
            if ( e.OldValue != null )
                ( (TLViewController)e.OldValue ).dismiss();

            if ( e.NewValue != null )
                TLViewControllerPresenter.embed( (TLViewController)e.NewValue, host );
        }

        public static readonly DependencyProperty viewControllerGetterProperty =
            DependencyProperty.Register( "viewControllerGetter", typeof( Func<TLViewController> ), typeof( TLViewControllerHost ), new FrameworkPropertyMetadata( viewControllerGetterDidChange ) );

        public Func<TLViewController> viewControllerGetter {
            get {
                return GetValue( viewControllerGetterProperty ) as Func<TLViewController>;
            }
            set {
                SetValue( viewControllerGetterProperty, value );
            }
        }

        static void viewControllerGetterDidChange( DependencyObject s, DependencyPropertyChangedEventArgs e ) {
            var host = s as TLViewControllerHost;

            // The old value is a getter delegate, not a controller: the controller it gives is
            // the one dismissed.
            if ( e.OldValue != null )
                ( (Func<TLViewController>)e.OldValue )().dismiss();

            if ( e.NewValue != null )
                TLViewControllerPresenter.embed( ( (Func<TLViewController>)e.NewValue )(), host );
        }
		
		public TLViewControllerHost() {
			// Only the viewController property is checked, so a controller supplied through
			// viewControllerGetter is not dismissed on unload.
			Unloaded += ( _, __ ) => {
				if ( viewController != null ) 
					viewController.dismiss();
			};
		}
    }
}
