/*
 * Crop editing mode that creates its ROI view on first use and exposes it both as the main view
 * and, through a sidebar controller, to the side panel. Because that one ROI controller is shared,
 * both views see the same rectangles. Applying reports the current rectangle to the delegate and
 * then puts the rectangle back to its starting position.
 */
using System;
using CALTADEX.Kit;
using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor {
    public class CropMode : IBMode, IDelegator<CropMode.Delegate> {
        public interface Delegate {
            void cropMode_didApplyCrop(CropMode cropMode, Recti roi);
        }

        ROIViewController _viewController = null;

        public TLViewController viewController {
            get {
                return roiViewController;
            }
        }

        public ROIViewController roiViewController {
            get {
                if(_viewController == null) {
                    // Starts with one rectangle already selected, built from Recti(10, 10, 100,
                    // 100).
                    _viewController = new ROIViewController() {
                        rois = new[] {
                            new ROIRect() { position = new Recti(10, 10, 100, 100), selected = true }
                        }
                    };
                }
                return _viewController;
            }
        }

        public TLViewController sidebarViewController {
            get {
                // Each access builds a new sidebar controller, which reads rectangles through this
                // mode and so stays in step with the main view.
                return new CropSidebarViewController(this);
            }
        }

        public MultiplexedImage image { get; set; }

        public void apply() {
            this.toDelegate((d) => d.cropMode_didApplyCrop(this, roiViewController.roi));
            // _viewController is non-null here because roiViewController was read on the line
            // above; the rectangle is reset to the same Recti as the default.
            _viewController.roi = new Recti(10, 10, 100, 100);
        }

        public CropMode.Delegate @delegate { get; set; }


        /// <summary>
        /// A pending crop is committed the same way as the apply command.
        /// </summary>
        public void applyInflightChanges() {
            apply();
        }

        /// <summary>
        /// True whenever any rectangle exists, which after the default is created is always the
        /// case; false while the crop view was never requested.
        /// </summary>
        public bool gotInFlightChanges {
            get {
                return _viewController != null && _viewController.rois.count() > 0;
            }
        }

        public void mainImageDidResize(int w, int h) {
        }
    }
}
