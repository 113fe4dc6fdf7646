/*
 * Provides a bare drag surface. DragMouseView, a Border created by the controller's loadView,
 * forwards left-button presses, releases and captured mouse moves to the controller's three Action
 * hooks as Pointi positions relative to itself. Each hook is optional and is skipped when null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CALTADEX.Kit;
using CALTADEX.UIKit;

namespace CALTADEX
{
    /**
     * a view that produces drag events, and that's all.
     */ 
    public class DragMouseViewController:TLViewController
    {
        public Action<Pointi> drag_mouseDidMove;
        public Action<Pointi> drag_didPressLeftMouseButton;
        public Action<Pointi> drag_didPressReleaseMouseButton;

        public override FrameworkElement loadView() { return new CALTADEX.DragMouseView(this); }
    }

    public class DragMouseView : Border
    {
        public DragMouseViewController c { get; private set; }
        public DragMouseView(DragMouseViewController c)
        {
            this.c = c;
            this.MouseLeftButtonDown += (_, e) =>
                                        {
                                            // Capturing on press keeps move and release events
                                            // coming here while the button is held, even outside
                                            // the border.
                                            CaptureMouse();
                                            if (c.drag_didPressLeftMouseButton != null) 
                                                c.drag_didPressLeftMouseButton(getPosition(e));
                                        };
            this.MouseLeftButtonUp += (_, e) =>
                                      {
                                          // The release is reported whether or not this view held
                                          // the capture.
                                          ReleaseMouseCapture();
                                          if (c.drag_didPressReleaseMouseButton != null) 
                                              c.drag_didPressReleaseMouseButton(getPosition(e));
                                      };
            this.MouseMove += (_, e) =>
                              {
                                  if (IsMouseCaptured && c.drag_mouseDidMove != null)
                                      c.drag_mouseDidMove(getPosition(e));
                              };
            this.Loaded += (_, __) =>
                           {
                               // A Transparent brush, unlike no background, makes the whole border
                               // hit-testable, so it gets mouse events across its area.
                               Background = Brushes.Transparent;
                               Cursor = Cursors.SizeAll;
                           };
        }

        private Pointi getPosition(MouseEventArgs e) { return Conv.Pointi(e.GetPosition(this)); }
    }
}
