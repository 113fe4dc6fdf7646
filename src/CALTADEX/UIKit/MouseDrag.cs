/*
 * Turns a left-button press, move and release on one element into a drag with optional callbacks,
 * and a right press during the drag cancels it. The constructor hooks the element's mouse events
 * once. Holding mouse capture marks an active drag, so the move, release and right-press handlers
 * act only while the element holds capture. startPoint and lastPoint are shared between the
 * handlers, and lastPoint advances with each reported move. cleanup runs after both completion and
 * cancel.
 */
namespace CALTADEX.UIKit
{
    using System;
    using System.Windows;
    using System.Windows.Input;

    public class MouseDrag
    {
        public Point startPoint { get; private set; }
        public Point lastPoint { get; private set; }

        public Func<Point, bool> shouldStart;
        public Action<Point> didStart;
        public Action<Point, Point> didMove; // lastPoint, currentPoint
        public Action<Point> didComplete;
        public Action didCancel;
        public Action cleanup;

        public MouseDrag(FrameworkElement target)
        {
            target.MouseLeftButtonDown += (s, e) => {
                // startPoint is assigned even when shouldStart then rejects the press.
                startPoint = e.GetPosition(target);
                if (shouldStart != null && shouldStart(startPoint) == false)
                {
                    return;
                }
                lastPoint = startPoint;
                // The press is marked handled only if capture succeeds; didStart still runs when
                // capture fails.
                e.Handled = target.CaptureMouse();
                if (didStart != null) didStart(startPoint);
            };
            target.MouseMove += (s, e) => {
                if (target.IsMouseCaptured == false)
                {
                    return;
                }
                var pt = e.GetPosition(target);
                if (didMove != null) {
                    e.Handled = true;
                    didMove(lastPoint, pt);
                    // lastPoint advances only when didMove is set, so with no handler it stays at
                    // the press point.
                    lastPoint = pt;
                }
            };
            target.MouseLeftButtonUp += (s, e) => {
                if (target.IsMouseCaptured == false)
                {
                    return;
                }
                var pt = e.GetPosition(target);
                target.ReleaseMouseCapture();
                if (didComplete != null) didComplete(pt);
                if (cleanup != null) cleanup();
            };

            // A cancelling right press sets this so that its matching right-button release is
            // marked handled; any other right press clears it.
            var swallowRMBup = false;
            MouseButtonEventHandler rmbUpSwallower = (s, e) => {
                if (swallowRMBup)
                {
                    e.Handled = true;
                }
            };
            target.MouseRightButtonDown += (s, e) => {
                swallowRMBup = false;
                if (target.IsMouseCaptured == false)
                {
                    return;
                }
                swallowRMBup = true;
                e.Handled = true;
                target.ReleaseMouseCapture();
                if (didCancel != null) didCancel();
                if (cleanup != null) cleanup();
            };
            target.MouseRightButtonUp += rmbUpSwallower;
        }
    }
}
