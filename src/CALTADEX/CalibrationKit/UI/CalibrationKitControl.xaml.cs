/*
 * Provides the calibration screen, where the user picks a step wedge, loads a scan, drags two
 * points across the wedge in the image, sets curve type, inversion and display spectrum, and saves
 * a calibration file. All screen state is one CalState held in a GenericStore; each handler
 * dispatches a CalAction, the reducer runs action.perform, and the listener makes the returned
 * state the new DataContext. Handlers that change a persisted choice write it back to
 * CalibrationSettings after dispatching, using the state that dispatch returns. Bindings read
 * CalState through converters registered as resources in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Security.Cryptography;
using CALTADEX;
using CALTADEX.f;
using CALTADEX.Kit;
using CALTADEX.UIKit;
using CALTADEX.ImageKit;
using CALTADEX.StateKit;
using f = CALTADEX.f;
using System.Linq.Expressions;
using System.Collections.Immutable;
using Microsoft.Win32;
using System.Collections;

namespace CALTADEX.CalibrationKit.UI
{
    public partial class CalibrationKitControl : UserControl
    {
        /// <summary>
        /// Current screen state; dispatch returns the new state, which callers use to read indexes
        /// and values they then persist.
        /// </summary>
        private GenericStore<CalState, CalAction> store;

        /// <summary>
        /// The host's persisted choices: read once to build the initial state, then updated after
        /// each matching dispatch.
        /// </summary>
        public interface CalibrationSettings
        {
            StepWedge[] wedges { get; }
            int activeWedge { get; set; }
            void setWedges(IEnumerable<StepWedge> newWedges, int active);
            CurveType curveType { get; set; }
            bool invert { get; set; }
            String displaySpectrum { get; set; }

            void saveCalibrationFile(CalibrationInfo calibrationFileContent);
        }
        private CalibrationSettings settings;



        /// <summary>
        /// Converters are added to Resources before InitializeComponent, so they already exist when
        /// the markup loads and looks them up.
        /// </summary>
        public CalibrationKitControl(CalibrationSettings settings)
        {
            this.settings = settings;
            // Replacing DataContext on every dispatch makes every converter that takes the whole
            // CalState run again.
            this.store = new GenericStore<CalState, CalAction> { state = initialState(settings), listener = newState => {
                this.DataContext = newState;
            }, reducer = (action, state) => action.perform(state)};


            Resources.Add("curveTypes", Enum.GetValues(typeof(CurveType)).Cast<CurveType>().ToArray());
            // The create button is enabled only when a wedge is chosen and both drag points lie
            // strictly inside the loaded image; the point check alone drives the two visibility
            // converters.
            Resources.Add("canCreateCalibrationFile", new TLValueConverter((obj, _) => ((CalState)obj).let(s => s.activeWedge != null && validApplication(s.wedgeApplication, s.wedgeImage))));
            Resources.Add("visibleWhenApplicationIsGood", new TLValueConverter((obj, _) => ((CalState)obj).let(s => validApplication(s.wedgeApplication, s.wedgeImage) ? Visibility.Visible : Visibility.Collapsed)));
            Resources.Add("visibleWhenApplicationIsBad", new TLValueConverter((obj, _) => ((CalState)obj).let(s => validApplication(s.wedgeApplication, s.wedgeImage) ? Visibility.Collapsed : Visibility.Visible)));
            Resources.Add("displayImage", new TLValueConverter((obj, _) => CalUIMemo.displayImage((CalState)obj)));
            // The viewbox is the image's pixel size, for example Rect(0, 0, 2000, 300) for a 2000
            // by 300 scan; with no image a 1 by 1 box keeps the drawing from having an empty
            // extent.
            Resources.Add("applicationDrawingViewbox", new TLValueConverter((obj, _) => ((CalState)obj).let(state => state.wedgeImage == null ? new Rect(0, 0, 1, 1) : new Rect(0, 0, state.wedgeImage.Width, state.wedgeImage.Height))));
            // Values arrive in binding order: container width, container height, then the state,
            // so the markup must keep that order.
            Resources.Add("applicationDrawing", new TLMultiValueConverter((objs, _) => ((double)objs[0]).let((double)objs[1], (CalState)objs[2], (containerW, containerH, s) => CalUIMemo.applicationVisual(s, containerW, containerH))));
            // Each notch becomes an opaque stop at position p, and the brush runs left to right
            // across the element.
            Resources.Add("spectrumAsGradient", new TLValueConverter((obj, _) => ((CalState)obj).let( s =>
                 new LinearGradientBrush(new GradientStopCollection(s.displaySpectrum.notches.Select(n => new GradientStop(Color.FromArgb(255, n.c.r, n.c.g, n.c.b), n.p))))
                 { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) })));


            // The listener only fires on dispatch, so the first state is set here by hand.
            this.DataContext = store.state;
            InitializeComponent();
        }

        public CALTADEX.ImageKit.ImageMemory wedgeImage { get { return this.store.state.wedgeImage; } }

        /// <summary>
        /// A stored index outside the wedge list, such as -1, or 3 with three wedges, leaves no
        /// active wedge; a missing spectrum name falls back to the "TopEndFocus" key.
        /// </summary>
        private CalState initialState(CalibrationSettings settings)
        {
            StepWedge[] wedges = settings.wedges;
            int selected = settings.activeWedge;
            StepWedge active = selected >= 0 && selected < wedges.Length ? wedges[selected] : null;
            return new CalState
            {
                activeWedge = active,
                wedgeApplication = null,
                wedgeImage = null,   // could have issues reading (locked file), so don't try initially.
                wedgeImageFilename = null,
                wedges = wedges.ToImmutableList(), 
                curveType = settings.curveType,
                invert = settings.invert,
                sampleSize = 12,
                displaySpectrum = DisplaySpectrum.spectra[settings.displaySpectrum ?? "TopEndFocus"]
            };
        }

        #region Edit Wedge

        /// <summary>
        /// Builds a menu entry that runs the given action on click.
        /// </summary>
        public Control menuItem(object header, Action selected)
        {
            var item = new MenuItem { Header = header };
            item.Click += delegate { selected(); };
            return item;
        }
        private void onChooseWedge(object sender, RoutedEventArgs e)
        {
            // The persisted index is looked up in the wedge list of the state returned by the
            // dispatch.
            f.ui.showMenu(store.state.wedges.Select(w => menuItem(w.name, () => settings.activeWedge = store.dispatch(CalAction.setActiveWedge(w)).wedges.IndexOf(w))));
        }

        /// <summary>
        /// Both points must lie strictly inside the image: with a 100 by 50 image, a point at x 0
        /// or x 100 fails and (99, 49) passes. A null application or image yields false.
        /// </summary>
        internal static bool validApplication(WedgeApplication application, ImageMemory image) =>
            image != null && application?.a.x > 0 && application?.a.x < image.Width && application?.b.x > 0 && application?.b.x < image.Width
                          && application?.a.y > 0 && application?.a.y < image.Height && application?.b.y > 0 && application?.b.y < image.Height;

        /// <summary>
        /// The filename and the decoded image are dispatched together; if reading fails, nothing is
        /// dispatched and only the message appears.
        /// </summary>
        private void onBrowseImage(object sender, RoutedEventArgs e)
        {
            f.ui.showDialog(new OpenFileDialog { Title = "Choose Step Wedge Scan", RestoreDirectory = true, Filter = "Supported Images|*.tif|All Files|*.*" },
                            dlg => {
                                try
                                {
                                    var path = dlg.FileName;
                                    store.dispatch(CalAction.setWedgeImage(path, CALTADEX.ImageKit.ImageIO.read(path)));
                                }
                                catch { MessageBox.Show("Failed to load image", "Calibrate", MessageBoxButton.OK, MessageBoxImage.Hand);}
                            });
        }

        /// <summary>
        /// Runs on Loaded, so the handlers attach once per load of the Image. initialApplication is
        /// captured when a drag starts.
        /// </summary>
        private void onAttachImageMouseEvents(object sender, RoutedEventArgs __)
        {
            (sender as Image).let(imageControl => {
                // These locals are shared by all handlers below: the press point and the
                // application to restore if the drag is cancelled.
                Point mouseDown = new Point();
                var initialApplication = store.state.wedgeApplication;
                // A drag starts only with an active wedge and a loaded image; capturing the mouse
                // keeps moves and the release coming to this control.
                imageControl.MouseLeftButtonDown += (_, e) => {
                    store.state.let(s => {
                        if (s.activeWedge != null && s.wedgeImage != null)
                        {
                            mouseDown = e.GetPosition(imageControl);
                            initialApplication = s.wedgeApplication;
                            imageControl.CaptureMouse();
                        }
                    });
                };
                // A right click during a drag cancels it: capture is released and the application
                // from before the drag is restored.
                imageControl.MouseRightButtonUp += (_, ___) => {
                    if (imageControl.IsMouseCaptured)
                    {
                        imageControl.ReleaseMouseCapture();
                        store.dispatch(CalAction.setWedgeApplication(initialApplication));
                    }
                };
                imageControl.MouseMove += (_, e) => {
                    var state = store.state;
                    var image = state.wedgeImage;
                    // The lookup table is only built once an application exists, and the readout
                    // shows its value only then.
                    var lut = state.wedgeApplication != null ? CalUIMemo.lookupTable(state) : null;
                    var d = e.GetPosition(imageControl);
                    d.X = Math.Max(0, Math.Min(image.Width - 1, d.X));   // no nice way to extend mouse interaction outside bounds, this works in a pinch
                    d.Y = Math.Max(0, Math.Min(image.Height - 1, d.Y));
                    // During a drag each move replaces the application, with a at the press point
                    // and b at the clamped pointer, both truncated to whole pixels. Clamping can
                    // put b at 0, which validApplication rejects.
                    if (imageControl.IsMouseCaptured)
                    {
                        var newApplication = new WedgeApplication
                        {
                            a = new Vec2 { x = (int)mouseDown.X, y = (int)mouseDown.Y },
                            b = new Vec2 { x = (int)d.X, y = (int)d.Y }
                        };
                        store.dispatch(CalAction.setWedgeApplication(newApplication));
                    }
                    // The readout shows the raw pixel value, and with a table it adds that value's
                    // table entry to three decimals.
                    if (lut == null)
                        _mouseSampleDisplay.Text = $"{image.GetPixelValueS((int)d.X, (int)d.Y)}";
                    else
                        _mouseSampleDisplay.Text = $"{image.GetPixelValueS((int)d.X, (int)d.Y)} : {lut.table[image.GetPixelValueS((int)d.X, (int)d.Y)]:0.000}";
                    _mouseSampleDisplayCoords.Text = $"x:{(int)d.X}, y:{(int)d.Y}";
                };
                // Releasing the left button ends the drag and keeps the last application.
                imageControl.MouseLeftButtonUp += (_, ___) => {
                    if (imageControl.IsMouseCaptured)
                        imageControl.ReleaseMouseCapture();
                };
                // Leaving the image clears both readouts.
                imageControl.MouseLeave += (_, ___) => { _mouseSampleDisplay.Text = ""; _mouseSampleDisplayCoords.Text = ""; };
            });
        }

        /// <summary>
        /// A new wedge starts with three steps; on OK it is added and made active, and the settings
        /// get the new list with the last index as active.
        /// </summary>
        private void onCreateNewWedge(object sender, RoutedEventArgs e)
        {
            var wedge = new StepWedge { name = "unnamed", unitName = "Diffuse Density", unitSymbol = "", steps = new double[] { 0.05, 0.50, 0.95 } };
            f.ui.showWindow(new WedgeEditWindow(wedge) { Owner = f.ui.findParent<Window>(this), WindowStartupLocation = WindowStartupLocation.CenterOwner }, (wnd, result) => {
                // A null dialog result counts as cancel.
                if (result ?? false)
                {
                    var editedWedge = wnd.editedWedge();
                    var state = store.dispatch(CalAction.addWedge(editedWedge));
                    state = store.dispatch(CalAction.setActiveWedge(editedWedge));
                    settings.setWedges(state.wedges, state.wedges.Count - 1);

                }
            });
        }

        private void onEditWedge(object sender, RoutedEventArgs e)
        {
            editWedge(store.state.activeWedge);
        }

        /// <summary>
        /// The index is taken once, before the window opens, and used both to delete and to save.
        /// The delete callback confirms first, then sets DialogResult false so the result handler
        /// does not save the wedge just deleted.
        /// </summary>
        private void editWedge(StepWedge wedge)
        {
            store.state.wedges.IndexOf(wedge).let(index =>
            f.ui.showWindow(new WedgeEditWindow(wedge, wnd => {
                if (MessageBox.Show($"Delete {wedge.name}?", "Confirm Step Wedge Deletion", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                {
                    var state = store.dispatch(CalAction.deleteWedge(index));
                    wnd.DialogResult = false;
                    // The persisted active index is -1 when the state has no active wedge after
                    // the deletion.
                    settings.setWedges(state.wedges, state.activeWedge == null ? -1 : state.wedges.IndexOf(state.activeWedge));
                }
            }) { Owner = f.ui.findParent<Window>(this), WindowStartupLocation = WindowStartupLocation.CenterOwner }, (dlg, result) => {
                if (result ?? false)
                {
                    // The edited wedge replaces the one at its index, and that index becomes the
                    // persisted active one.
                    var state = store.dispatch(CalAction.setWedge(index, dlg.editedWedge()));
                    settings.setWedges(state.wedges, index);
                }
            }));
        }

        /// <summary>
        /// Deletes without asking; the settings are synced the same way as for a deletion from the
        /// editor.
        /// </summary>
        private void deleteWedge(StepWedge wedge)
        {
            store.state.wedges.IndexOf(wedge).let(index =>
            {
                var state = store.dispatch(CalAction.deleteWedge(index));
                settings.setWedges(state.wedges, state.activeWedge == null ? -1 : state.wedges.IndexOf(state.activeWedge));
            });
        }

        #endregion


        /// <summary>
        /// AddedItems[0] is the newly selected curve type.
        /// </summary>
        private void onChooseCurve(object sender, SelectionChangedEventArgs e)
        {
            ((CurveType)e.AddedItems[0]).let(curveType =>
            {
                store.dispatch(CalAction.setCurveType(curveType));
                settings.curveType = curveType;
            });
        }

        private void onInvert(object sender, RoutedEventArgs e)
        {
            var state = store.dispatch(CalAction.invert());
            // The persisted flag is read back from the new state, not computed here.
            settings.invert = state.invert;
        }

        /// <summary>
        /// The menu's first, disabled item shows the wedge name.
        /// </summary>
        private void onWedgeAdvanced(object sender, MouseButtonEventArgs e)
        {
            // The menu appears only if there is an active wedge: the Action form of let skips null.
            store.state.activeWedge.let<StepWedge>(w =>
               f.ui.showMenu(new Control[]
               {
                   new MenuItem { IsEnabled = false, Header = w.name },
                   new Separator(),
                   menuItem("Edit", () => editWedge(w)),
                   menuItem("Delete", () => deleteWedge(w)),
               }));
        }




        /// <summary>
        /// The saved info combines the active wedge, the curve, a hash and path of the scan, the
        /// machine name and the lookup table built from the current state.
        /// </summary>
        private void onGenerateFile(object sender, RoutedEventArgs e)
        {
            store.state.let(s =>
            {
                // The filename is hashed again at save time, so the file must still be readable;
                // when it is not, a message says so and nothing is saved.
                // The timestamp uses the local culture's short date format.
                try
                {
                    settings.saveCalibrationFile ( 
                        new CalibrationInfo { 
                            wedge = s.activeWedge,
                            curveType = s.curveType,
                            imageHash = fileHash(s.wedgeImageFilename),
                            imageFile = s.wedgeImageFilename,
                            pc = System.Environment.MachineName,
                            timestamp = DateTime.Now.ToShortDateString(),
                            manuallyInverted = s.invert,
                            lookupTable = CalUIMemo.lookupTable(s).table
                        });
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    MessageBox.Show("Failed to read the scan file\r\n\r\n" + ex.Message, "Calibrate", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            });
        }

        /// <summary>
        /// Reads the whole file and returns its SHA-256 as hex without dashes: BitConverter gives
        /// "AB-CD-…", so the 32 bytes become 64 characters.
        /// </summary>
        public static string fileHash(String file)
        {
            using (var stream = System.IO.File.OpenRead(file))
            {
                using (var sha = new SHA256Managed())
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }

        /// <summary>
        /// One menu item per spectrum key; picking one dispatches that spectrum and persists its
        /// key, and the invert entry follows a separator.
        /// </summary>
        private void onChooseSpectrum(object sender, RoutedEventArgs e)
        {
            var spectrumMenuItems = DisplaySpectrum.spectra.Keys.Select(k => menuItem(k, () =>
            {
                store.dispatch(CalAction.setDisplaySpectrum(DisplaySpectrum.spectra[k]));
                settings.displaySpectrum = k;
            }));
            f.ui.showMenu(spectrumMenuItems.Concat(new Control[] {new Separator(),
                menuItem("Invert Pixel Intensities",() =>invert()),
            }));
        }

        /// <summary>
        /// Shared by the spectrum menu and the onInvert handlers, so each path persists the new
        /// flag the same way.
        /// </summary>
        private void invert()
        {
            var state = store.dispatch(CalAction.invert());
            settings.invert = state.invert;
        }

        /// <summary>
        /// Same as the RoutedEventArgs overload, for events that pass plain EventArgs.
        /// </summary>
        private void onInvert(object sender, EventArgs e)
        {
            invert();
        }


    }
}
