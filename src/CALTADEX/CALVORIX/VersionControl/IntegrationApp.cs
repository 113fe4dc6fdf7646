using System;
using System.Threading.Tasks;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// An analysis application: open starts it on the args' working folder; auditReport writes its
    /// audit report of that folder to args.destinationFile and gives 0 on success.
    /// </summary>
    public class IntegrationApp
    {
        public Action<IntegrationArgs> open { get; set; }
        public Func<IntegrationArgs, Task<int>> auditReport { get; set; }
    }
}
