/*
 * A user with a type, an active flag and permission flags, which hasPermission checks.
 */
using System;

namespace CALTADEX.CALVORIX {
  public class CALVORIXUser {
    public static readonly CALVORIXUser none = new CALVORIXUser { domain = "", name = "", active = false, permissions = CALVORIXPermissions.None, userType = CALVORIXUserType.Internal };

    public string domain { get; set; }
    public string name { get; set; }
    public bool active { get; set; }
    public CALVORIXPermissions permissions { get; set; }
    public CALVORIXUserType userType { get; set; }

    /// <summary>
    /// Every bit of p must be held, so None always passes, while Checkout|Approve fails for a user
    /// holding only Checkout.
    /// </summary>
    public bool hasPermission(CALVORIXPermissions p) => (permissions & p) == p;
  }
}
