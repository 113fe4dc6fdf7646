using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// One editor mode: the image it works on, its overlay over the image, its sidebar, and any
    /// edit it holds that is not yet in the recipe.
    /// </summary>
    public interface IBMode {
        MultiplexedImage image { get; set; }
        TLViewController viewController { get; }
        TLViewController sidebarViewController { get; }
        void applyInflightChanges();
        bool gotInFlightChanges { get; }
        void mainImageDidResize(int w, int h);
    }
}
