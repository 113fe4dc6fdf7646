using System.Diagnostics;
using System.IO;
using System.Windows;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// The user manual is UserManual.pdf beside the program, opened in the reader the system has for it.
    /// </summary>
    public static class UserManual
    {
        public static void openUserManual()
        {
            var manual = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "UserManual.pdf");
            if (!File.Exists(manual))
            {
                MessageBox.Show("The user manual is not installed (" + manual + ")", OEM.SuiteName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Process.Start(new ProcessStartInfo(manual) { UseShellExecute = true });
        }
    }
}
