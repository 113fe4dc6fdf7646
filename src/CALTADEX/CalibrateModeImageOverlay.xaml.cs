/*
 * Draws the calibration wedge line over the image and lays the controller's wedge rectangles out
 * evenly along it. A left-button drag on the grid moves the line's ends, and only while the
 * controller's CanDrawWedge is true. Each press, each captured move and each change to the
 * controller's Rects collection re-runs UpdateRects, which writes Left and Top into the
 * rectangles. Releasing the button passes the drag's two ends to the controller's finish_LineDrag
 * hook.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace CALTADEX
{
    public partial class CalibrateModeImageView : UserControl
    {
        private Point _dragStart;
        private Point _dragEnd;
        public CalibrateModeImageViewController c { get; private set; }
        public CalibrateModeImageView(CalibrateModeImageViewController c) 
        {
            this.c = c;
            InitializeComponent();
            // The line starts between the first and last rectangle's positions, but the rectangles
            // are not moved until a drag or a collection change.
            if (c.Rects.Count > 0)
            {
                myLine.X1 = c.Rects[0].Left;
                myLine.Y1 = c.Rects[0].Top;
                myLine.X2 = c.Rects[c.Rects.Count -1 ].Left;
                myLine.Y2 = c.Rects[c.Rects.Count - 1].Top;
            }
            
            myGrid.MouseLeftButtonDown += (_, e) =>
                                          {
                                              if (!c.CanDrawWedge)
                                                  return;
                                              _dragStart = e.GetPosition(this);
                                              _dragEnd = _dragStart;
                                              myGrid.CaptureMouse();
                                              // The line collapses to the press point, so
                                              // UpdateRects stacks every rectangle on that point
                                              // until the mouse moves.
                                              myLine.X1 = _dragStart.X;
                                              myLine.Y1 = _dragStart.Y;
                                              myLine.X2 = _dragStart.X;
                                              myLine.Y2 = _dragStart.Y;

                                              UpdateRects(); 
                                          };
            myGrid.MouseMove += (_, e)=>
                                {
                                     if (myGrid.IsMouseCaptured)
                                         {
                                             _dragEnd = e.GetPosition(this);
                                             myLine.X2 = _dragEnd.X;
                                             myLine.Y2 = _dragEnd.Y;
                                             UpdateRects();
                                         }  
                                };

        myGrid.MouseLeftButtonUp += (_, __) => 
            {
                if (myGrid.IsMouseCaptured)
                {
                    // If no move happened, _dragEnd is the press point.
                    c.__sendfinish_LineDrag(_dragStart, _dragEnd);
                    myGrid.ReleaseMouseCapture();
                }   
            };
        c.Rects.CollectionChanged += RectsCollectionChanged;
        }

        private void RectsCollectionChanged(
            object sender, 
            NotifyCollectionChangedEventArgs e
            )
        {
            UpdateRects();
        }
        private void UpdateRects()
        {
            if (c.Rects.Count < 2)
            {
                // With fewer than two rectangles there is no spacing to compute, so the line and
                // any lone rectangle are moved to -10, -10. The line's ends are overwritten too,
                // so later layouts spread along that point until the next drag.
                myLine.X1 = myLine.X2 = myLine.Y1 = myLine.Y2 = -10;
                foreach (var cr in c.Rects)
                {
                    cr.Top = -10; cr.Left = -10;
                }
                return;
            }
                // A vertical line gives an infinite slope, or NaN when both ends coincide. NaN is
                // replaced by 1; with an infinite slope y steps from end to end as x does.
                double m = (myLine.Y1 - myLine.Y2) / (myLine.X1 - myLine.X2);
                if (Double.IsNaN(m))
                    m = 1;
                // Example: a line from (0,0) to (100,50) with three rectangles gives m 0.5, b 0
                // and xStep 50, so the rectangles go to (0,0), (50,25) and (100,50).
                double b = myLine.Y1 - (m * myLine.X1);
                double xStep = (myLine.X2 - myLine.X1) / (c.Rects.Count - 1);
                for (int i = 0; i < c.Rects.Count; i++)
                {
                    double x = myLine.X1 + (i * xStep);
                    // When both ends coincide, xStep is 0, and m = 1 makes y = x + b equal Y1, so
                    // every rectangle lands on that single point.
                    double y = Double.IsInfinity(m) ? myLine.Y1 + (i * (myLine.Y2 - myLine.Y1) / (c.Rects.Count - 1)) : (m * x) + b;
                    c.Rects[i].Top = y;
                    c.Rects[i].Left = x;
                }
        }
    }
}
