using System;
using System.Linq;

namespace CALTADEX.CALVORIX {
  public class CALVORIXProjectLog {
    public CALVORIXProjectLog(CALVORIXProject project, CALVORIXOperation[] log) {
      this.project = project;
      this.log = log;
    }

    public CALVORIXProject project { get; private set; }
    /// <summary>
    /// Operations in time order, oldest first.
    /// </summary>
    public CALVORIXOperation[] log { get; private set; }
    /// <summary>
    /// The newest operation (the list's row shows it).
    /// </summary>
    public CALVORIXOperation latest => log?.LastOrDefault();
  }
}
