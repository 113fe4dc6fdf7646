/*
 * Shows images from a list of files one at a time, with their size, bit depth, calibration wedge
 * steps and histogram, plus the raw and calibrated value under the mouse. All display data sits in
 * a STATE value held by a GenericStore. Each change is a function from old state to new state,
 * which the store's reducer applies, and the store's listener makes the new state the DataContext.
 * The converters added to Resources turn that state into what the bindings show. Files are read
 * off the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CALTADEX.CalibrationKit;
using CALTADEX.ImageKit;
using CALTADEX.ImageKit.Internal;
using CALTADEX.StateKit;
using CALTADEX.UIKit;
using Rect = System.Windows.Rect;
using CALTADEX.Kit;

namespace CALTADEX.Tools
{
    public partial class InspectorWindow : Window
    {
        /// <summary>
        /// STATE is a struct, so it is copied when passed; each action changes its own copy and
        /// returns it as the new state.
        /// </summary>
        private struct STATE
        {
            public string[] availableImages { get; set; }
            public bool loading { get; set; }
            public string imageFile { get; set; }
            public ImageMemory image { get; set; }
            public CalibrationInfo calibration { get; set; }
            public int[] histogram { get; set; }
        }

        private static class ACTION 
        {
            public static Func<STATE, STATE> acceptImage(string file, ImageMemory mem)
            {
                return (state) => { 
                    state.imageFile = file;
                    state.image = mem;
                    state.loading = false;
                    // The calibration comes from the image's own tags.
                    state.calibration = mem.Tags.Get<CalibrationInfo>(CustomTags.TLCalibration);
                    state.histogram = new Histogram(mem).reduce(100).values;
                    return state;
                };
            }

        }

        private readonly GenericStore<STATE, Func<STATE, STATE>> _store;

        /// <summary>
        /// The file picked last; a slower read of an earlier pick that ends after it is dropped.
        /// </summary>
        private string requestedFile;

        public InspectorWindow(string[] imageFiles)
        {
            _store = new GenericStore<STATE, Func<STATE, STATE>>
            {
                listener = (newState) =>
                {
                    DataContext = newState;
                },
                state = new STATE
                {
                    availableImages = imageFiles,
                    imageFile = null,
                    loading = true,
                    image = null,
                },
                reducer = (action, state) => {
                    return action(state);
                }
            };

            Resources.Add("fileName", new TLValueConverter((obj, _) =>
            {
                // Shows only the file name of a bound path, and null for anything that isn't a
                // string.
                return f.fp.let(obj as string, s => (s != null ? Path.GetFileName(s) : null));
            }));

            Resources.Add("histogramDrawing", stateConverter(s => { return 
                    (s.histogram != null) 
                    ? histogramDrawing(s.histogram) 
                    : null;
                }));

            Resources.Add("wedgeSteps", stateConverter(s =>
            { 
                // Pairs each wedge step with its position; no calibration gives null.
                return s.calibration?.wedge.steps?.Select((step, index) => new { step, index });
            }));

            Resources.Add("imageBPP", stateConverter(s =>
            {
                // Bit depth is eight times the bytes per pixel, so two bytes show as 16.
                return (s.image != null)
                    ? (8 * s.image.BytesPerPixel)+"" ?? ""
                    : "N/A";
            }));

            Resources.Add("imageDims", stateConverter(s =>
            {
                return (s.image == null)
                    ? "N/A" : $"{s.image.Width} x {s.image.Height}";
            }));

            Resources.Add("imageBitmap", stateConverter(s =>
            {
                return (s.image != null)
                    ? ImageMemoryRenderer.bitmapSource(s.image)
                    : null;
            }));

            // The starting state, with loading set, is bound before the controls are built.
            // imageFiles must hold at least one path, since the first is loaded at once.
            DataContext = _store.state;

            InitializeComponent();

            loadImage(imageFiles[0]);
        }

        Drawing histogramDrawing(int[] histogram) {
			var geom = new GeometryGroup();
            for (int i = 0; i < histogram.Length; i++)
            {
                // One bar per bin, with x at the bin index, width 1 and height the count. For
                // example, [3, 0, 5] gives a bar of height 3 at x 0 and one of height 5 at x 2.
                geom.Children.Add(new RectangleGeometry(new Rect(i, 0, 1, histogram[i])));
            }
            return new GeometryDrawing()
            {
                Geometry = geom,
                Brush = Brushes.Black,
            };
        }

		static IValueConverter stateConverter(Func<STATE, object> f)
		{
			return new TLValueConverter((obj, _) => {
				// The bound value must be the STATE itself, so these converters only work on
				// bindings to the DataContext.
				return f((STATE)obj);
			});
		}


		private async void loadImage(string file)
        {
            // The check after the read runs back on the UI thread. A failed read, even of a
            // superseded pick, still shows a message box.
            requestedFile = file;
            try
            {
                var mem = await Task.Run<ImageMemory>(() => ImageIO.read(file));
                if (file == requestedFile)
                {
                    _store.dispatch(ACTION.acceptImage(file, mem));
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "Inspect Image", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void onChooseImage(object sender, RoutedEventArgs e)
        {
            TLMenu.show(_store.state.availableImages.Select(im =>
            {
                return TLMenuItem.Make(Path.GetFileName(im), () =>
                {
                    loadImage(im);
                });
            }));
        }

        private void onHoverImage(object sender, MouseEventArgs e)
        {
            var position = e.GetPosition(sender as IInputElement);
            // The pointer position is cut to whole pixel coordinates. The raw value, cast to int,
            // indexes the lookup table: pixel 120 shows lookupTable[120] in exponential notation
            // with the wedge's unit, or N/A without calibration.
            var pix = _store.state.image.GetPixelValueS((int)position.X, (int)position.Y);

            _hover.Text = $"{(int)position.X},{(int)position.Y} - pixel: {pix}, calibrated: {(_store.state.calibration == null ? "N/A" :
                $"{_store.state.calibration.lookupTable[(int)pix].ToString("e")} ({_store.state.calibration.wedge.unitName})")}";
        }

        private void onUnhoverImage(object sender, MouseEventArgs e)
        {
            _hover.Text = "";
        }
    }
}
