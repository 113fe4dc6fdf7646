using System.Windows;
using System.Windows.Controls;
using CALTADEX.Kit;
using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// Move and scale: dragging on the image shows the move live and applies it on release; the
    /// corner handle does the same for the scale. The sidebar resets all moves or matches the image
    /// to the guide image.
    /// </summary>
    public sealed class TranslateMode : IBMode, IDelegator<TranslateMode.Delegate> {
        public interface Delegate {
            void translateMode_didApplyTranslation(TranslateMode mode, Sizei delta);
            void translateMode_didApplyScale(TranslateMode mode, double scale);
            void translateMode_didResetTranform(TranslateMode mode);
            void translateMode_didVisualiseTransform(TranslateMode mode, Sizei delta, double scale);
            void translageMode_matchImageToGuideImage(TranslateMode mode);
        }

        TranslateModeImageViewController _viewController;
        Pointi? _dragStart;

        public TranslateMode(TLDict defaults) {
        }

        public Delegate @delegate { get; set; }

        public MultiplexedImage image { get; set; }

        public TLViewController viewController {
            get { return overlay; }
        }

        TranslateModeImageViewController overlay {
            get {
                if(_viewController == null) {
                    _viewController = new TranslateModeImageViewController();
                    var drag = _viewController.dragController;
                    drag.drag_didPressLeftMouseButton = p => _dragStart = p;
                    drag.drag_mouseDidMove = p => {
                        if(_dragStart != null)
                            this.toDelegate(d => d.translateMode_didVisualiseTransform(this, deltaTo(p), 1));
                    };
                    drag.drag_didPressReleaseMouseButton = p => {
                        if(_dragStart != null) {
                            var delta = deltaTo(p);
                            _dragStart = null;
                            this.toDelegate(d => d.translateMode_didApplyTranslation(this, delta));
                        }
                    };
                    _viewController.resize_displayScaleInProgress = s => this.toDelegate(d => d.translateMode_didVisualiseTransform(this, Sizei.zero, s));
                    // The scaled preview is dropped once the scale is in the recipe.
                    _viewController.resize_didCommit = s => this.toDelegate(d => {
                        d.translateMode_didApplyScale(this, s);
                        d.translateMode_didVisualiseTransform(this, Sizei.zero, 1);
                    });
                }
                return _viewController;
            }
        }

        Sizei deltaTo(Pointi p) {
            return new Sizei(p.x - _dragStart.Value.x, p.y - _dragStart.Value.y);
        }

        public TLViewController sidebarViewController {
            get {
                return new TLViewControllerBodge(() => {
                    var reset = new Button { Content = "Reset" };
                    reset.Click += (_, __) => this.toDelegate(d => d.translateMode_didResetTranform(this));
                    var match = new Button { Content = "Match to Guide Image" };
                    match.Click += (_, __) => this.toDelegate(d => d.translageMode_matchImageToGuideImage(this));
                    return new StackPanel { Children = { reset, match } };
                });
            }
        }

        /// <summary>
        /// Moves and scales are applied as soon as the mouse is released, so nothing is pending.
        /// </summary>
        public void applyInflightChanges() {
        }

        public bool gotInFlightChanges {
            get { return false; }
        }

        public void mainImageDidResize(int w, int h) {
            overlay.imageWidth = w;
            overlay.imageHeight = h;
        }
    }
}
