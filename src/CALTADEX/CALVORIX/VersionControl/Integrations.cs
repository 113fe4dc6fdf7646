using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.CALVORIX.Integrate1D;

namespace CALTADEX.CALVORIX.VersionControl
{
    public static class Integrations
    {
        /// <summary>
        /// The 1D gel analysis program; its executable has this name.
        /// </summary>
        public const string integrate1D = "Integrate1D";

        public static IntegrationApp app(string spec)
        {
            if (spec != integrate1D) throw new ArgumentException("Unknown analysis application: " + spec);

            return new IntegrationApp()
            {
                open = args => Process.Start(new ProcessStartInfo(spec, "\"" + args.workingFolder.FullName + "\"") { UseShellExecute = true }),
                auditReport = args => Task.Run(() => auditReport(args)),
            };
        }

        /// <summary>
        /// Runs the combined audit report on the analysis summary, the newest XML file in the
        /// working folder; 1 when there is none.
        /// </summary>
        static int auditReport(IntegrationArgs args)
        {
            var summary = args.workingFolder.GetFiles("*.xml").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (summary == null) return 1;

            new CombinedReport(summary.FullName, args).CreateReport(args.destinationFile.FullName);
            return 0;
        }
    }
}
