/*
 * A payload record holding its id, content hash, user and timestamp, with no behaviour of its own.
 */
using System;

namespace CALTADEX.CALVORIX {
  public class CALVORIXPayload {
    public string hash { get; set; }
    public string id { get; set; }
    public string user { get; set; }
    public DateTime timestamp { get; set; }
  }
}
