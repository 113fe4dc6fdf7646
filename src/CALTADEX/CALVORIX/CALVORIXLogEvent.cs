/*
 * A logged action with its users, machine, action name, content and timestamp, as plain properties
 * with no checks.
 */
using System;

namespace CALTADEX.CALVORIX {
  public class CALVORIXLogEvent {
    public string vcuser { get; set; }
    public string winuser { get; set; }
    public string machine { get; set; }
    public string logaction { get; set; }
    public string logcontent { get; set; }
    public DateTime timestamp { get; set; }
  }
}
