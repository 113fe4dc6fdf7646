using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// The default mode: no overlay, no sidebar, nothing pending.
    /// </summary>
    public class SelectMode : IBMode {
        public MultiplexedImage image { get; set; }
        public TLViewController viewController { get { return null; } }
        public TLViewController sidebarViewController { get { return null; } }
        public void applyInflightChanges() { }
        public bool gotInFlightChanges { get { return false; } }
        public void mainImageDidResize(int w, int h) { }
    }
}
