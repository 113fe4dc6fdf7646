using System.Windows.Controls;
using System.Windows.Media;

namespace CALTADEX.UIKit
{
    /// <summary>
    /// A row of TL_DockItems, side by side. With HandleMouse its empty space takes the mouse; without it
    /// clicks there reach whatever lies beneath.
    /// </summary>
    public class TL_Dock : StackPanel
    {
        public TL_Dock()
        {
            Orientation = Orientation.Horizontal;
        }

        public bool HandleMouse
        {
            get { return Background != null; }
            set { Background = value ? Brushes.Transparent : null; }
        }
    }
}
