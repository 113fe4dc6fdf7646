/*
 * Settings handed to an IntegrationApp, with no logic of their own; open and the audit report read
 * workingFolder, and CombinedReport receives the whole object.
 */
using System;
using System.IO;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// What an analysis application is handed for a project's checked-out payload.
    /// </summary>
    public class IntegrationArgs
    {
        /// <summary>
        /// Must be set before auditReport runs, since Integrations passes its FullName to the
        /// report as the output path.
        /// </summary>
        public FileInfo destinationFile { get; set; }
        public bool readOnly { get; set; }
        public CALVORIXProject project { get; set; }
        public bool approved { get; set; }
        public DateTime approvalDate { get; set; }
        public DateTime analysisDate { get; set; }
        public int commitRevision { get; set; }
        public string user { get; set; }
        public DirectoryInfo workingFolder { get; set; }
        public string analysisUser { get; set; }
        public string approveUser { get; set; }
        public string calvorixVersion { get; set; }
    }
}
