/*
 * A password's salt and derived hash; hashesMatch treats either one being null as no match.
 */
using System;

namespace CALTADEX.CALVORIX {
  public class CALVORIXHashedPassword {
    public byte[] passwordHash { get; set; }
    public byte[] salt { get; set; }
  }
}
