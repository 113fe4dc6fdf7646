/*
 * Shows a list of project logs fetched from the ClientAPI and offers tools that act on one row at
 * a time. Shared state lives in the TLDict `_dc` (user, filter, items, selectedItem, fetching,
 * fetchError), which the XAML binds to through `DataContext = this`. Row handlers first make the
 * clicked row the selection and then act on `selectedItem`: they run project events through the
 * `_actions` table, make local copies, open the current checkout's working folder, work on its
 * image files, or build PDF reports. Handlers that change server state finish with `refreshList`,
 * which fetches the list again and restores the selection by project id.
 */
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CALTADEX.CalibrationKit.UI;
using CALTADEX.f;
using CALTADEX.ImageEditor;
using CALTADEX.ImageKit;
using CALTADEX.Kit;
using CALTADEX.Tools;
using CALTADEX.UIKit;
using vc;

namespace CALTADEX.CALVORIX.VersionControl
{
	/// <summary>
	/// Interaction logic for ProjectsDisplay.xaml
	/// </summary>
	public partial class ProjectsDisplay : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Backing store for the bindable state; the properties below read and write its string
		/// keys, so a key renamed here must also be renamed in the XAML bindings.
		/// </summary>
		public CALTADEX.Kit.TLDict _dc { get; }
		/// <summary>
		/// Maps each project event to its async handler for a given project log.
		/// `performProjectOperation` indexes it with the event stored in a button's Tag, so an
		/// event with no entry throws, and that error is shown in the "action failed" box.
		/// </summary>
		private readonly IDictionary<CALVORIXProjectEvent, Func<CALVORIXProjectLog, Task>> _actions;

		public CALVORIXUser user
		{
			get => (CALVORIXUser)_dc["user"];
			private set => _dc["user"] = value;
		}

		public CALVORIXUser emergencyAlternateUser1
		{
			get => (CALVORIXUser)_dc["emergencyAlternateUser1"];
			private set => _dc["emergencyAlternateUser1"] = value;
		}

		public CALVORIXUser emergencyAlternateUser2
		{
			get => (CALVORIXUser)_dc["emergencyAlternateUser2"];
			private set => _dc["emergencyAlternateUser2"] = value;
		}

		private bool qcEnabled { get; set; }

		/// <summary>
		/// Set by the host. The search dialog calls it with its save flag and the new Filter; while
		/// it is null, the search result is dropped.
		/// </summary>
		public Action<bool,Filter> requestFilterChange { get; set; }


		/// <summary>
		/// Order matters: `_dc` must exist before the property setters run, and the
		/// "possibleEvents" resource must exist before `InitializeComponent`.
		/// </summary>
		public ProjectsDisplay(CALTADEX.CALVORIX.VersionControl.Comms.ClientAPI api, CALVORIXUser user, CALVORIXUser emergencyAlternateUser1, CALVORIXUser emergencyAlternateUser2)
		{
			_dc = new CALTADEX.Kit.TLDict();
			CALVORIX = api;
			this.user = user;
			this.emergencyAlternateUser1 = emergencyAlternateUser1;
			this.emergencyAlternateUser2 = emergencyAlternateUser2;

			// Each row offers the events its state allows this user. Registered before
			// InitializeComponent, because the XAML looks it up as a StaticResource.
			Resources.Add("possibleEvents", new TLValueConverter((state, _) => CALVORIXEventChoice.eventsFor((CALVORIXProjectState)state, user), null));

			// The XAML binds _dc[...] and the members of this control.
			DataContext = this;
			InitializeComponent();

			// Built after the UI exists. The handlers are given the application's main window, not
			// the window that holds this control.
			_actions = CALVORIXEventOperations.make(Application.Current.MainWindow, api, user, emergencyAlternateUser1, emergencyAlternateUser2);
		}
			
		public CALTADEX.CALVORIX.VersionControl.Comms.ClientAPI CALVORIX
		{
			get;
			private set;
		}

		public Filter filter 
		{ 
			get => (Filter)_dc["filter"]; 
			set => _dc["filter"] = value; 
		}

		/// <summary>
		/// Recomputed on every read from the current filter's query, expanded with the user's name;
		/// reading it when filter is null throws.
		/// </summary>
		public CALVORIXProjectQuery expandedFilter 
		{ 
			get => filter.query.expand(user.name); 
		}


		public CALVORIXProjectLog selectedItem
		{
			get => _dc.objectForKey<CALVORIXProjectLog>("selectedItem");
			set => _dc["selectedItem"] = value;
		}

		/// <summary>
		/// Sets "fetching" so the UI can show progress. On failure the old items stay in place and
		/// the message goes to "fetchError". The catch takes every exception, so "fetching" is
		/// always reset afterwards.
		/// </summary>
		public async Task refreshList()
		{
			_dc["fetching"] = true;
			try
			{
				refreshList(await CALVORIX.projectLog(expandedFilter));
				_dc["fetchError"] = null;
			}
			catch (Exception exc)
			{
				_dc["fetchError"] = exc.Message;
			}
			_dc["fetching"] = false;
		}

		/// <summary>
		/// Sorts newest-created first and reselects by id. For example, if project 7 was selected
		/// and a fresh log with id 7 comes back, that new instance becomes `selectedItem`; if id 7
		/// is gone, the selection is cleared.
		/// </summary>
		public void refreshList(IEnumerable<CALVORIXProjectLog> projects)
		{
			// Remember the selection by project id, not by reference, because the refreshed list
			// contains new CALVORIXProjectLog instances.
			var selected = selectedItem?.project.id;

			var items = projects.OrderByDescending(p => p.project.createdTimestamp).ToArray();

			// If more than one log has the same id, the newest one is chosen because the array is
			// already sorted.
			var selectedItems = items.Where(i => i.project.id == selected).ToArray();

			_dc["items"] = items;
			if (selectedItems.Length < 1)
			{
				selectedItem = null;
			}
			else
			{
				selectedItem = selectedItems[0];
			}

			// The permission is checked again on every refresh, not only at construction.
			_addItemsLink.IsEnabled = user.hasPermission(CALVORIXPermissions.AddProject);
		}

		void onAddItem(object sender, RoutedEventArgs e)
		{
			// The callback refreshes the list whatever the dialog's ok flag is.
			new NewProjectWindow(user, CALVORIX)
			{
				Owner = this.findParent<Window>()
			}
			.showWindow<NewProjectWindow,Task>(async (w,ok) =>
			{
				await refreshList();
			});
		}

		/// <summary>
		/// Works only for projects with a current checkout. The integration is given the latest
		/// Create, Checkin or raw "Add" operation as the revision being analysed.
		/// </summary>
		private void onOpenProjectViaIntegration(object sender, RoutedEventArgs e)
		{
			selectRowOf(sender);
			var proj = selectedItem;
			var myfolder = workingFolderForCheckedoutProject(proj);

			if (myfolder != null)
			{
				// Last operation in qualifying  event set ( which will be 'add' after a commit, etc)
				var last = proj.log.LastOrDefault(x => x.operation == CALVORIXProjectEvent.Create || x.operation == CALVORIXProjectEvent.Checkin || x.operation_raw == "Add" );

				// A log with none of those operations does nothing and shows no message.
				if (last == null) return;

				try
				{
					Integrations.app(vc.App.appSpec()).open.Invoke(argsFor(proj, new DirectoryInfo(myfolder.FullName), last));
				}
				catch (Exception x)
				{
					MessageBox.Show("Analysis Failed (" + x.Message + ")", "Analyse", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
			else
			{
				MessageBox.Show("Project working folder not found.", "Analyse", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		async void onSearchCmd(object sender, ExecutedRoutedEventArgs e)
		{
			try
			{
				// The user names for the search dialog come from the server first, so a failed
				// fetch is shown before the dialog opens.
				var userNames = (await CALVORIX.users()).Select(u => u.name).ToArray();
				var w = new SearchWindow(userNames) { Owner = this.findParent<Window>() };
		
				if (w.ShowDialog()==true)
				{
					requestFilterChange?.Invoke(w.saveFilter, new Filter() { displayName = w.displayName, query = w.queryFilter });
				}
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc.Message, "Search", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		async void onRefreshCmd(object sender, ExecutedRoutedEventArgs e)
		{
			await refreshList();
		}

		/// <summary>
		/// Disables the whole control while it runs. It fetches a local copy of the latest Signoff,
		/// Checkin or raw "Approve" payload and asks the integration to write a PDF, which is
		/// opened only when the integration returns 0.
		/// </summary>
		async void onAnalysisReport(object sender, RoutedEventArgs e)
		{
			this.IsEnabled = false;
			DirectoryInfo folder = null;

			try
			{
				// With no selection this throws, and the catch below shows the message.
				var log = selectedItem.log;
				var proj = selectedItem.project;

				//  find and revision no. of the last analysed version

				var last = log.LastOrDefault(x => x.operation == CALVORIXProjectEvent.Signoff || x.operation == CALVORIXProjectEvent.Checkin || x.operation_raw == "Approve");

				if (last == null)
				{
					MessageBox.Show("Unable to generate report: No qualifying checkin found.", "Analysis Report", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}

				folder = await CALVORIXEventOperations.getLocalCopy(CALVORIX, user.name, selectedItem.project.id, last.payloadID, true);
				
				var revNo = RevisionNumberCalculator.revisionNo(log, last);

				// For example, project "Alpha" at revision 3 gives
				// "AnalysisReport-Alpha-3-<ticks>.pdf" in the user's working folder. The ticks
				// keep repeated reports from overwriting each other.
				var tempFile = Path.Combine(DefVC.user(user.name).workingFolder.FullName,
												string.Format("AnalysisReport-{0}-{1}-{2}.pdf", proj.name, revNo, DateTime.Now.Ticks).withoutBadPathChars());

				var args = argsFor(selectedItem, folder, last);

				args.destinationFile = new FileInfo(tempFile);

				if (await Integrations.app(vc.App.appSpec()).auditReport.Invoke(args) == 0)
				{
					Process.Start(new ProcessStartInfo(tempFile) { UseShellExecute = true });
				}
				else
				{
					MessageBox.Show("Failed to generate report", "View Analysis Report", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc.Message, "View Analysis Report", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				this.IsEnabled = true;
			}

			// Runs whether or not the report succeeded. `folder` is still null when the failure
			// came before the copy was made.
			try
			{
				// This is potentially cached (by the local copy code) so delete at cleanup time
				CALVORIXEventOperations.deleteDir(folder?.FullName);
			}
			catch
			{
				// cached folders persist until the 'last cleanup time' when when will be attempted again
			}
		}

		/// <summary>
		/// Only CheckedOut and QCCheckedOut count as writable; every other state is read-only.
		/// </summary>
		private static bool isReadOnly(CALVORIXProjectState s)
		{
			// Important to let the user know that committing is unavailable in any state but a writable checkout
			return !(s == CALVORIXProjectState.CheckedOut || s == CALVORIXProjectState.QCCheckedOut);
		}

		/// <summary>
		/// Builds the integration arguments for one operation of a project log.
		/// </summary>
		private IntegrationArgs argsFor(CALVORIXProjectLog plog, DirectoryInfo folder, CALVORIXOperation checkin )
		{
			var log = plog.log;

			// Handling : if there is no approved operation as the last, then the project is not in the approved state
			var approve = log.LastOrDefault(x => x.operation == CALVORIXProjectEvent.Signoff);
			// `LastOrDefault` picks by position in the log, so this is whichever of the last
			// Reject or last Checkin appears later.
			var repudiate = log.LastOrDefault(x => x.operation == CALVORIXProjectEvent.Reject || x.operation == CALVORIXProjectEvent.Checkin);

			// Approved only when the latest Signoff is strictly newer than the latest Reject or
			// Checkin. Example: Checkin at t1, then Signoff at t2 gives approved; a Reject at t3
			// after them gives not approved; equal timestamps also give not approved.
			var approved = approve != null && (repudiate == null || repudiate.timestamp < approve.timestamp);

			var revNo = RevisionNumberCalculator.revisionNo(log, checkin);

			var readOnly = isReadOnly(plog.project.state);

			return new IntegrationArgs()
			{
				destinationFile = null,

				readOnly = readOnly,

				project = plog.project,

				approved = approved,
				approvalDate = approved ? approve.timestamp : DateTime.MaxValue,

				analysisDate = checkin?.timestamp ?? DateTime.MaxValue,

				commitRevision = revNo + (readOnly ? 0 : 1), 

				user = user.name,

				workingFolder = folder,

				analysisUser = checkin?.user ?? user.name,
				approveUser = approved ? approve.user : "N/A",

				calvorixVersion = vc.App.version()
			};
		}

		void onShowFetchError(object sender, RoutedEventArgs e)
		{
			// Shows the message stored by the last failed `refreshList`, or a fallback text if
			// none is stored.
			MessageBox.Show((string)_dc["fetchError"] ?? "Unknwon Error", "Fetch Error", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		async void onHistoryPDF(object sender, RoutedEventArgs e)
		{
			// Does nothing without a selection. The PDF is generated only after the user has
			// picked a file name.
			if (selectedItem == null) return;

			var dlg = new Microsoft.Win32.SaveFileDialog()
			{
				Title = "Project History Report",
				Filter = "PDF Files|*.pdf|All Files|*.*",
				FileName = (selectedItem.project.name + "-history.pdf").withoutBadPathChars(),
				RestoreDirectory = true,
				OverwritePrompt = true
			};

			if (dlg.ShowDialog() == true)
			{
				var doc = await OutputPDF.projectHistory(user.name, selectedItem);

				// A null document is skipped without any message.
				if (doc != null)
				{
					try
					{
						doc.Save(dlg.FileName);
						Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
					}
					catch (Exception exc)
					{
						MessageBox.Show(exc.Message, "Project History Report", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
			}
		}

		async void onMultiHistoryPDF(object sender, RoutedEventArgs e)
		{
			// Exports every log in the current list, not just the selection. A missing or
			// non-array "items" value is treated as empty.
			var logsToReport = _dc["items"] as CALVORIXProjectLog[] ?? new CALVORIXProjectLog[0];
			if (logsToReport.Length < 1)
			{
				MessageBox.Show("Nothing to export", "Export Project History", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// Above 50 projects the user must confirm before the dialog opens.
			if ( logsToReport.Length > 50 )
			{
				if ( MessageBox.Show("There are over 50 projects marked for export, this may take a while. Continue?","Combined Audit Report", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No )
				{
					return;
				}
			}

			// The default file name and the report title come from the current time and the active
			// filter.
			var baseFilename = Filters.contextualTitle(DateTime.Now, filter);

			var dlg = new Microsoft.Win32.SaveFileDialog()
			{
				Title = "Combined Audit Report",
				Filter = "PDF Files|*.pdf|All Files|*.*",
				FileName = (baseFilename + ".pdf").withoutBadPathChars(),
				RestoreDirectory = true,
				OverwritePrompt = true
			};

			if (dlg.ShowDialog() == true)
			{
				var doc = await OutputPDF.projectsHistory(user.name, logsToReport, baseFilename);

				if (doc != null)
				{
					try
					{
						doc.Save(dlg.FileName);
						Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
					}
					catch (Exception x)
					{
						MessageBox.Show(x.Message, "Combined Audit Report", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
			}

		}

		/// <summary>
		/// The button's Tag holds the event to run. The control stays disabled until both the
		/// action and the refresh finish, so no second action can start meanwhile.
		/// </summary>
		private void performProjectOperation(object sender, RoutedEventArgs e)
		{
			selectRowOf(sender);
			sender.withTagValue<CALVORIXProjectEvent>(async ev =>
			{
				this.IsEnabled = false;
				try
				{
				
					await _actions[ev](selectedItem);

					await refreshList();
				}
				catch (Exception exc )
				{
					MessageBox.Show(exc.Message, "action failed", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				finally
				{
					this.IsEnabled = true;
				}
			});
		}

		void onView(object sender, RoutedEventArgs e)
		{
			selectRowOf(sender);
			// Here the Tag holds one historic operation. A read-only local copy is made of that
			// operation's payload rather than the latest one.
			sender.withTag<CALVORIXOperation>( async op =>
			{
				this.IsEnabled = false;
				try
				{
					await CALVORIXEventOperations.checkout_generic(CALVORIX, user, selectedItem, CALVORIXProjectEvent.CheckoutReadonly, true, op.payloadID);

					await refreshList();
				}
				catch (Exception exc)
				{
					MessageBox.Show("Could not create a local copy\r\n\r\n" + exc.Message, "View Project", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				finally
				{
					this.IsEnabled = true;
				}
			});
		}

		/// <summary>
		/// Returns null when there is no current checkout. Otherwise it returns the user's local
		/// payload folder for the checkout's payload id; whether that folder exists is not checked
		/// here.
		/// </summary>
		DirectoryInfo workingFolderForCheckedoutProject(CALVORIXProjectLog p)
		{
			var checkout = CALVORIXEventOperations.currentCheckout( p);
			if (checkout != null)
			{				
				return DefVC.user(user.name).user_localPayload(checkout.payloadID);
			}
			return null;
		}

		/// <summary>
		/// Row tools act on the row they sit in: that row becomes the selection first. A Hyperlink
		/// is no Visual, so the search for the row starts at the element holding it.
		/// </summary>
		void selectRowOf(object sender)
		{
			var start = sender is FrameworkContentElement fce ? fce.Parent : (DependencyObject)sender;
			var row = ui.findParent<ListViewItem>(start);
			if (row != null)
			{
				// The row's DataContext is the CALVORIXProjectLog it displays, so setting it here
				// updates the selection in `_dc`.
				selectedItem = (CALVORIXProjectLog)row.DataContext;
			}
		}

		/// <summary>
		/// The working folder of the clicked row's current checkout; without one the user is told
		/// and null comes back.
		/// </summary>
		DirectoryInfo workingFolderOfRow(object sender, string title)
		{
			selectRowOf(sender);
			var folder = workingFolderForCheckedoutProject(selectedItem);
			if (folder == null)
			{
				MessageBox.Show("Project working folder not found.", title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			return folder;
		}

		/// <summary>
		/// Unlike `workingFolderOfRow`, a missing folder is ignored here without telling the user.
		/// </summary>
		void onOpenWorkingFolder(object sender, RoutedEventArgs e)
		{
			selectRowOf(sender);
			var folder = workingFolderForCheckedoutProject(selectedItem);

			if (folder != null)
			{
				Process.Start("explorer.exe", folder.FullName);
			}
		}

		/// <summary>
		/// Only the top level of the folder is searched. Extensions are lowercased before matching,
		/// so "Scan.TIF" matches.
		/// </summary>
		string[] workingTIFFs(string folder)
		{
			var tiffExt = new[] { ".tif", ".tiff", ".gel", ".mel" };
			return Directory.EnumerateFiles(folder).Where(f => tiffExt.Contains(Path.GetExtension(f).ToLower())).ToArray();
		}

		void onCalibrate(object sender, RoutedEventArgs e)
		{
			var folder = workingFolderOfRow(sender, "Calibrate");
			if (folder == null) return;

			var tiffs = workingTIFFs(folder.FullName);
			if (tiffs.Length < 1)
			{
				MessageBox.Show("No calibratable files found in working folder","Calibrate", MessageBoxButton.OK,MessageBoxImage.Error);
				return;
			}

			// The callback gets a file and its calibrated bytes.
			var w = new ApplyWindow(tiffs, (f, bytes) =>
			{
				// backup the image save as TIFF.18847347383
				var tag = DateTime.Now.Ticks.ToString();

				// The original is moved aside before the new bytes are written. For example,
				// "gel1.tif" becomes "gel1#calibration-<ticks>.tif.backup", and its ".backup"
				// extension keeps it out of later `workingTIFFs` results.
				File.Move(f, Path.Combine(folder.FullName, Path.GetFileNameWithoutExtension(f) + "#calibration-" + tag + Path.GetExtension(f) + ".backup"));

				File.WriteAllBytes(f, bytes);

			}) { Owner = this.findParentWindow() };

			w.ShowDialog();
		}

		/// <summary>
		/// Editor data source that supports saving only; every other request throws
		/// NotSupportedException.
		/// </summary>
		class NullDS : ImageEditorDataSource
		{
			public Action<MultiplexedImage> save {get;set;}

			public void imageBillDataSource_createMultiplexImage(ImageEditorViewController c, Action<string, MultiplexedImage, MultiplexedImageComponent[]> completion) { throw new NotSupportedException(); }
			public void imageBillDataSource_saveImage(ImageEditorViewController c, MultiplexedImage image) { save?.Invoke(image); }
			public void imageBillDataSource_selectComponentImages(ImageEditorViewController c, Action<MultiplexedImageComponent[]> completion) { throw new NotSupportedException(); }
			public void imageBillDataSource_selectGuideImage(ImageEditorViewController c, Action<string, ImageMemory> completion) { throw new NotSupportedException(); }
			public void imageBillDataSource_selectMainImage(ImageEditorViewController c, Action<string, MultiplexedImage> completion) { throw new NotSupportedException(); }
			public void imageBillDataSource_spawnNew(ImageEditorViewController c, ImageEditorViewController newEditor) { throw new NotSupportedException(); }

			/// <summary>
			/// Reports guide image, multiplex and open image as unsupported features.
			/// </summary>
			public IDictionary<string, bool> imageBillDataSource_supportedFeatures(ImageEditorViewController c)
			{ 				
				return new Dictionary<string, bool>()
				{ 
					{ ImageEditorFeatures.featureGuideImage, false }, 
					{ ImageEditorFeatures.featureMultiplex , false },
					{ ImageEditorFeatures.featureOpenImage , false },
				};
			}
		}

		void onEditImage(object sender, RoutedEventArgs e)
		{
			var folder = workingFolderOfRow(sender, "Edit Image");
			if (folder == null) return;

			var tiffs = workingTIFFs(folder.FullName);
			if (tiffs.Length < 1)
			{
				MessageBox.Show("No editable files found in working folder", "Edit Image", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// With several candidate files, a menu lets the user choose one and that file is
			// edited; a single file is edited directly.
			if (tiffs.Length > 1)
			{
				// popup menu requiring selection of image to edit
				TLMenu.show(
					tiffs.Select(f => TLMenuItem.Make(
						Path.GetFileNameWithoutExtension(f), 
						()=>editImage(f, folder), null)
					));

				return;
			}

			editImage(tiffs[0], folder);
		}

		void editImage(string file, DirectoryInfo folder)
		{
			// A file the reader refuses (not 8- or 16-bit grey, or no readable TIFF) is reported.
			ImageMemory image;
			try
			{
				image = ImageIO.read(file);
			}
			catch (Exception x)
			{
				MessageBox.Show(x.Message, "Edit Image", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// restores all the last-time settings
			var def = DefVC.user(user.name);
			// Editor settings are kept per user under "img-ed". "include_calibrate" is forced on
			// every time.
			var dict = TLDictXML.parseDict(def.def.getElement("img-ed"));
			dict["include_calibrate"] = true;

			var vc = new ImageEditorViewController(dict);

			vc.dataSource = new NullDS()
			{
				save = edited =>
				{
					// Same backup scheme as calibration, with "#edit-" in the name, before the
					// edited image overwrites the file.
					File.Move(file, Path.Combine(folder.FullName, Path.GetFileNameWithoutExtension(file) + "#edit-" + DateTime.Now.Ticks.ToString() + Path.GetExtension(file) + ".backup"));

					// Only the first component is written, which is the single component built
					// below.
					var dta = ImageIO.write(edited.components[0].imageMemory);

					File.WriteAllBytes(file,dta);
				}
			};

			vc.image = new MultiplexedImage()
			{
				components = new MultiplexedImageComponent[]
				{
					new MultiplexedImageComponent()
					{
						imageComponent = new imageComponent_t()
						{
							colorSpectrum = colorSpectrum_t.def,
							imageMemory = image,
							name = Path.GetFileNameWithoutExtension(file),
							range = HistogramAnalysis.autoLevels(image),
						}
					},
				}
			};

			TLViewControllerPresenter.presentModal(vc, this.findParentWindow(), null);

			// The same dict object handed to the editor is written back once `presentModal`
			// returns.
			def.def.set("img-ed",TLDictXML.valueDictXML(dict));
		}

		void onInspectImage(object sender, RoutedEventArgs e)
		{
			var folder = workingFolderOfRow(sender, "Inspect Image");
			if (folder == null) return;

			var tiffs = workingTIFFs(folder.FullName);

			if (tiffs.Length < 1)
			{
				MessageBox.Show("No qualifying files found in working folder", "Inspect Image", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// All candidate files are passed to the inspector, with no choice step.
			new InspectorWindow(tiffs) { Owner = this.findParentWindow() }.ShowDialog();
		}

		private void onProjectContextMenu(object sender, MouseButtonEventArgs e)
		{
			// Acts on the project in the sender's Tag and does not change the selection. Its
			// single admin item resets the project state on the server and then refreshes the
			// list.
			sender.withTag<CALVORIXProjectLog>(project =>
			{
				ui.showMenu(new MenuItem[]{
					ui.menuItem("ADMIN: Reset Project State",async ()=>
					{
						try
						{
							await CALVORIXEventOperations.resetProject(CALVORIX, this.findParentWindow(), project.project.id);
							await refreshList();
						}
						catch (Exception exc)
						{
							MessageBox.Show(exc.Message, "action failed", MessageBoxButton.OK, MessageBoxImage.Error);
						}
					})	
				});
			});
		}
	}

}
