using System;
using System.Windows.Controls;
using CALTADEX.f;

namespace CALTADEX.UIKit {
    public static class TLMenuItem {
        /// <summary>
        /// A menu item that runs click when chosen, with an optional icon.
        /// </summary>
        public static MenuItem Make( object header, Action click, object icon = null ) {
            var item = ui.menuItem( header, click );
            item.Icon = icon;
            return item;
        }
    }
}
