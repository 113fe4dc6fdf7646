/*
 * Placeholder controller whose view is a Border holding a TextBlock that reads "[...]".
 */
using System.Windows;
using System.Windows.Controls;

namespace CALTADEX.UIKit {
    public class TLViewControllerNull : TLViewController {
        public override FrameworkElement loadView() {
            return new Border { Child = new TextBlock { Text = "[...]" } };
        }
    }
}
