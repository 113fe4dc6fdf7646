using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// Zooming is done by the editor's view on clicks while this mode is active; the mode itself
    /// has no overlay, sidebar or pending edit.
    /// </summary>
    public sealed class ZoomMode : IBMode {
        public MultiplexedImage image { get; set; }
        public TLViewController viewController { get { return null; } }
        public TLViewController sidebarViewController { get { return null; } }
        public void applyInflightChanges() { }
        public bool gotInFlightChanges { get { return false; } }
        public void mainImageDidResize(int w, int h) { }
    }
}
