using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CALTADEX.Kit;

namespace CALTADEX.UIKit
{
	public class TLScrollView : ScrollViewer, INotifyPropertyChanged
	{
		#region Public Events

		// When this class is embedded within another object, receive move notifications
		// via this event instead of limiting ourselves to the TLScrollView.Delegate mechanism.
		public event EventHandler<ScrollviewViewportEventArgs> ViewportDidMove;

		public event PropertyChangedEventHandler PropertyChanged;

		public event EventHandler ScaleChanged;

		#endregion
		#region Initialization

		public TLScrollView()
		{
			// Must exist before MinimumScale is set: Scale starts at 0, so setting the minimum
			// re-clamps Scale, which writes to this transform.
			_scaleTransform = new ScaleTransform();
			_imageSize = new Sizei(999, 999);
			MinimumScale = .25;
			MaximumScale = 1.0f;
			ScaleIncrement = .15f;
			ZoomToFitModifier = 1.0f;
			AutomaticallySetsMinimumScaleOnResize = true;

			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

			// Attach the scrolling event directly so we can propagate out of layers in an obvious way.
			this.ScrollChanged += new ScrollChangedEventHandler(sendViewportEvent);

			this.PreviewMouseWheel += onMouseWheel;
			this.PreviewMouseDown += onMouseDown;
			this.PreviewMouseUp += onMouseUp;
			this.PreviewMouseMove += onMouseMove;
			this.SizeChanged += onSizeChanged;

			this.PanningMode = PanningMode.Both;

			_zoomableView = new Grid();
			_zoomableView.ClipToBounds = true;
			_zoomableView.LayoutTransform = _scaleTransform;
			Scale = 1;
			// Before the first layout ActualWidth is 0, so the fit scale is 0.05 and MinimumScale
			// becomes 0.05 when auto-sizing is on.
			init();

			this.DefaultContextMenu = new ContextMenu();
			this.DefaultContextMenu.ItemsSource = DefaultContextMenuItems;
			
			this.ContextMenu = this.DefaultContextMenu;
			
			this.Content = _zoomableView;
		}

		public class ScrollviewViewportEventArgs : EventArgs
		{
			public Recti position;
		};

		// Can be implemented by classes to have them receive notifications when the view moves.
		// Doesn't rely on the TLScrollView being the direct ancestor.
		public interface Delegate
		{
			void TLScrollView_viewportDidMoveToPosition(Recti pos, double scale);
		}

		#endregion
		#region Properties

		private ScaleTransform _scaleTransform;

		private Grid _zoomableView;

		private Sizei _imageSize;

		public object[] DefaultContextMenuItems
		{
			get
			{
				// A new array is built on every get; the default menu takes it once, in the
				// constructor.
				return new object[]
				{
					TLMenuItem.Make("Zoom 1:1", () => { Scale = 1.0f; }),
					TLMenuItem.Make("Zoom to Fit", () => { zoomToFit(); }),
					new Separator(),
					TLMenuItem.Make("Zoom In", () => { zoomIn(); }),
					TLMenuItem.Make("Zoom Out", () => { zoomOut(); }),
				};
			}
		}

		public ContextMenu DefaultContextMenu { get; private set; }

		// If set to true, then this view will automatically configure its minimum
		// allowable scale such that the entire content can be seen at once.
		public bool AutomaticallySetsMinimumScaleOnResize { get; set; }

		// Not semantically equvalent to the role of ContentSize of the UIScrollView,
		// because in this case it specifies the resolution of the scrollview in pixels.
		public Sizei ContentSize
		{
			get => (Sizei)this.GetValue(ContentSizeProperty);
			set => this.SetValue(ContentSizeProperty, value);
		}
		public static readonly DependencyProperty ContentSizeProperty = DependencyProperty.Register(
			"ContentSize",
			typeof(Sizei),
			typeof(TLScrollView),
			new FrameworkPropertyMetadata(onContentSizeDidChange)
		);
		/// <summary>
		/// The transform gets Scale clamped to [MinimumScale, MaximumScale], but the Scale property
		/// keeps whatever value was assigned, so the two can differ when Scale is set directly out
		/// of range.
		/// </summary>
		private static void onScaleDidChange(DependencyObject s, DependencyPropertyChangedEventArgs e)
		{
			TLScrollView view = (TLScrollView)s;
			var value = Math.Max(view.MinimumScale, Math.Min(view.MaximumScale, (double)e.NewValue));

			view._scaleTransform.ScaleX = value;
			view._scaleTransform.ScaleY = value;

			view.emit("ScaleAsPercent");
			view.ScaleChanged?.Invoke(view, EventArgs.Empty);
		}
		private static void onScaleRangeDidChange(DependencyObject s, DependencyPropertyChangedEventArgs e)
		{
			TLScrollView view = (TLScrollView)s;
			// Reassigning Scale runs onScaleDidChange again, which reapplies the clamp and
			// notifies listeners.
			if (view.Scale < view.MinimumScale || view.Scale > view.MaximumScale)
			{
				view.Scale = view.clampScale(view.Scale);
			}
		}
		private static void onContentSizeDidChange(DependencyObject s, DependencyPropertyChangedEventArgs e)
		{
			TLScrollView view = (TLScrollView)s;
			Sizei oldsize = view._imageSize;
			// The cached size is always replaced, but the view is only rebuilt when a dimension
			// actually changes. A ContentSize equal to the initial 999x999 does not rebuild it.
			view._imageSize = (Sizei)e.NewValue;

			// Only care when there's an actual change.
			if (Math.Abs(oldsize.width - view._imageSize.width) > .1 ||
				Math.Abs(oldsize.height - view._imageSize.height) > .1)
			{
				view.init();
			}
		}

		// Current zoom scale
		public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
			"Scale",
			typeof(double),
			typeof(TLScrollView),
			new FrameworkPropertyMetadata(onScaleDidChange)
		);
		public double Scale
		{
			get => (double)this.GetValue(ScaleProperty);
			set => this.SetValue(ScaleProperty, value);
		}

		public int ScaleAsPercent
		{
			// Truncates toward zero, so 0.999 reports 99.
			get => (int)(this.Scale * 100);
		}

		// `Min` Scale (can't be zoomed out further than this)
		public static readonly DependencyProperty MinimumScaleProperty = DependencyProperty.Register(
			"MinimumScale",
			typeof(double),
			typeof(TLScrollView),
			new FrameworkPropertyMetadata(onScaleRangeDidChange)
		);
		public double MinimumScale
		{
			get => (double)this.GetValue(MinimumScaleProperty);
			set => this.SetValue(MinimumScaleProperty, value);
		}

		// `Max` Scale (for pixel-perfect viewing, zooming in to see individual pixels, etc)
		public static readonly DependencyProperty MaximumScaleProperty = DependencyProperty.Register(
			"MaximumScale",
			typeof(double),
			typeof(TLScrollView),
			new FrameworkPropertyMetadata(onScaleRangeDidChange)
		);
		public double MaximumScale
		{
			get => (double)this.GetValue(MaximumScaleProperty);
			set => this.SetValue(MaximumScaleProperty, value);
		}

		// Compensates for "Zoom to fit" not always filling the view enough
		// to have the view dimension perfectly match the content size.
		public double ZoomToFitModifier { get; set; }

		/// <summary>
		/// Has no change callback, so a new increment only takes effect on the next zoom.
		/// </summary>
		public static readonly DependencyProperty ScaleIncrementProperty = DependencyProperty.Register(
			"ScaleIncrement",
			typeof(double),
			typeof(TLScrollView)
		);
		public double ScaleIncrement
		{
			get => (double)this.GetValue(ScaleIncrementProperty);
			set => this.SetValue(ScaleIncrementProperty, value);
		}

		public Recti VisibleArea => visibleRectForScale(Scale);
		public Grid ContentCanvas => _zoomableView;

		#endregion
		#region Instance Methods

		private void zoomBy(double delta)
		{
			Recti visible = this.VisibleArea;
			focusingZoom(new Point(visible.x + visible.width / 2, visible.y + visible.height / 2), Scale + delta);
		}

		public void zoomIn()
		{
			// One increment: with the default of 0.15, scale 1 becomes 1.15.
			zoomBy(ScaleIncrement);
		}

		public void zoomOut()
		{
			zoomBy(-ScaleIncrement);
		}

		public void zoomToFit()
		{
			Scale = evaluateCurrentZoomToFitScale();
		}

		public void zoomAtPoint(Point point, double newscale)
		{
			Scale = clampScale(newscale);
			ScrollToHorizontalOffset(point.X * Scale - ActualWidth / 2.0);
			ScrollToVerticalOffset(point.Y * Scale - ActualHeight / 2.0);
		}

		public void zoomToRect(Rect r)
		{
			var p = new Point((r.X + r.Width / 2), (r.Y + r.Height / 2));
			var cts = this.evaluateCurrentZoomToFitScale();
			// Only the longer side of the rect sets the scale. For example, content width 1000,
			// rect width 250 and fit scale 0.5 give 2, before clamping.
			if (r.Width > r.Height)
			{
				var widthRatio = (this.ContentSize.width) / r.Width;
				zoomAtPoint(p, widthRatio*cts);
				return;
			}
			var heightRatio = (this.ContentSize.height) / r.Height;
			zoomAtPoint(p, heightRatio*cts);
		}


		// Centers the given point of the unscaled canvas in the view.
		public void scrollCentreToUnscaledXY(Point xyignoringscale)
		{
			double actualscale = this._scaleTransform.ScaleX;
			var pos_x = xyignoringscale.X * actualscale;
			var pos_y = xyignoringscale.Y * actualscale;
			var offset_x = pos_x - this.ActualWidth / 2.0;
			var offset_y = pos_y - this.ActualHeight / 2.0;

			ScrollToHorizontalOffset(offset_x);
			ScrollToVerticalOffset(offset_y);
		}

		// This method added to support persistent position across image changes.
        public void moveTo(double x, double y, double scale)
        {
			// Writes the transform directly, so Scale, clamping, ScaleChanged and the
			// ScaleAsPercent notification are all bypassed.
			this._scaleTransform.ScaleX = _scaleTransform.ScaleY = scale;
			ScrollToHorizontalOffset(x);
			ScrollToVerticalOffset(y);
		}

		private void init()
		{
			_zoomableView.Width = _imageSize.width;
			_zoomableView.Height = _imageSize.height;

			// NOTE: This looks like dead code if the container has not yet rendered.
			if (AutomaticallySetsMinimumScaleOnResize)
			{
				MinimumScale = this.evaluateCurrentZoomToFitScale();
			}
		}

		private Recti visibleRectForScale(double scale)
		{
			// Divides the scroll offsets by scale to get content pixels: offset 300 at scale 2
			// gives x 150. Width and height are kept within 0 to ContentSize - 1.
			return new Recti(
				Math.Max(0, (int)(this.ContentHorizontalOffset / scale)),
				Math.Max(0, (int)(this.ContentVerticalOffset / scale)),
				Math.Max(0, Math.Min(this.ContentSize.width - 1, (int)(this.ViewportWidth / scale))),
				Math.Max(0, Math.Min(this.ContentSize.height - 1, (int)(this.ViewportHeight / scale)))
			);
		}

		// Compose a shared endpoint for all callers, just in case.
		private void sendViewportEvent()
		{
			double scale = this.Scale;
			// The negated test also rejects NaN.
			if (!(scale > 0)) return;  // Avoid division by zero when bailing out

			var pos = this.visibleRectForScale(scale);

			if (ViewportDidMove != null)
			{
				ViewportDidMove(this, new ScrollviewViewportEventArgs() { position = pos });
			}

			// Search canvas children, propagate just-in-case.
			foreach (var obj in this.ContentCanvas.Children)
			{
				object o = obj;
				if (o is ContentControl)
				{
					o = ((ContentControl)o).Content;
				}
				if (o is Delegate)
				{
					(o as Delegate).TLScrollView_viewportDidMoveToPosition(pos, scale);
				}
			}
		}

		// Semantic alias for `sendViewportEvent`.
		private void sendViewportEvent(object sender, ScrollChangedEventArgs e)
		{
			this.sendViewportEvent();
		}

		private double evaluateCurrentZoomToFitScale(double wndW, double wndH)
		{
			// The view has no size yet, so a small fixed scale is returned.
			if (wndW < 0.01 || wndH < 0.01) return 0.05;

			double sx = wndW / _imageSize.width;
			double sy = wndH / _imageSize.height;

			// For example, an 800x600 view and a 1600x900 image give min(0.5, 0.667) = 0.5, times
			// the modifier.
			return Math.Min(sx, sy) * ZoomToFitModifier;
		}

		private double evaluateCurrentZoomToFitScale()
		{
			return this.evaluateCurrentZoomToFitScale(ActualWidth, ActualHeight);
		}

		private double clampScale(double potentialScale)
		{
			return Math.Max(MinimumScale, Math.Min(MaximumScale, potentialScale));
		}

		// Not a built-in event arg/modifier pair type, so check this here when relevant.
		private bool isNavModifierKeyPressed()
		{
			return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
		}

		// Scale while keep the specified point local stationary.
		private void focusingZoom(Point focusPos, double newScale)
		{
			var origin = focusPos;
			// Taken before Scale changes, because the transform moves the point. The new offset
			// puts the same content point under the same control pixel: content x 200 at control x
			// 100, new scale 2, gives offset 300.
			var localisedOrigin = this._zoomableView.TranslatePoint(focusPos, this);
			this.Scale = clampScale(newScale);
			this.ScrollToHorizontalOffset(origin.X * Scale - localisedOrigin.X);
			this.ScrollToVerticalOffset(origin.Y * Scale - localisedOrigin.Y);
		}

		private void onMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (this.isNavModifierKeyPressed())
			{
				// A wheel notch usually has a Delta of 120 (one line), so it zooms by one increment.
				focusingZoom(e.GetPosition(this._zoomableView), Scale + e.Delta / (double)Mouse.MouseWheelDeltaForOneLine * ScaleIncrement);
				e.Handled = true;
			}
			// Else: fall through and let the event trigger scrolling.
		}

		private void onMouseDown(object sender, MouseButtonEventArgs e)
		{
			bool shouldInitiatePan = false;

			if (e.ChangedButton == MouseButton.Left && isNavModifierKeyPressed())
			{
				shouldInitiatePan = true;
			}
			else if (e.ChangedButton == MouseButton.Middle)
			{
				shouldInitiatePan = true;
			}

			if (shouldInitiatePan)
			{
				// Recorded so that only releasing the same button ends the pan.
				_panOriginator = e.ChangedButton;

				// Grab the mouse.  If that failed (because some other object isn't finished with it), then
				// _don't_ mark the event as handled.
				if (this.CaptureMouse())
				{
					e.Handled = true;

					// Just capture the start point; we'll poll for the delta later in Move.
					_panPreviousPoint = e.GetPosition(null);
				}
			}
		}

		private void onMouseMove(object sender, MouseEventArgs e) {
			if (this.IsMouseCaptured && _panPreviousPoint.HasValue)
			{
				e.Handled = true;
				var point = e.GetPosition(null);
				// The offset moves opposite to the pointer, so the content follows the drag:
				// moving 10 px right lowers the offset by 10.
				ScrollToHorizontalOffset(HorizontalOffset + (_panPreviousPoint.Value.X - point.X));
				ScrollToVerticalOffset(VerticalOffset + (_panPreviousPoint.Value.Y - point.Y));
				_panPreviousPoint = point;
			}
		}

		private void onMouseUp(object sender, MouseButtonEventArgs e) {
			if (e.ChangedButton == this._panOriginator && this.IsMouseCaptured)
			{
				this.ReleaseMouseCapture();
				this._panPreviousPoint = null;
			}
		}

		// Whenever this control changes size, update the minimum scale and notify listeners.
		private void onSizeChanged(object sender, SizeChangedEventArgs e)
		{
			this.evaluateCurrentZoomToFitScale(e.PreviousSize.Width, e.PreviousSize.Height);
			if (AutomaticallySetsMinimumScaleOnResize)
			{
				// Recomputed from the new ActualWidth and ActualHeight after the resize.
				this.MinimumScale = this.evaluateCurrentZoomToFitScale();
			}
			this.sendViewportEvent();
		}
		#endregion
		#region Internals

		private Point? _panPreviousPoint = null;

		private MouseButton _panOriginator;

		private void emit(string prop)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(prop));
			}
		}

		#endregion
	}
}
