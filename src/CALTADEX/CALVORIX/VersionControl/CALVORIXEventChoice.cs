using System.Linq;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// The actions a project row offers: the events its state allows that the user holds the permission for.
    /// </summary>
    public static class CALVORIXEventChoice
    {
        public static CALVORIXProjectEvent[] eventsFor(CALVORIXProjectState state, CALVORIXUser user)
        {
            return CALVORIXProjectTransition.possibleEventsForProjectState(state)
                .Where(ev => user.hasPermission(CALVORIXOperation.requiredPermission(ev)))
                .ToArray();
        }
    }
}
