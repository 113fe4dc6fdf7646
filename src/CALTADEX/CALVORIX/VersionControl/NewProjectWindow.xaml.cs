/*
 * Runs a dialog that collects files and a name for a new project, checks each image's embedded
 * hash, and uploads everything in one call. The file list and busy text live in a GenericStore:
 * each ACTION carries a function from the old STATE to a new one, and the listener sets each new
 * state as DataContext so the bindings refresh. Adding a file puts it in the list as pending, then
 * reads it as a TIFF and checks its hash off the UI thread before dispatching the result. onOK
 * then refuses to upload until files exist, none are pending, the name is unused on the server and
 * every failed file has been flagged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Threading.Tasks;
using CALTADEX.StateKit;
using System.Collections.Immutable;
using CALTADEX;

using CALTADEX.CALVORIX.VersionControl.Comms;
using System.Windows;
using CALTADEX.UIKit;
using System.Windows.Media;
using CALTADEX.ImageLib.TIFF;
using CALTADEX.ImageLib.Mimera;
using CALTADEX.f;

namespace CALTADEX.CALVORIX.VersionControl
{
	class InputItem
	{
		public string filename { get; set; }
		public MimeraHash.Verification hashVerification { get; set; }
		/// <summary>
		/// True while the hash check has not reported yet, since every file is added with None.
		/// </summary>
		public bool verifying => hashVerification == MimeraHash.Verification.None;
		public bool verified => hashVerification == MimeraHash.Verification.Verified;
		public bool notverified => hashVerification == MimeraHash.Verification.NotVerified;
		public bool verificationna => hashVerification == MimeraHash.Verification.NotApplicable;
		/// <summary>
		/// Set directly on the listed item by the override buttons, not through an action.
		/// </summary>
		public bool verificationFailOverride { get; set; }
	}

	public partial class NewProjectWindow : Window
	{
		readonly GenericStore<STATE, ACTION> store;
		/// <summary>
		/// A struct, so each perform delegate gets a copy and changing it leaves the previous state
		/// untouched.
		/// </summary>
		struct STATE
		{
			public string busyText { get; set; }
			public System.Collections.Immutable.ImmutableList<InputItem> files { get; set; }
		}

		class ACTION
		{
			public string name { get; private set; }
			public Func<STATE, STATE> perform { get; private set; }
			public static ACTION setBusyText(string text) {
				return new ACTION() {
					name = "SET-BUSY-TEXT",
					perform = delegate (STATE s) {
						s.busyText = text;
						return s;
					}
				};
			}
			public static ACTION addFiles(IEnumerable<InputItem> files) {
				return new ACTION() {
					name = "ADD-FILES",
					perform = delegate (STATE s) {
						// A path already listed is not added again, so choosing the same file twice
						// keeps one entry.
						s.files = s.files.AddRange(files.Where(f => !s.files.Any(x => x.filename == f.filename)));
						return s;
					}
				};
			}
			/// <summary>
			/// ImmutableList.Remove compares with default equality, which for InputItem is by
			/// reference, and removes only the first match; if the instance is absent, the list
			/// comes back unchanged.
			/// </summary>
			public static ACTION removeFile(InputItem file) {
				return new ACTION() {
					name = "REMOVE-FILE",
					perform = delegate (STATE s) {
						s.files = s.files.Remove(file);
						return s;
					}
				};
			}
			/// <summary>
			/// Matches by filename, so every duplicate entry of the same path gets the result. The
			/// rebuilt item does not copy verificationFailOverride, so any override is reset.
			/// </summary>
			public static ACTION verify(string file, MimeraHash.Verification verification) {
				return new ACTION() {
					name = "VERIFY-FILE",
					perform = delegate (STATE s) {
						// Match by filename; if the file was removed before its check finished,
						// nothing matches and the list is unchanged.
						s.files = s.files.Select(x => {
							if (x.filename == file) {
								return new InputItem() {
									filename = x.filename,
									hashVerification = verification
								};
							}
							return x;
						}).ToImmutableList();
						return s;
					}
				};
			}
		}

		readonly CALVORIXUser user;
		readonly ClientAPI CALVORIX;

		public NewProjectWindow(CALVORIXUser addingUser, ClientAPI api)
		{
			store = new GenericStore<STATE, ACTION>() {
				listener = s => DataContext = s,
				reducer = (action, state) => action.perform(state),
				state = new STATE() {
					busyText = null,
					files = ImmutableList.Create<InputItem>()
				}
			};
			CALVORIX = api;
			this.user = addingUser;
			// The listener only runs on dispatch, so the empty initial state is bound here.
			DataContext = store.state;
			// Added before InitializeComponent so markup that refers to this key can find it while
			// loading: pending is yellow, NotVerified red, Verified green, and anything else, such
			// as NotApplicable, fuchsia.
			Resources.Add("verificationVisualization", new TLValueConverter((obj, _) => {
				var status = (MimeraHash.Verification)obj;
				switch (status) {
					case MimeraHash.Verification.None: {return Brushes.Yellow; }
					case MimeraHash.Verification.NotVerified: {return Brushes.Red; }
					case MimeraHash.Verification.Verified: {return Brushes.Green; }
					default: {return Brushes.Fuchsia; }
				}
			}, null));

			InitializeComponent();
		}
		
		void onChooseFile(object sender, RoutedEventArgs e)
		{
			var fileDialog = new OpenFileDialog();
			fileDialog.RestoreDirectory = true;
			fileDialog.Title = "Choose Files";
			fileDialog.Multiselect = true;
			fileDialog.Filter = AppInputFileTypes.filterString();
			if (fileDialog.ShowDialog().GetValueOrDefault()) {
				
				foreach (var f in fileDialog.FileNames) {
					// Only the first chosen file names the project, and only when the box is
					// blank.
					if (_name.Text.Trim().Length < 1) {
						_name.Text = Path.GetFileNameWithoutExtension(f);
					}
					addFile(f);
				}
			}
		}

		async void addFile(string f)
		{
			if (this._name.Text.Length < 1) {
				_name.Text = Path.GetFileNameWithoutExtension(f);
			}
			var file = new InputItem {
				filename = f,
				hashVerification = MimeraHash.Verification.None,
			};
			// Listed as pending first so it shows at once and onOK blocks until the result
			// arrives.
			store.dispatch(ACTION.addFiles(new[] { file }));

			MimeraHash.Verification verification;
			try {
				var tif = await CALTADEX.ImageLib.TIFF.IO.read(file.filename);
				// Hashing runs on the thread pool; the await resumes on the UI thread, so the
				// following dispatch runs there.
				verification = await Task.Run(() => {
					return CALTADEX.ImageLib.Mimera.MimeraHash.verify(tif);
				});
				store.dispatch(ACTION.verify(file.filename, verification));
			}
			catch (Exception e) {
				// Only this message (no TIFF) maps to NotApplicable; any other failure to read or
				// hash marks the file NotVerified, which the user must flag to upload it.
				if (e.Message.StartsWith("Unsupported version")) {
					store.dispatch(ACTION.verify(file.filename, MimeraHash.Verification.NotApplicable));
				}
				else {
					store.dispatch(ACTION.verify(file.filename, MimeraHash.Verification.NotVerified));
				}
			}
		}

		void onRemoveFile(object sender, RoutedEventArgs e)
		{
			f.ui.withTag(sender, (InputItem s) => {
				store.dispatch(ACTION.removeFile(s));
			});
		}

		async void onOK(object sender, RoutedEventArgs e)
		{
			// The window stays disabled through the checks and the upload, and every early return
			// enables it again.
			IsEnabled = false;

			try {
				var projectName = _name.Text.Trim();
				var notes = _notes.Text.Trim();

				if (this.store.state.files.Count < 1) {
					MessageBox.Show("No files specified", "New Project", MessageBoxButton.OK, MessageBoxImage.Hand);
					IsEnabled = true;
					return;
				}
				else if (this.store.state.files.Any(f => f.hashVerification == MimeraHash.Verification.None)) {
					MessageBox.Show("File verification pending - please wait", "New Project", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					IsEnabled = true;
					return;
				}
				else if (!await validProjectName(projectName)) {
					MessageBox.Show("Invalid project name", "New Project", MessageBoxButton.OK, MessageBoxImage.Hand);
					IsEnabled = true;
					return;
				}
				else if (this.store.state.files.Any(f => f.notverified && !f.verificationFailOverride))  {
					MessageBox.Show("Some images are not secure - manually flag them as acceptable", "New Project", MessageBoxButton.OK, MessageBoxImage.Hand);
					IsEnabled = true;
					return;
				}
				else {
					/* DS and SET files are uploaded with the image paths they list reduced to bare file names */
					var fs = this.store.state.files; Dictionary<string, byte[]> content = new Dictionary<string, byte[]>();
					foreach (var file in fs) {
							
						if (Path.GetExtension(file.filename).ToLower() == ".ds") {
							var ds = new DSFile(File.ReadAllText(file.filename));
							for (var fi = 0; fi < ds.numImages; fi++) {
								ds[fi] = Path.GetFileName(ds[fi]);
							}
							// Keyed by the bare file name the server stores; Dictionary.Add throws on a
							// name that appears twice in the list, which lands in the catch below.
							content.Add(Path.GetFileName(file.filename), Encoding.UTF8.GetBytes(ds.ToString()));
						}
						else if (Path.GetExtension(file.filename).ToLower() == ".set") {
							// Each line of a set file becomes its bare name, e.g. "C:\imgs\a.tif"
							// becomes "a.tif"; blank lines stay blank.
							var ds = string.Join(Environment.NewLine, File.ReadAllLines(file.filename).Select(x=> Path.GetFileName(x)));
							content.Add(Path.GetFileName(file.filename), Encoding.UTF8.GetBytes(ds));
						}
						else {
							// Any other file is sent byte for byte; every file is held in memory
							// until the upload ends.
							content.Add(Path.GetFileName(file.filename), File.ReadAllBytes(file.filename));
						}

					}
					store.dispatch(ACTION.setBusyText("Uploading..."));
					// The server gets the names and pulls each file's bytes through the callback
					// from the dictionary filled above.
					await CALVORIX.addProject(this.user, projectName,
						notes, content.Keys, f => {
							 return content[f];
						 });
				}

				IsEnabled = true;
				// Setting DialogResult closes the dialog and makes ShowDialog return true.
				DialogResult = true;
			}
			catch (Exception ex) {
				// A read, parse, duplicate-name or upload failure all land here and leave the
				// window open for another try.
				MessageBox.Show($"Failed to Create Project: {ex.Message}", "Create Project", MessageBoxButton.OK, MessageBoxImage.Hand);
				IsEnabled = true;
			}
		}
		
		async Task<bool> validProjectName(string name)
		{
			// The name is valid only when the server reports no project with it; an empty name is
			// sent as is.
			return !await this.CALVORIX.projectExists(name);
		}

		void onFileDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetData(DataFormats.FileDrop) is string[] d && d.Length > 0) {
				foreach (var f in d) {
					// Unlike the chooser, a dropped file names the project inside addFile, which
					// does not trim the box first.
					addFile(f);
				}
			}
		}

		void onFileDragOver(object sender, DragEventArgs e)
		{
			e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
		}

		void onOverrideYES(object sender, RoutedEventArgs e)
		{
			// The item is changed in place and nothing is dispatched, so the listener does not
			// run; onOK reads the flag from the same instance.
			f.ui.withTag(sender, (InputItem i) => { i.verificationFailOverride = true; });
		}

		void onOverrideNO(object sender, RoutedEventArgs e)
		{
			f.ui.withTag(sender, (InputItem i) => { i.verificationFailOverride = false; });
		}
	}
}
