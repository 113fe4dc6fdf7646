/*
 * Shows a controller's view as a window, a modal dialog, an embedded Decorator child or a Popup.
 * Each route applies the controller's parametersForPresentation values to the host, calls
 * premount, and stores the action that dismiss later runs to close it. Both window routes go
 * through makeWindow, which connects Closing to willDismiss and Closed to didDismiss.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;

namespace CALTADEX.UIKit {
    public static class TLViewControllerPresenter {
        public const string ps_show = "show";
        public const string ps_modal = "modal";
        public const string ps_embed = "embed";
        public const string ps_popup = "popup";

        public static Window present( TLViewController viewcontroller, Window owner, Dictionary<DependencyProperty, object> additionalParams = null ) {
            var w = makeWindow( viewcontroller, owner, additionalParams );

            viewcontroller.__presenter_dismissaction = () => {
                // The dismiss action tags the window with a marker so that Closed skips
                // didDismiss, which dismiss sends itself. willDismiss still runs twice on this
                // path: once in dismiss and again from the Closing event.
                w.Tag = "HACKavoidInfiniteLoop";
                w.Close();
            };

            w.Show();

            return w;
        }

        public static Window windowForViewController( TLViewController viewcontroller, Dictionary<DependencyProperty, object> additionalParams = null ) {
            var w = makeWindow( viewcontroller, null, additionalParams );

            viewcontroller.__presenter_dismissaction = () => {
                w.Tag = "HACKavoidInfiniteLoop";
                // Setting DialogResult closes a window that was opened with ShowDialog. The window
                // is returned unshown, for the caller to open.
                w.DialogResult = false;
            };

            return w;
        }

        public static bool presentModal( TLViewController viewcontroller, Window owner, Dictionary<DependencyProperty, object> additionalParams = null ) {
            var w = makeWindow( viewcontroller, owner, additionalParams );

            viewcontroller.__presenter_dismissaction = () => {
                w.Tag = "HACKavoidInfiniteLoop";
                w.DialogResult = false;
            };

            w.ShowDialog();

            // The result comes from the controller's "dialogresult" key, not from the window's
            // DialogResult. A missing or non-bool value gives false.
            return ( viewcontroller[ "dialogresult" ] as bool? ) ?? false;
        }
        
        static Window makeWindow( TLViewController viewcontroller, Window owner, Dictionary<DependencyProperty, object> additionalParams = null ) {
            Window w;
            var view = viewcontroller.view;
            // A view that is already a Window is used as it is, without the owner, title, start
            // position or Tag set below.
            if ( view is Window )
                w = (Window)view;
            else {
                w = new Window {
                    Tag = viewcontroller,
                    Owner = owner,

                    UseLayoutRounding = true,

                    WindowStartupLocation = WindowStartupLocation.CenterScreen,

                    Title = viewcontroller.headerString,
                };
                w.Content = view;
            }

            // The size limits are copied so the window cannot be resized beyond what the view
            // allows.
            w.MaxWidth = view.MaxWidth;
            w.MaxHeight = view.MaxHeight;
            w.MinWidth = view.MinWidth;
            w.MinHeight = view.MinHeight;

            applyOptions( viewcontroller.parametersForPresentation( ps_show ), w );
            
            if ( additionalParams != null ) {
                // These are applied after the show parameters, so a property set in both takes the
                // additionalParams value.
                applyOptions( additionalParams, w );
            }

            w.Closed += ( s, e ) => {
                // When the user closes a wrapped window, its Tag is still the controller rather
                // than the marker string, so didDismiss is sent.
                if ( w.Tag as string != "HACKavoidInfiniteLoop" )
                    viewcontroller.__sendDidDismiss();
            };
            w.Closing += ( s, e ) => {
                viewcontroller.viewController_willDismiss(e);
            };
            viewcontroller.PropertyChanged += ( _, e ) => {
                if ( e.PropertyName == "header" )
                    w.Title = viewcontroller.headerString;
            };

            viewcontroller.premount( w );

            return w;
        }

        public static void embed( TLViewController vc, Decorator parent ) {
            applyOptions( vc.parametersForPresentation( ps_embed ), parent );

			var view = vc.view;
				
			// An element can have only one parent at a time, so a view still inside another
			// Decorator is removed from it first. Other parent types are not handled.
			var parentDecorator = VisualTreeHelper.GetParent( view ) as Decorator;
			if ( parentDecorator != null )
				parentDecorator.Child = null;
				
			vc.premount( view );

            parent.Child = view;

            vc.__presenter_dismissaction = () => {
                parent.Child = null;
            };
        }
		
		static Popup _popup( TLViewController vc, bool initiallyOpen, PlacementMode placement, UIElement placementTarget ) {
			var p = new Popup {
				AllowsTransparency = true,
				StaysOpen = false
			};
			
			applyOptions( vc.parametersForPresentation( ps_popup ), p );
			
			// Unlike makeWindow, premount receives the view rather than the Popup. Both reads of
			// view return the same cached element.
			vc.premount( vc.view );
			p.Child = vc.view;
			
			p.IsOpen = initiallyOpen;
			p.Placement = placement;
			p.PlacementTarget = placementTarget;
			// StaysOpen is set again after applyOptions, so a StaysOpen value from the popup
			// parameters is overridden to false.
			p.StaysOpen = false;
			
			vc.__presenter_dismissaction = () => {
				p.IsOpen = false;
			};
				
			return p;
		}
		
		public static Popup popupUnopened( TLViewController vc, PlacementMode placement = PlacementMode.Mouse ) {
			return _popup( vc, false, placement, null );
		}

        public static Popup popup( TLViewController vc, PlacementMode placement = PlacementMode.Mouse, UIElement placementTarget = null ) {
			return _popup( vc, true, placement, placementTarget );
		}

        static void applyOptions( Dictionary<DependencyProperty, object> options, DependencyObject target ) {
            if ( options != null ) {
                foreach ( var option in options ) {
                    target.SetValue( option.Key, option.Value );
                }
            }
        }

        internal static bool isWindowPresentation( string presentationType ) {
            // True only for "modal" and "show"; "embed" and "popup" give false.
            return presentationType == ps_modal || presentationType == ps_show;
        }
    }

    public static class TLViewControllerPopupPresenter {
        public static void popup( TLViewController vc, UIElement placementTarget, PlacementMode placementMode, bool staysOpen = true ) {
            // The popup is created closed and opened last, after its target, placement and
            // StaysOpen are set. The Mouse placement passed here is replaced by placementMode.
            var popup = TLViewControllerPresenter.popupUnopened( wrap(vc), PlacementMode.Mouse );
            popup.PlacementTarget = placementTarget;
            popup.Placement = placementMode;
            popup.StaysOpen = staysOpen;
            popup.IsOpen = true;
        }

        public static TLPopupContentContainerViewController wrap( TLViewController c ) {
            return new TLPopupContentContainerViewController( c ) {
                borderBrush = new SolidColorBrush( TLStyle.tlDimSeperatorColor ),
                borderThickness = new Thickness( 1 ),
            };
        }
    }
}
