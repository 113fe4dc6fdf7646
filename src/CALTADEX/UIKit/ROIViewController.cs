/*
 * Holds the state an ROIView draws: the regions of interest, the bounds they are checked against,
 * a render scale and a draggable flag. Each setter announces its change through emit with the
 * property's name. As a TLScrollView delegate, it follows the viewport's zoom.
 */
namespace CALTADEX.UIKit
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using CALTADEX;
    using CALTADEX.Kit;

    public class ROIViewController : TLViewController, TLScrollView.Delegate
    {
        /// <summary>
        /// Until bounds is set, it spans from the origin to int.MaxValue on both axes.
        /// </summary>
        private Recti _bounds = new Recti(0, 0, int.MaxValue, int.MaxValue);
        private double _renderScale = 1;
        private bool _draggable = true;
        private IEnumerable<ROIRect> _rois = null;

        public Action roiDidFinishMoving;

        public override FrameworkElement loadView()
        {
            return new ROIView(this);
        }

        public override void viewController_didDismiss()
        {
            base.viewController_didDismiss();
        }

        public IEnumerable<ROIRect> rois
        {
            get
            {
                // Returns an empty array rather than null when no list has been set.
                return _rois ?? new ROIRect[0];
            }
            set
            {
                _rois = value;
                // A list of exactly one ROI has that ROI selected on assignment.
                if (_rois != null && _rois.Count() == 1)
                {
                    _rois.First().selected = true;
                }
                this.emit("rois");
            }
        }

        public Recti roi
        {
            get
            {
                // Reads and writes the first ROI only, and needs a non-empty list to have been
                // assigned.
                return _rois.First().position;
            }
            set
            {
                _rois.First().position = value;
            }
        }

        public Recti bounds
        {
            get
            {
                return _bounds;
            }
            set
            {
                _bounds = value;
                this.emit("bounds");
            }
        }

        public double renderScale
        {
            get
            {
                return _renderScale;
            }
            set
            {
                _renderScale = value;
                this.emit("renderScale");
            }
        }

        public bool draggable
        {
            get
            {
                return _draggable;
            }
            set
            {
                _draggable = value;
                this.emit("draggable");
            }
        }

        public void TLScrollView_viewportDidMoveToPosition(Recti pos, double scale)
        {
            // Inverse of the viewport scale: at scale 4, renderScale becomes 0.25.
            this.renderScale = 1 / scale;
        }

        public void selectROI(ROIRect sel)
        {
            // Selects sel and deselects every other entry; a list must have been assigned first.
            foreach (var i in _rois)
            {
                i.selected = (i == sel);
            }
        }
    }
}
