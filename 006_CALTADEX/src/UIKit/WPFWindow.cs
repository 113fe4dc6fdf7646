using System.Windows;
using System.Windows.Interop;

namespace CALTADEX.UIKit
{
    public class WPFWindow
    {
        /// <summary>
        /// sets the size and location of the window to be a percentage of the current screen size
        /// </summary>
        public static void SizeToScreen(Window w, double percent = 0.75)
        {
            // Picks the screen holding the window handle, so the window must already have a
            // handle; sizing uses full bounds, taskbar included.
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(w).Handle);
            w.Width = screen.Bounds.Width * percent;
            w.Height = screen.Bounds.Height * percent;
            // Centres within that screen's bounds, e.g. width 1920 at 0.75 gives 1440 wide, left
            // offset 240.
            w.Left = screen.Bounds.Left + (screen.Bounds.Width - w.Width) / 2;
            w.Top = screen.Bounds.Top + (screen.Bounds.Height - w.Height) / 2;
        }

    }
}
