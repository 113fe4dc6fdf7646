/*
 * Code-behind for the ROI view: pressing a region starts a resize gesture whose updates are
 * written back into that region, and clicking a region selects it through the controller.
 */
namespace CALTADEX.UIKit
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using CALTADEX;

    public partial class ROIView : UserControl
    {
        public ROIView(ROIViewController controller)
        {
            c = controller;
            InitializeComponent();
        }
        public ROIViewController c { get; private set; }

        private void onMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Each region element carries its ROIRect in Tag, and its DragMask decides which edges
            // the gesture moves.
            var rect = (ROIRect)(sender as FrameworkElement).Tag;
            var source = (UIElement)sender;
            e.Handled = true;
            // The view itself is the coordinate root, so gesture rectangles are in this control's
            // coordinates.
            var gesture = MouseResizeBoxDragGesture.Drag(new Rect(rect.position.x, rect.position.y, rect.position.width, rect.position.height),
                source, e, this,
                nr => {
                    // The casts truncate, so 10.7 becomes 10. The gesture keeps its own unrounded
                    // rect, so truncation does not build up across moves.
                    rect.position = new Kit.Recti((int)nr.X, (int)nr.Y, (int)nr.Width, (int)nr.Height);
                    // valid is true when the region overlaps the controller's bounds at all.
                    rect.valid = new Rect(rect.position.x, rect.position.y, rect.position.width, rect.position.height)
                                 .IntersectsWith(new Rect(c.bounds.x, c.bounds.y, c.bounds.width, c.bounds.height));
                }
            );
            gesture.dragDidCancel += () => {
                // Cancel restores the starting geometry, and valid with it.
                rect.position = new Kit.Recti((int)gesture.startingRect.X, (int)gesture.startingRect.Y, (int)gesture.startingRect.Width, (int)gesture.startingRect.Height);
                rect.valid = new Rect(rect.position.x, rect.position.y, rect.position.width, rect.position.height)
                             .IntersectsWith(new Rect(c.bounds.x, c.bounds.y, c.bounds.width, c.bounds.height));
            };
            gesture.dragDidComplete += () => {
                if (c.roiDidFinishMoving != null) c.roiDidFinishMoving();
            };
        }

        private void onSelectROI(object sender, MouseButtonEventArgs e)
        {
            var rect = (ROIRect)(sender as FrameworkElement).Tag;
            c.selectROI(rect);
            // Left unhandled so the press keeps routing to other handlers.
            e.Handled = false;
        }
    }
}
