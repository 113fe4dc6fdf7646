using System.Windows.Controls;

namespace CALTADEX.UIKit
{
    /// <summary>
    /// One slot of a TL_Dock, holding a single control.
    /// </summary>
    public class TL_DockItem : ContentControl
    {
    }
}
