/*
 * Wraps a view-building delegate as a controller. loadView calls the delegate, and a null result
 * makes the base view getter throw.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CALTADEX.UIKit {
    public class TLViewControllerBodge : TLViewController {
        public Func<FrameworkElement> makefunc { get; private set; }
        public override FrameworkElement loadView() {
            return makefunc();
        }

        public TLViewControllerBodge( Func<FrameworkElement> makerfunc ) {
            makefunc = makerfunc;
        }
    }
}
