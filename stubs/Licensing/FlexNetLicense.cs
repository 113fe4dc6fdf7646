// Stands in for the licence-manager SDK behind the Mimera build's licence check (not served). The licence
// configuration names a licence source (a licence file or a licence server); no licence server answers
// here, so every check is refused with FlmLicenseRejection. It makes no key and offers no bypass.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CALTADEX.CALVORIX.VersionControl
{
    public static class FlexNetLicense
    {
        public static string licenseFileConfigPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "QuanoRel", "GxP", "Client", "license.cfg");
        }

        /// <summary>
        /// The licence source named in the configuration, or null when it is unreadable or empty.
        /// </summary>
        public static string readConfig(string path)
        {
            try
            {
                var source = File.ReadAllText(path).Trim();
                return source.Length > 0 ? source : null;
            }
            catch
            {
                return null;
            }
        }

        public static Task checkLicense(string licenseSource)
        {
            return Task.Run(() =>
            {
                throw new FlmLicenseRejection($"No licence granted by {licenseSource}: no licence server is available");
            });
        }

        /// <summary>
        /// Asks for the licence file and stores its path as the licence source. Cancelling keeps the
        /// configuration as it was.
        /// </summary>
        public static Task configureLicense()
        {
            var dlg = new OpenFileDialog { Title = "Choose License File", Filter = "License Files|*.lic|All Files|*.*" };
            if (dlg.ShowDialog() == true)
            {
                var path = licenseFileConfigPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, dlg.FileName);
            }
            return Task.CompletedTask;
        }
    }
}
