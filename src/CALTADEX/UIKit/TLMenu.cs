using System.Collections.Generic;
using System.Windows.Controls;
using CALTADEX.f;

namespace CALTADEX.UIKit {
    public static class TLMenu {
        /// <summary>
        /// Opens a context menu of the items at the mouse; null items are left out.
        /// </summary>
        public static ContextMenu show( IEnumerable<Control> items ) {
            return ui.showMenu( items );
        }
    }
}
