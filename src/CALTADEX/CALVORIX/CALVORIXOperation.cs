using System;

namespace CALTADEX.CALVORIX {
  public class CALVORIXOperation {
    public string projectID { get; set; }
    public string payloadID { get; set; }
    public string notes { get; set; }
    public string user { get; set; }
    public DateTime timestamp { get; set; }

    /// <summary>
    /// The event name as stored; older stores hold names (such as "Add") that are no event.
    /// </summary>
    public string operation_raw { get; set; }

    public CALVORIXProjectEvent operation {
      get => Enum.TryParse(operation_raw, out CALVORIXProjectEvent ev) ? ev : CALVORIXProjectEvent.Unknown;
      set => operation_raw = value.ToString();
    }

    /// <summary>
    /// AdminReset needs none: sys-admin holds no permissions and is checked by user type.
    /// </summary>
    public static CALVORIXPermissions requiredPermission(CALVORIXProjectEvent ev) {
      switch (ev) {
        case CALVORIXProjectEvent.Create:
          return CALVORIXPermissions.AddProject;
        case CALVORIXProjectEvent.Checkout:
        case CALVORIXProjectEvent.Checkin:
        case CALVORIXProjectEvent.CancelCheckout:
        case CALVORIXProjectEvent.RequestSignoff:
        case CALVORIXProjectEvent.CancelSignoffRequest:
          return CALVORIXPermissions.Checkout;
        case CALVORIXProjectEvent.CheckoutReadonly:
        case CALVORIXProjectEvent.CancelCheckoutReadonly:
          return CALVORIXPermissions.CheckoutReadOnly;
        case CALVORIXProjectEvent.QCPass:
        case CALVORIXProjectEvent.QCFail:
          return CALVORIXPermissions.QC;
        case CALVORIXProjectEvent.Signoff:
        case CALVORIXProjectEvent.Reject:
          return CALVORIXPermissions.Approve;
        default:
          return CALVORIXPermissions.None;
      }
    }
  }
}
