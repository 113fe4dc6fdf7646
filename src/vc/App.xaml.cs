using System;
using System.Windows;
using CALTADEX.CALVORIX.VersionControl;
using CALTADEX.UIKit;

namespace vc
{
    /// <summary>
    /// The version-control client: shows the main window, which connects (or, in a Mimera build, shows the
    /// EULA and checks the licence first).
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The filter button's tooltip: the filter's name and the dates it covers.
            Resources.Add("findConvert", new TLValueConverter((filter, _) => filter is Filter f ? Filters.contextualTitle(DateTime.Now, f) : null));
            new MainWindow().Show();
        }

        /// <summary>
        /// The version text in app.ver beside the program, or "N/A" when it can't be read (read by
        /// vc-service's reader, whose assembly sits beside the client).
        /// </summary>
        public static string version() => CALTADEX.CALVORIX.Service.Program.version();

        /// <summary>
        /// The analysis program the client opens projects in and whose audit report it makes.
        /// </summary>
        public static string appSpec()
        {
            return Integrations.integrate1D;
        }
    }
}
