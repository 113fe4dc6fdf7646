using System.Windows;

namespace CALTADEX
{
    public partial class TranslateModeImageView : System.Windows.Controls.UserControl
    {
        public TranslateModeImageViewController c { get; private set; }
        public TranslateModeImageView(TranslateModeImageViewController c)
        {
            this.c = c;
            InitializeComponent();

            Point dragStart = default(Point);
            // Shared by the three handlers, so release commits the last scale computed during the
            // move.
            double dragScale = 1;

            _resizeHandle.MouseLeftButtonDown += (_, e) =>
            {
                dragStart = e.GetPosition(this);
                _resizeHandle.CaptureMouse();
            };

            _resizeHandle.MouseMove += (_, e) =>
            {
                if (_resizeHandle.IsMouseCaptured)
                {
                    var p = e.GetPosition(this);

                    double dx = p.X - dragStart.X;
                    double dy = p.Y - dragStart.Y;
                    // The larger offset on an axis (by size, either way) decides the scale; dx 50
                    // on width 200 gives 1.25. Zero width or height divides by zero.
                    if (System.Math.Abs(dx) > System.Math.Abs(dy))
                        dragScale = (c.imageWidth + dx) / c.imageWidth;
                    else
                        dragScale = (c.imageHeight + dy) / c.imageHeight;
                    c.__sendResizeInProgress(dragScale);
                }
            };
            _resizeHandle.MouseLeftButtonUp += (_, __) =>
            {
                _resizeHandle.ReleaseMouseCapture();
                // Commits even without capture or movement, sending 1 then: the scale goes back
                // to 1 once committed.
                c.__sendResizeCompleted(dragScale);
                dragScale = 1;
            };
        }
    }
}
