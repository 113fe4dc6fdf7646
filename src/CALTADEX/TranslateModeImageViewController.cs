/*
 * Backs TranslateModeImageView, the resize overlay. It holds the image's current width and height,
 * which the view divides by to turn a handle drag into a scale. It relays that scale to
 * resize_displayScaleInProgress during the drag and to resize_didCommit on release, and it tracks
 * the inverse of the scroll view's scale.
 */
using System.Windows;
using CALTADEX.Kit;
using CALTADEX.UIKit;

namespace CALTADEX
{
    public sealed class TranslateModeImageViewController : TLViewController, TLScrollView.Delegate
    {
        public override System.Windows.FrameworkElement loadView() { return new CALTADEX.TranslateModeImageView(this); }
        public TranslateModeImageViewController() { dragController = new DragMouseViewController();  }

        private double _imageW;
        private double _imageH;
        public DragMouseViewController dragController { get; private set; }

        /**
         * current width of the image being transformed.
         */
        public double imageWidth { 
            get { return _imageW; }
            set 
            {
                // emit runs on every assignment, even when the value is unchanged.
                _imageW = value;
                emit("imageWidth");
            }
        }

        /**
         * current height of the image being transformed.
         */
        public double imageHeight {
            get { return _imageH; }
            set 
            {
                _imageH = value;
                emit("imageHeight");
            }
        }

        public System.Action<double> resize_displayScaleInProgress;
        /// <summary>
        /// Both senders skip the call when no handler is assigned.
        /// </summary>
        internal void __sendResizeInProgress(double scale)         { if (resize_displayScaleInProgress != null) resize_displayScaleInProgress(scale); }

        public System.Action<double> resize_didCommit;
        internal void __sendResizeCompleted(double scale)          { if (resize_didCommit != null) resize_didCommit(scale); }

        private double _scrollViewRenderScale;
        public double scrollViewRenderScale
        {
            get { return _scrollViewRenderScale; }
            private set 
            {
                _scrollViewRenderScale = value;
                emit("scrollViewRenderScale");
            }
        }

        /// <summary>
        /// Stores the inverse of the scale, so a scroll scale of 2 gives 0.5 and a scale of 0 gives
        /// infinity.
        /// </summary>
        public void TLScrollView_viewportDidMoveToPosition(Recti pos, double scale) 
        {
            // the scroll view has specified the new scale.
            scrollViewRenderScale=1/scale;

        }
    }
}
