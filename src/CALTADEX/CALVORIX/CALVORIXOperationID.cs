using System;

namespace CALTADEX.CALVORIX {
  /// <summary>
  /// Operation names of the v1.4 store, read only by the upgrade to db-version 3.
  /// </summary>
  public enum CALVORIXOperationID {
    Add,
    Create,
    Checkout,
    UndoCheckout,
    CheckoutReadonly,
    UndoCheckoutReadonly,
    Checkin,
    Approve,
    UndoApprove,
  }
}
