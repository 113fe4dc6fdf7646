/*
 * Wraps a child view controller so it can be shown in a popup frame whose padding, border and
 * minimum size are kept as keyed values. Dismissal runs both ways: the child's didDismiss event
 * dismisses the container, and dismissing the container dismisses the child unless the child
 * started it. The presentation parameters are the child's, overlaid with the container's own. The
 * static popup helper builds a container and opens it at the mouse.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;

namespace CALTADEX.UIKit
{
    public sealed class TLPopupContentContainerViewController : TLViewController
    {
        /// <summary>
        /// Set when the child's dismissal started this one, so the container does not dismiss the
        /// child a second time.
        /// </summary>
        bool _dismissingViaChild;

        public TLPopupContentContainerViewController(TLViewController child)
        {
            childViewController = child;
            childViewController.didDismiss += new EventHandler(onChildDidDismiss);
            // Starts empty because parametersForPresentation iterates it with no null check, so it
            // must stay non-null.
            presentationParameters = new Dictionary<DependencyProperty, object>();
        }

        void onChildDidDismiss(object sender, EventArgs e)
        {
            _dismissingViaChild = true;
            dismiss();
        }

        public override void viewController_didDismiss()
        {
            // Skipped when the flag is set, because the child is already dismissing.
            if (childViewController != null && !_dismissingViaChild)
            {
                childViewController.dismiss();
            }

            base.viewController_didDismiss();
        }

        public override FrameworkElement loadView()
        {
            return new TLPopupContentContainerView(this);
        }

        public TLViewController childViewController { get; private set; }

        public Thickness padding
        {
            // Falls back to a zero thickness when no value is stored under the key;
            // borderThickness, minWidth and minHeight fall back to zero the same way.
            get { return valueForKey<Thickness>("padding") ?? new Thickness(0); }
            set { this["padding"] = value; }
        }

        public Brush borderBrush
        {
            get { return objectForKey<Brush>("borderBrush"); }
            set { this["borderBrush"] = value; }
        }

        public Thickness borderThickness
        {
            get { return valueForKey<Thickness>("borderThickness") ?? new Thickness(0); }
            set { this["borderThickness"] = value; }
        }

        public double minWidth
        {
            get { return valueForKey<double>("minWidth") ?? 0d; }
            set { this["minWidth"] = value; }
        }

        public double minHeight
        {
            get { return valueForKey<double>("minHeight") ?? 0d; }
            set { this["minHeight"] = value; }
        }

        public Dictionary<DependencyProperty, object> presentationParameters { get; set; }

        public override Dictionary<DependencyProperty, object> parametersForPresentation(string presentationType)
        {
            var parameters = childViewController.parametersForPresentation(presentationType);

            // A child that returns null still gets a fresh dictionary, so the container's entries
            // can be added to it.
            if (parameters == null)
            {
                parameters = new Dictionary<DependencyProperty, object>();
            }

            // The container's entries win. If the child maps a property to 4 and
            // presentationParameters maps it to 8, the result holds 8.
            foreach (var pair in presentationParameters)
            {
                parameters[pair.Key] = pair.Value;
            }

            return parameters;
        }

        public static void popup(TLViewController v, Thickness framePadding, Brush frameBorderBrush, Thickness frameBorderThickness)
        {
            var popup = TLViewControllerPresenter.popup(
                new TLPopupContentContainerViewController(v) { padding = framePadding, borderBrush = frameBorderBrush, borderThickness = frameBorderThickness },
                PlacementMode.Mouse
                );
            // Opens the returned popup at the mouse pointer.
            popup.Placement = PlacementMode.Mouse;
            popup.IsOpen = true;
        }
    }
}
