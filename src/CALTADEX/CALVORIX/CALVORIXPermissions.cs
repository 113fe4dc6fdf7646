using System;

namespace CALTADEX.CALVORIX {
  /// <summary>
  /// Stored by name (ToString / Enum.Parse), so the names matter and the values don't.
  /// </summary>
  [Flags]
  public enum CALVORIXPermissions {
    None = 0,
    Checkout = 0x1,
    CheckoutReadOnly = 0x2,
    Approve = 0x4,
    QC = 0x8,
    EmergencyLogin = 0x10,
    AddProject = 0x20,
    SelfApprove = 0x40,
  }
}
