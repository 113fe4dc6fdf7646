// Version 3: Calibration added
using System;

namespace CALTADEX.CALVORIX {
  public static class SCHEMA_VERSION {
    /// <summary>
    /// N is the integer value of Release_v2_Calibration, which is 3 because the enum counts up from
    /// InitialTestingVersion = 1.
    /// </summary>
    public const int N = (int)SV.Release_v2_Calibration;

    /// <summary>
    /// Private, so callers see only N; a new version member changes N only if the line above is
    /// updated.
    /// </summary>
    private enum SV {
      InitialTestingVersion = 1,
      Release_v1,
      Release_v2_Calibration,
    }
  }
  public enum CALVORIXUserType {
    SysAdmin = 0,
    Internal,
    Windows,
    Service,
  }

  /// <summary>
  /// Unassigned = 0 is the default for an uninitialized state field.
  /// </summary>
  public enum CALVORIXProjectState {
    Unassigned = 0,
    AwaitingQC,
    AwaitingSignoff,
    SignoffCheckedOutReadonly,
    QCCheckedOut,
    QCCheckedOutReadonly,
    Active,
    CheckedOut,
    CheckedOutReadonly,
    Complete,
    CompleteCheckedOut,
  }

  /// <summary>
  /// Unknown = 0 is the default for an uninitialized event value.
  /// </summary>
  public enum CALVORIXProjectEvent {
    Unknown = 0,
    Create,
    QCFail,
    QCPass,
    Checkout,
    CheckoutReadonly,
    Checkin,
    CancelCheckout,
    CancelCheckoutReadonly,
    Signoff,
    Reject,
    RequestSignoff,
    CancelSignoffRequest,
    AdminReset,
  }
}
