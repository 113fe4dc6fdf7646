using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CALTADEX.UIKit
{
    /// <summary>
    /// Interaction logic for TLBusySpinner.xaml
    /// </summary>
    public partial class TLBusySpinner : UserControl
    {
        public TLBusySpinner()
        {
            // Set before InitializeComponent so the brush is in place while the markup loads; a
            // Foreground given in markup or by the caller replaces it.
            Foreground = Brushes.Black;
            InitializeComponent();
        }
    }
}
