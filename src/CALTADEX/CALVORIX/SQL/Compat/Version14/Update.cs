/*
 * Estimates a project's current state from its stored operations. The first inferState loads the
 * project's operation types, oldest first. The second cancels each undo against the action it
 * reverses and maps the last surviving operation to a CALVORIXProjectState.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;


namespace CALTADEX.CALVORIX.SQL.Compat.Version14
{
	public static class Update
	{
		public static CALVORIXProjectState inferState(
			IDbConnection c,
			String pid)
		{
			// Operation types are parsed by name. A stored name that is not a CALVORIXOperationID
			// member makes Enum.Parse throw.
			return inferState(
				CFRDB.readerSelect(
					CFRDB.command(c, $"SELECT optype FROM vc_operation WHERE project = @pid ORDER BY timestamp", CFRDB.p("@pid", pid)),
					r => (CALVORIXOperationID)Enum.Parse(typeof(CALVORIXOperationID), r.GetString(0))
				).ToArray());
		}

		public static CALVORIXProjectState inferState(
			CALVORIXOperationID[] log)
		{
			//remove mathed pairs of undo and action, yielding an approximate result
			List<CALVORIXOperationID> trimmed = log.ToList();
			// LastIndexOf with undoIndex as its start searches backward, so a found action always
			// lies before the undo; removing undoIndex first keeps actionIndex valid.
			bool removePair(CALVORIXOperationID undo, CALVORIXOperationID action)
			{
				int undoIndex = trimmed.LastIndexOf(undo);
				if (undoIndex < 0)
					return false;

				int actionIndex = trimmed.LastIndexOf(action, undoIndex);

				if (actionIndex < 0 || actionIndex > undoIndex)
					throw new NotSupportedException("Broken history: found an undo that did not relate to an action");

				trimmed.RemoveAt(undoIndex);
				trimmed.RemoveAt(actionIndex);
				return true;
			}
			// After each removal, the short-circuit || restarts with Approve pairs. Example:
			// Create, Checkout, UndoCheckout, Checkout trims to Create, Checkout, which gives
			// CheckedOut.
			while (removePair(CALVORIXOperationID.UndoApprove, CALVORIXOperationID.Approve)
				|| removePair(CALVORIXOperationID.UndoCheckout, CALVORIXOperationID.Checkout)
				|| removePair(CALVORIXOperationID.UndoCheckoutReadonly, CALVORIXOperationID.CheckoutReadonly));

			// An empty history makes Last throw.
			var lastOperation = trimmed.Last();
			switch (lastOperation)
			{
				case CALVORIXOperationID.Create:
				case CALVORIXOperationID.Add:
					return CALVORIXProjectState.Active;

				case CALVORIXOperationID.Approve:
					return CALVORIXProjectState.Complete;

				case CALVORIXOperationID.Checkin:
					return CALVORIXProjectState.Active;

				case CALVORIXOperationID.Checkout:
					return CALVORIXProjectState.CheckedOut;

				case CALVORIXOperationID.CheckoutReadonly:
					// A readonly checkout is treated as checkout of completed work when an Approve
					// survives the trimming.
					if(trimmed.Any(x => x == CALVORIXOperationID.Approve))
						return CALVORIXProjectState.CompleteCheckedOut;
					else
						return CALVORIXProjectState.CheckedOutReadonly;

				default:
					return CALVORIXProjectState.Unassigned;
			}
		}

	}
}
