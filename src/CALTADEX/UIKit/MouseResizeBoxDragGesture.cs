/*
 * Resizes or moves a rectangle by dragging, with the DragMask attached property on the pressed
 * element choosing which edges follow the pointer. Drag takes capture on the coordinate root and
 * hooks that element's mouse events. Each move past a small deadzone updates the rectangle and
 * hands it to the caller's callback. A left release completes the drag, and a right press or lost
 * capture cancels it. Every ending goes through cleanup, and dragDidComplete and dragDidCancel
 * fire only once the deadzone has been broken.
 */
namespace CALTADEX.UIKit
{
    using System;
    using System.Windows;
    using System.Windows.Input;

    public class MouseResizeBoxDragGesture
    {
        /// <summary>
        /// Holds four comma-separated integers for left, top, right and bottom, where nonzero means
        /// that edge follows the pointer. The validation callback rejects strings that do not
        /// parse, so WPF throws on setting them. The default "0,0,0,0" moves no edge.
        /// </summary>
        public static readonly DependencyProperty DragMaskProperty = DependencyProperty.RegisterAttached("DragMask", typeof(string),
            typeof(MouseResizeBoxDragGesture), new FrameworkPropertyMetadata("0,0,0,0"),
            value => {
                var s = value as string;
                if (s == null) return false;
                bool[] mask = null;
                if (!parseDragMask(s, out mask)) return false;
                return true;
            }
        );

        /// <summary>
        /// The returned gesture stays alive through the handlers it hooks on
        /// coordinateSystemRootElement, so callers can attach dragDidComplete and dragDidCancel
        /// after this returns.
        /// </summary>
        public static MouseResizeBoxDragGesture Drag(Rect startingRect, UIElement source, MouseButtonEventArgs initiatingEvent,
            UIElement coordinateSystemRootElement, Action<Rect> realiseNewRect)
        {
            return new MouseResizeBoxDragGesture(startingRect, source, initiatingEvent, coordinateSystemRootElement, realiseNewRect);
        }

        Action<Rect> _callback;

        private bool[] _dragMask;

        private bool _brokenDeadzone;
        private Point _mouseDownPoint;
        private Point _lastPoint;
        private UIElement _coordinateSystemRootElement;

        private Rect _startingRect;
        private Rect _rect;

        public Action dragDidComplete;
        public Action dragDidCancel;

        public Rect startingRect { get { return _startingRect; } }
        public Rect rect { get { return _rect; } }

        private MouseResizeBoxDragGesture(Rect startingRect, UIElement source, MouseButtonEventArgs initiatingEvent,
            UIElement coordinateSystemRootElement, Action<Rect> realiseNewRect)
        {
            // Every stored value passed the validation callback, so the parse result is ignored
            // here.
            parseDragMask(GetDragMask(source), out _dragMask);
            _callback = realiseNewRect;
            _coordinateSystemRootElement = coordinateSystemRootElement;
            // Points are taken relative to coordinateSystemRootElement, the same element that
            // holds capture and receives the move events.
            _lastPoint = initiatingEvent.GetPosition(coordinateSystemRootElement);
            _mouseDownPoint = _lastPoint;
            _startingRect = startingRect;
            _rect = startingRect;

            _coordinateSystemRootElement.CaptureMouse();
            _brokenDeadzone = false;
            _coordinateSystemRootElement.MouseMove += onDragMove;
            _coordinateSystemRootElement.MouseLeftButtonUp += onDragComplete;
            _coordinateSystemRootElement.MouseRightButtonDown += onDragCancel;
            _coordinateSystemRootElement.MouseRightButtonUp += onRMBUp;
            // Capture taken away mid-drag (a window switch with the button held) cancels it.
            _coordinateSystemRootElement.LostMouseCapture += onLostCapture;
        }

        public static void SetDragMask(UIElement element, string value)
        {
            element.SetValue(DragMaskProperty, value);
        }

        public static string GetDragMask(UIElement element)
        {
            return (string)element.GetValue(DragMaskProperty);
        }

        private void onDragMove(object sender, MouseEventArgs e)
        {
            Point current = e.GetPosition(_coordinateSystemRootElement);
            double dx = current.X - _lastPoint.X;
            double dy = current.Y - _lastPoint.Y;

            // Nothing changes until Conv.distanceTo from the press point exceeds 5. _lastPoint is
            // not advanced meanwhile, so the first applied delta is measured from the press point
            // and the deadzone travel is not lost.
            if (Conv.distanceTo(current, _mouseDownPoint) > 5)
            {
                _brokenDeadzone = true;
            }
            if(!_brokenDeadzone)
            {
                return;
            }

            double rx = _rect.X;
            double ry = _rect.Y;
            double rw = _rect.Width;
            double rh = _rect.Height;
            // Example: mask "1,0,0,1" on rect (20,20,100,50) with dx=10, dy=5. Left gives x=30 and
            // width=90, bottom gives height=55, and top and right stay as they were.
            if (_dragMask[0] == true) // left
            {
                rx += dx;
                rw -= dx;
            }
            if (_dragMask[1] == true) // top
            {
                ry += dy;
                rh -= dy;
            }
            if (_dragMask[2] == true) // right
            {
                rw += dx;
            }
            if (_dragMask[3] == true) // bottom
            {
                rh += dy;
            }
            // The clamps run after every delta is applied, so with both left and right set the
            // width is unchanged and the whole box moves. Position cannot go below 0 and size
            // cannot go below 1; a left or top edge moving alone stops there and the opposite edge
            // stays put. Clamping happens before the deltas add up, so once an edge hits a
            // limit, later moves start from the clamped value.
            if (_dragMask[0] && !_dragMask[2]) { rx = Math.Min(Math.Max(0, rx), _rect.Right - 1); rw = _rect.Right - rx; }
            if (_dragMask[1] && !_dragMask[3]) { ry = Math.Min(Math.Max(0, ry), _rect.Bottom - 1); rh = _rect.Bottom - ry; }
            rx = Math.Max(0, rx); ry = Math.Max(0, ry);
            rw = Math.Max(1, rw); rh = Math.Max(1, rh);
            _rect = new Rect(rx, ry, rw, rh);

            _lastPoint = current;
            // The callback gets the clamped rect on every applied move, not only at the end.
            _callback(_rect);
        }

        private void onDragComplete(object sender, MouseButtonEventArgs e)
        {
            // A release inside the deadzone leaves the event unhandled and reports nothing, so a
            // plain click passes on to other handlers.
            if (_brokenDeadzone)
            {
                e.Handled = true;
                if(dragDidComplete != null)
                {
                    dragDidComplete();
                }
            }
            cleanup();
        }

        private void onDragCancel(object sender, MouseButtonEventArgs e)
        {
            if (_brokenDeadzone)
            {
                e.Handled = true;
                if (dragDidCancel != null)
                {
                    dragDidCancel();
                }
            }
            cleanup();
            // The up-event of this right click is still to come: onRMBUp stays until it arrives.
            _coordinateSystemRootElement.MouseRightButtonUp += onRMBUp;
        }

        // make sure WPF doesn't post a context menu for the right mouse click.
        private void onRMBUp(object sender, MouseButtonEventArgs e)
        {
            // The event is handled only when the drag had left the deadzone, so a right click
            // without a real drag keeps its normal behaviour; the handler then removes itself.
            e.Handled = _brokenDeadzone;
            _coordinateSystemRootElement.MouseRightButtonUp -= onRMBUp;
        }

        private void onLostCapture(object sender, MouseEventArgs e)
        {
            // Capture lost before the deadzone is broken ends the gesture without reporting.
            if (_brokenDeadzone && dragDidCancel != null)
            {
                dragDidCancel();
            }
            cleanup();
        }

        private void cleanup()
        {
            // Unhooked before the release, which raises LostMouseCapture itself.
            _coordinateSystemRootElement.LostMouseCapture -= onLostCapture;
            _coordinateSystemRootElement.ReleaseMouseCapture();
            _coordinateSystemRootElement.MouseMove -= onDragMove;
            _coordinateSystemRootElement.MouseLeftButtonUp -= onDragComplete;
            _coordinateSystemRootElement.MouseRightButtonDown -= onDragCancel;
            _coordinateSystemRootElement.MouseRightButtonUp -= onRMBUp;
        }

        /// <summary>
        /// result is always a fresh four-element array, and on failure it may hold the entries
        /// parsed before the bad one. "1,0,0,1" sets left and bottom, while "1,0,1" fails the count
        /// check.
        /// </summary>
        private static bool parseDragMask(string str, out bool[] result)
        {
            result = new bool[4];
            var strs = str.Split(new char[]{','});
            if (strs.Length != 4)
            {
                return false;
            }
            for (var i = 0; i < 4; i++) {
                int n;
                if (!int.TryParse(strs[i], out n))
                {
                    return false;
                }
                result[i] = n != 0;
            }
            return true;
        }
    }
}
