using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace CALTADEX.UIKit {
	public class WPFWindow {
		/// <summary>
		/// The percent applies to the full monitor bounds, not the work area; 0.75 on 1920x1080
		/// gives 1440x810 at left 240 and top 135 on that monitor.
		/// </summary>
		public static void SizeToScreen( Window w, double percent = 0.75 ) {
			// Before the window has a handle, the handle is zero, and the screen lookup then gives
			// the primary screen.
			var sc = Forms.Screen.FromHandle( new WindowInteropHelper( w ).Handle );
			w.Width = sc.Bounds.Width * percent;
			w.Height = sc.Bounds.Height * percent;
			w.Left = sc.Bounds.Left + ( sc.Bounds.Width - w.Width ) / 2.0;
			w.Top = sc.Bounds.Top + ( sc.Bounds.Height - w.Height ) / 2.0;
		}
	}
}
