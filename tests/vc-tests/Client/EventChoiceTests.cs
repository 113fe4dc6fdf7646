/*
 * Checks CALVORIXEventChoice.eventsFor, which lists the project events a row offers for a state
 * and a user. Each case pairs one state with one permission set and gives the exact events
 * expected, in order.
 */
using CALTADEX.CALVORIX;
using CALTADEX.CALVORIX.VersionControl;
using Xunit;

namespace CALTADEX.Tests.Client
{
    public class EventChoiceTests
    {
        // A project row offers the events its state allows, only those the user holds the permission for.
        [Theory]
        [InlineData(CALVORIXProjectState.Active, CALVORIXPermissions.Checkout, new[] { CALVORIXProjectEvent.Checkout, CALVORIXProjectEvent.RequestSignoff })]
        [InlineData(CALVORIXProjectState.Active, CALVORIXPermissions.CheckoutReadOnly, new[] { CALVORIXProjectEvent.CheckoutReadonly })]
        [InlineData(CALVORIXProjectState.QCCheckedOutReadonly, CALVORIXPermissions.QC, new[] { CALVORIXProjectEvent.QCPass, CALVORIXProjectEvent.QCFail })]
        [InlineData(CALVORIXProjectState.AwaitingSignoff, CALVORIXPermissions.Approve, new[] { CALVORIXProjectEvent.Signoff, CALVORIXProjectEvent.Reject })]
        [InlineData(CALVORIXProjectState.Complete, CALVORIXPermissions.Approve | CALVORIXPermissions.QC, new CALVORIXProjectEvent[0])]
        public void rowOffersAllowedEventsTheUserMaySend(CALVORIXProjectState state, CALVORIXPermissions permissions, CALVORIXProjectEvent[] expected)
        {
            // The user carries only a name, the active flag and permissions. A Complete project
            // offers nothing, even to a user holding both Approve and QC.
            Assert.Equal(expected, CALVORIXEventChoice.eventsFor(state, new CALVORIXUser { name = "ann", active = true, permissions = permissions }));
        }
    }
}
