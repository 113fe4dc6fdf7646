using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.CALVORIX.VersionControl
{
    public static class RevisionNumberCalculator
    {
        /// <summary>
        /// The revision an operation made or worked on: the number of payload-making operations
        /// (Create, Checkin, legacy "Add") in the log up to and including op; with no op, in the
        /// whole log.
        /// </summary>
        public static int revisionNo(IEnumerable<CALVORIXOperation> log, CALVORIXOperation op)
        {
            var upTo = op == null ? log : log.TakeWhile(x => x != op).Append(op);
            return upTo.Count(x => x.operation == CALVORIXProjectEvent.Create || x.operation == CALVORIXProjectEvent.Checkin || x.operation_raw == "Add");
        }
    }
}
