/*
 * The outcome of a logon check; LogOnApi gives the reason "unknown user" for a null user.
 */
using System;

namespace CALTADEX.CALVORIX {
  public class CALVORIXPasswordValidationResult {
    public bool validated { get; set; }
    public string reason { get; set; }
  }
}
