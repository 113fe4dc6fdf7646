/*
 * A project record; its state is what CALVORIXEventChoice uses to find the events a row offers.
 */
using System;

namespace CALTADEX.CALVORIX {
  public class CALVORIXProject {
    public string id { get; set; }
    public string name { get; set; }
    public string notes { get; set; }
    public DateTime createdTimestamp { get; set; }
    public CALVORIXProjectState state { get; set; }
  }
}
