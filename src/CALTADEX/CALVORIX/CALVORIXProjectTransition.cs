/*
 * Defines the project state machine as a flat table of (before, event, after) rows. The rows are
 * grouped into normal work, sign-off, QC and completed-project states. Callers find the allowed
 * events for a state by filtering on before. The next state is found by matching both before and
 * event, because one event leads to different states from different starting states. No (before,
 * event) pair appears twice, so that match gives at most one row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.CALVORIX {
  /// <summary>
  /// The project state machine: each row is one event allowed in one state and the state it leads
  /// to. AdminReset is not in the table; the server allows it in any state to sys-admin users.
  /// </summary>
  public class CALVORIXProjectTransition {
    /// <summary>
    /// The state the project must be in for this row to apply.
    /// </summary>
    public CALVORIXProjectState before { get; set; }
    /// <summary>
    /// The state the project moves to once the event is recorded.
    /// </summary>
    public CALVORIXProjectState after { get; set; }
    public CALVORIXProjectEvent @event { get; set; }

    /// <summary>
    /// The shorthand takes its arguments in reading order (from, event, to), so each table row
    /// reads as one transition.
    /// </summary>
    static CALVORIXProjectTransition t(CALVORIXProjectState before, CALVORIXProjectEvent ev, CALVORIXProjectState after) =>
      new CALVORIXProjectTransition { before = before, @event = ev, after = after };

    /// <summary>
    /// The same event can lead to different states. CancelCheckoutReadonly returns
    /// CheckedOutReadonly to Active, SignoffCheckedOutReadonly to AwaitingSignoff,
    /// QCCheckedOutReadonly to AwaitingQC and CompleteCheckedOut to Complete. Complete can only be
    /// left for a read-only checkout that returns to it.
    /// </summary>
    public static readonly IEnumerable<CALVORIXProjectTransition> projectStateTransitions = new[] {
      t(CALVORIXProjectState.Active, CALVORIXProjectEvent.Checkout, CALVORIXProjectState.CheckedOut),
      t(CALVORIXProjectState.Active, CALVORIXProjectEvent.CheckoutReadonly, CALVORIXProjectState.CheckedOutReadonly),
      t(CALVORIXProjectState.Active, CALVORIXProjectEvent.RequestSignoff, CALVORIXProjectState.AwaitingSignoff),
      t(CALVORIXProjectState.CheckedOut, CALVORIXProjectEvent.Checkin, CALVORIXProjectState.Active),
      t(CALVORIXProjectState.CheckedOut, CALVORIXProjectEvent.CancelCheckout, CALVORIXProjectState.Active),
      t(CALVORIXProjectState.CheckedOutReadonly, CALVORIXProjectEvent.CancelCheckoutReadonly, CALVORIXProjectState.Active),

      t(CALVORIXProjectState.AwaitingSignoff, CALVORIXProjectEvent.Signoff, CALVORIXProjectState.Complete),
      t(CALVORIXProjectState.AwaitingSignoff, CALVORIXProjectEvent.Reject, CALVORIXProjectState.Active),
      t(CALVORIXProjectState.AwaitingSignoff, CALVORIXProjectEvent.CancelSignoffRequest, CALVORIXProjectState.Active),
      t(CALVORIXProjectState.AwaitingSignoff, CALVORIXProjectEvent.CheckoutReadonly, CALVORIXProjectState.SignoffCheckedOutReadonly),
      // the signer reviews a read-only copy, then signs off or rejects it
      t(CALVORIXProjectState.SignoffCheckedOutReadonly, CALVORIXProjectEvent.CancelCheckoutReadonly, CALVORIXProjectState.AwaitingSignoff),
      t(CALVORIXProjectState.SignoffCheckedOutReadonly, CALVORIXProjectEvent.Signoff, CALVORIXProjectState.Complete),
      t(CALVORIXProjectState.SignoffCheckedOutReadonly, CALVORIXProjectEvent.Reject, CALVORIXProjectState.Active),

      t(CALVORIXProjectState.AwaitingQC, CALVORIXProjectEvent.CheckoutReadonly, CALVORIXProjectState.QCCheckedOutReadonly),
      t(CALVORIXProjectState.AwaitingQC, CALVORIXProjectEvent.Checkout, CALVORIXProjectState.QCCheckedOut),
      // QC is judged on a read-only copy; a failed project waits for a fix (Checkout, Checkin) and QC again
      t(CALVORIXProjectState.QCCheckedOutReadonly, CALVORIXProjectEvent.QCPass, CALVORIXProjectState.Active),
      t(CALVORIXProjectState.QCCheckedOutReadonly, CALVORIXProjectEvent.QCFail, CALVORIXProjectState.AwaitingQC),
      t(CALVORIXProjectState.QCCheckedOutReadonly, CALVORIXProjectEvent.CancelCheckoutReadonly, CALVORIXProjectState.AwaitingQC),
      t(CALVORIXProjectState.QCCheckedOut, CALVORIXProjectEvent.Checkin, CALVORIXProjectState.AwaitingQC),
      t(CALVORIXProjectState.QCCheckedOut, CALVORIXProjectEvent.CancelCheckout, CALVORIXProjectState.AwaitingQC),

      t(CALVORIXProjectState.Complete, CALVORIXProjectEvent.CheckoutReadonly, CALVORIXProjectState.CompleteCheckedOut),
      t(CALVORIXProjectState.CompleteCheckedOut, CALVORIXProjectEvent.CancelCheckoutReadonly, CALVORIXProjectState.Complete),
    };

    /// <summary>
    /// The result is materialised with ToArray, so callers get a fixed list. For Active it is
    /// Checkout, CheckoutReadonly and RequestSignoff, in table order. A state with no rows gives an
    /// empty list.
    /// </summary>
    public static IEnumerable<CALVORIXProjectEvent> possibleEventsForProjectState(CALVORIXProjectState state) =>
      projectStateTransitions.Where(x => x.before == state).Select(x => x.@event).ToArray();
  }
}
