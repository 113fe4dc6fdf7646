using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CALTADEX.Kit;
using CALTADEX.UIKit;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// The editor's view: mode toolbar and keys, the image with the guide image and the active
    /// mode's overlay in a TLScrollView, the mode's sidebar, the channel list, and the editor's
    /// commands. A failing command shows its message in the error line.
    /// </summary>
    public partial class ImageEditorWindow : UserControl {
        /// <summary>
        /// Children are added image, guide, overlay; later canvas children draw on top, so the
        /// guide covers the image and the mode's overlay covers both.
        /// </summary>
        public ImageEditorWindow(ImageEditorViewController c) {
            this.c = c;
            InitializeComponent();

            // Stretch.None and top-left alignment keep one image pixel at one canvas unit, before
            // viewTransform applies.
            var image = new Image { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            image.SetBinding(Image.SourceProperty, new Binding("displayImage") { Source = c });
            // Only the main image takes viewTransform; the guide is drawn without it.
            image.SetBinding(UIElement.RenderTransformProperty, new Binding("viewTransform") { Source = c });
            // The guide ignores hit testing, so clicks reach the image and the overlay beneath it.
            var guide = new Image { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
            guide.SetBinding(Image.SourceProperty, new Binding("guideImage") { Source = c });
            guide.SetBinding(UIElement.OpacityProperty, new Binding("guideImageOpacity") { Source = c });
            var overlay = new TLViewControllerHost();
            overlay.SetBinding(TLViewControllerHost.viewControlerProperty, new Binding("mode.mode.viewController") { Source = c });
            _scroll.ContentCanvas.Children.Add(image);
            _scroll.ContentCanvas.Children.Add(guide);
            _scroll.ContentCanvas.Children.Add(overlay);

            // The scroll extent is the display bitmap's pixel size; with no bitmap it is 1×1, so
            // the scroll view never gets a zero size.
            _scroll.SetBinding(TLScrollView.ContentSizeProperty, new Binding("displayImage") {
                Source = c,
                Converter = new TLValueConverter((o, _) => o is BitmapSource b ? new Sizei(b.PixelWidth, b.PixelHeight) : new Sizei(1, 1))
            });
            // Overlays follow the zoom through TLScrollView.Delegate (ROI handles, translate handle).
            _scroll.ViewportDidMove += (_, e) => (c.mode.mode.viewController as TLScrollView.Delegate)?.TLScrollView_viewportDidMoveToPosition(e.position, _scroll.Scale);
            // A tunnelling preview event runs before the overlay's own handlers, so a handled zoom
            // click never reaches them.
            _scroll.ContentCanvas.PreviewMouseLeftButtonDown += onZoomClick;

            KeyDown += onModeKey;
            // Focus is needed for the mode keys in onModeKey to arrive; fitting waits for Loaded
            // so the viewport has its size.
            Loaded += (_, __) => { Focus(); _scroll.zoomToFit(); };
        }

        public ImageEditorViewController c { get; private set; }

        /// <summary>
        /// Exceptions end here: only the message is shown and nothing is rethrown.
        /// </summary>
        void run(Action a) {
            try {
                a();
            }
            catch(Exception ex) {
                c.displayError(ex.Message);
            }
        }

        /// <summary>
        /// In zoom mode a click zooms in at the pointer, and Ctrl+click zooms out.
        /// </summary>
        void onZoomClick(object sender, MouseButtonEventArgs e) {
            if(c.mode != c.zoomMode)
                return;
            // Zooming in and out use reciprocal factors, so a click and a Ctrl+click cancel out:
            // scale 2 → 3 → 2.
            var factor = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 1 / 1.5 : 1.5;
            _scroll.zoomAtPoint(e.GetPosition(_scroll.ContentCanvas), _scroll.Scale * factor);
            // Marking the click handled keeps it from the mode's overlay.
            e.Handled = true;
        }

        /// <summary>
        /// A mode's key (M, Z, C, T, R, I) switches to it, except while typing in a text box.
        /// </summary>
        void onModeKey(object sender, KeyEventArgs e) {
            // Any modifier skips the shortcut, so Ctrl+Z and other command keys still reach their
            // commands.
            if(e.OriginalSource is TextBoxBase || Keyboard.Modifiers != ModifierKeys.None || c.empty)
                return;
            // If several modes share a key, the first in the list wins.
            var m = c.modes.FirstOrDefault(x => x.shortcutKey == e.Key);
            if(m != null) {
                // Only a matched key is marked handled; other keys keep routing.
                run(() => c.mode = m);
                e.Handled = true;
            }
        }

        /// <summary>
        /// With no image loaded, the editing commands stay disabled.
        /// </summary>
        void canEditImage(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = !c.empty; }
        void canMultiplex(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = c.supportsMultiplex; }
        void canGuideImage(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = c.supportsGuideImage; }
        void canOpen(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = c.supportsOpenImage; }
        void canUndo(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = c.undo.canUndo; }
        void canRedo(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = c.undo.canRedo; }

        /// <summary>
        /// The cast runs inside run, so a parameter that is not a UIMode shows up in the error
        /// line.
        /// </summary>
        void onSetViewMode(object sender, ExecutedRoutedEventArgs e) { run(() => c.mode = (UIMode)e.Parameter); }
        void onInvert(object sender, ExecutedRoutedEventArgs e) { run(c.mod_toggleInvert); }
        void onFlipX(object sender, ExecutedRoutedEventArgs e) { run(c.mod_toggleFlipX); }
        void onFlipY(object sender, ExecutedRoutedEventArgs e) { run(c.mod_toggleFlipY); }
        void onRotateCW(object sender, ExecutedRoutedEventArgs e) { run(c.mod_rotateClockwise); }
        void onRotateACW(object sender, ExecutedRoutedEventArgs e) { run(c.mod_rotateAnticlockwise); }

        /// <summary>
        /// The parameter is "dx,dy" in image pixels.
        /// </summary>
        void onNudge(object sender, ExecutedRoutedEventArgs e) {
            // "-1,0" gives dx = -1 and dy = 0. A parameter without a comma fails on d[1] inside
            // run and shows in the error line.
            var d = ((string)e.Parameter).Split(',');
            run(() => c.mod_translate(int.Parse(d[0]), int.Parse(d[1])));
        }

        void onBrightnessContrast(object sender, ExecutedRoutedEventArgs e) {
            // Only active channels are handed to the dialog. Apply fires after this handler
            // returns, so it needs its own run.
            run(() => TLViewControllerPopupPresenter.popup(
                new ContrastViewController(c.image.components.Where(x => x.active).Select(x => x.imageComponent), cvc => run(() => c.contrastView_didApplyNewValues(cvc))),
                this, PlacementMode.Mouse));
        }

        /// <summary>
        /// The channel is the parameter (from the channel list), or else the first active channel.
        /// </summary>
        void onChangeChannelColor(object sender, ExecutedRoutedEventArgs e) {
            // A parameter of another type falls back to the first active channel; with no active
            // channel nothing opens.
            var comp = e.Parameter as MultiplexedImageComponent ?? c.image.components.FirstOrDefault(x => x.active);
            if(comp == null)
                return;
            // Picker and reset colour both start at the channel's current colour; alpha is hidden,
            // so only the colour is chosen.
            var picker = new ColorPickerViewController { hidesAlpha = true, defaultColor = comp.displayColor };
            picker.color = comp.displayColor;
            // The callback fires later, outside this handler's run, so it is wrapped again.
            picker.didSelectColor = col => run(() => c.setDisplayColor(comp, col));
            TLViewControllerPopupPresenter.popup(picker, this, PlacementMode.Mouse);
        }

        void onAddChannel(object sender, ExecutedRoutedEventArgs e) {
            // The outer run covers only starting the selection; the inner one covers merging the
            // chosen components when they arrive.
            run(() => c.dataSource.imageBillDataSource_selectComponentImages(c, comps => run(() => c.incoporateImageComponents(comps))));
        }

        void onRemoveChannel(object sender, ExecutedRoutedEventArgs e) {
            run(() => c.removeChannel((MultiplexedImageComponent)e.Parameter));
        }

        /// <summary>
        /// The new multiplexed image opens in an editor of its own, which the data source hosts.
        /// </summary>
        void onCreateMultiplex(object sender, ExecutedRoutedEventArgs e) {
            // The new editor shares this editor's defaults and data source and takes the chosen
            // name as its header.
            run(() => c.dataSource.imageBillDataSource_createMultiplexImage(c, (name, img, comps) => run(() => {
                var editor = new ImageEditorViewController(c.defaults) { dataSource = c.dataSource, header = name };
                editor.image = img;
                c.dataSource.imageBillDataSource_spawnNew(c, editor);
            })));
        }

        void onOpenGuideImage(object sender, ExecutedRoutedEventArgs e) {
            run(() => c.dataSource.imageBillDataSource_selectGuideImage(c, (name, mem) => c.loadGuideImage(name, mem, null)));
        }

        void onToggleGuideImage(object sender, ExecutedRoutedEventArgs e) { run(c.toggleGuideImageOpacity); }

        void onOpen(object sender, ExecutedRoutedEventArgs e) {
            run(() => c.dataSource.imageBillDataSource_selectMainImage(c, (name, img) => run(() => c.image = img)));
        }

        void onUndo(object sender, ExecutedRoutedEventArgs e) { run(c.undo.undo); }
        void onRedo(object sender, ExecutedRoutedEventArgs e) { run(c.undo.redo); }

        /// <summary>
        /// Saves the edited image at guide size through the data source, and marks it as saved.
        /// </summary>
        void onSave(object sender, ExecutedRoutedEventArgs e) {
            // The milestone is set only after saving returns; a failing save leaves it unmarked.
            run(() => {
                c.dataSource.imageBillDataSource_saveImage(c, c.processImage(true));
                c.markMilestone();
            });
        }

        /// <summary>
        /// These are plain routed events, not commands, and nothing in them can fail.
        /// </summary>
        void onShowSidebar(object sender, RoutedEventArgs e) { c.showSidebar = true; }
        void onHideSidebar(object sender, RoutedEventArgs e) { c.showSidebar = false; }
    }
}
