/*
 * Code-behind for the popup container's view: it stores the controller and makes it the data
 * context before loading the XAML, so the markup's bindings resolve against the controller.
 */
using System.Windows;
using System.Windows.Controls;

namespace CALTADEX.UIKit
{
    /// <summary>
    /// Interaction logic for TLPopupContentContainer.xaml
    /// </summary>
    public partial class TLPopupContentContainerView : UserControl
    {
        public TLPopupContentContainerView(TLPopupContentContainerViewController controller)
        {
            c = controller;
            this.DataContext = c;
            InitializeComponent();
        }

        public TLPopupContentContainerViewController c { get; private set; }
    }
}
