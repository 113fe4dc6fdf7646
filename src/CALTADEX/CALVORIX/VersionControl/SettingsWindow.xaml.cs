/*
 * Shows the signed-in user's name and server and edits their working folder. Browse only changes
 * the text box. OK creates the folder, saves its full path through the user's defs and sets
 * DialogResult true; on any error it shows the message and leaves the window open.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// The signed-in user's settings on this machine: the working folder checkouts go to. The server is
    /// shown; it is chosen on the connect screen.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        readonly UserDefs defs;

        public SettingsWindow(CALVORIXUser user)
        {
            InitializeComponent();
            // Looked up once by user name; OK saves the folder into it.
            defs = DefVC.user(user.name);
            _user.Text = user.name;
            _server.Text = MachineDefs.url;
            _workingFolder.Text = defs.workingFolder.FullName;
        }

        void onBrowse(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Working Folder", InitialDirectory = _workingFolder.Text };
            if (dlg.ShowDialog(this) == true)
            {
                _workingFolder.Text = dlg.FolderName;
            }
        }

        void onOK(object sender, RoutedEventArgs e)
        {
            try
            {
                // Creating a folder that already exists succeeds, so an existing folder is
                // accepted. The text is trimmed first.
                var folder = Directory.CreateDirectory(_workingFolder.Text.Trim());
                defs.setWorkingFolder(folder.FullName);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Working Folder", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
