/*
 * A WPF window that opens a secure folder and installs or controls a Windows service for it. Its
 * state lives in a TLDict set as the DataContext, and it writes two keys there. "connected" holds
 * a Connected snapshot or null, and "status" holds a message. onOpen fills both keys. The service
 * buttons go through runService, which shows failures in a message box.
 */
using System;
using System.IO;
using System.Windows;
using CALTADEX.CALVORIX.Admin.MainWindowState;
using CALTADEX.CALVORIX.SQL;
using CALTADEX.Kit;

namespace CALTADEX.CALVORIX.Admin
{
    /// <summary>
    /// opens a secure folder, shows its users, setup and server settings, and runs the service commands
    /// </summary>
    public partial class MainWindow : Window
    {
        const string serviceName = "vc-service";
        private TLDict _dc = new TLDict();

        public MainWindow()
        {
            // The dictionary is assigned before InitializeComponent builds the bindings.
            DataContext = _dc;
            InitializeComponent();
        }

        void onOpen(object sender, RoutedEventArgs e)
        {
            var r = CALVORIXConnect.connect(_folder.Text, null);
            if (r.status != CALVORIXConnectStatus.OK)
            {
                // On a failed connect, "connected" is cleared so the window does not keep showing
                // a previously opened folder.
                _dc["connected"] = null;
                _dc["status"] = r.statusString;
                return;
            }
            try
            {
                // IsChecked is nullable; an indeterminate (null) checkbox counts as unchecked.
                var showInactive = _showInactive.IsChecked == true;
                // The Connected state is built inside CFRDB.open on the new connection. If that
                // throws, the catch below clears the state and shows the message.
                _dc["connected"] = CFRDB.open(r.connection, () => new Connected(r.calvorix, showInactive));
                _dc["status"] = "Connected to " + _folder.Text;
            }
            catch (Exception ex)
            {
                _dc["connected"] = null;
                _dc["status"] = ex.Message;
            }
        }

        /// <summary>
        /// Only WindowsServiceException is caught. Status becomes "Done" only on success. On
        /// failure the message box shows the error and the status text is left unchanged.
        /// </summary>
        void runService(Action action)
        {
            try
            {
                action();
                _dc["status"] = "Done";
            }
            catch (WindowsServiceException ex)
            {
                MessageBox.Show(this, ex.Message, Title);
            }
        }

        /// <summary>
        /// The service command line is the exe beside this program plus the folder, for example
        /// "C:\app\vc-service.exe /sf=D:\secure".
        /// </summary>
        void onInstall(object sender, RoutedEventArgs e) => runService(() => WindowsService.install(serviceName,
            Path.Combine(AppContext.BaseDirectory, "vc-service.exe") + " /sf=" + _folder.Text));
        void onStart(object sender, RoutedEventArgs e) => runService(() => WindowsService.start(serviceName));
        void onStop(object sender, RoutedEventArgs e) => runService(() => WindowsService.stop(serviceName));
        void onUninstall(object sender, RoutedEventArgs e) => runService(() => WindowsService.uninstall(serviceName));
        // query gives sc's own text, failures included, and throws no WindowsServiceException
        void onQuery(object sender, RoutedEventArgs e) => _dc["status"] = WindowsService.query(serviceName);
    }
}
