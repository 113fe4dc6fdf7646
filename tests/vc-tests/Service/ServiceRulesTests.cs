/*
 * Runs a test server with a demo project and drives project state changes through its API,
 * checking the refusal message for each broken rule. The rules covered are the events allowed in
 * each state, admin-reset checks, permissions, ownership of checkouts and requests, signoff rules,
 * mandatory notes, payload integrity and unknown request types. go performs one transition as a
 * user and returns the new state. refused awaits a call that should fail and yields its message,
 * so each assertion pins down the exact reason. admin changes users or setup values in the
 * database between calls, and every test disposes its own server run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CALTADEX.CALVORIX;
using CALTADEX.CALVORIX.SQL;
using CALTADEX.CALVORIX.VersionControl.Comms;
using Xunit;
using static CALTADEX.CALVORIX.CALVORIXProjectEvent;
using static CALTADEX.CALVORIX.CALVORIXProjectState;

namespace CALTADEX.Tests.Service
{
    // The rules the server's jobs rest on, each seen through the server's refusals.
    public class ServiceRulesTests
    {
        static Task<string> refused(Func<Task> f) => ServiceRun.refused(f);

        [Fact]
        public async Task eventsOutsideTheStateTableAreRefused()
        {
            using (var s = new ServiceRun())
            {
                var id = s.demo.project.id;
                // The first payload of the demo log is the current one at the start, and it is
                // passed with every event here.
                var p0 = s.demo.log[0].payloadID;
                // Checks the project's state, then that every event outside the allowed list is
                // refused with the same state message. AdminReset is left out because users
                // without the sys-admin role are refused it earlier, as the next test shows.
                async Task onlyAllowed(CALVORIXProjectState state, params CALVORIXProjectEvent[] allowed)
                {
                    Assert.Equal(state, (await s.api.project(id)).state);
                    foreach (var ev in Enum.GetValues<CALVORIXProjectEvent>().Except(allowed).Except(new[] { AdminReset }))
                        Assert.Equal("Invalid state for event", await refused(() => s.api.transition("super", "super", id, p0, "n", ev)));
                }
                // Active allows checkouts and a signoff request. Cancelling the checkout returns
                // the project to Active so the request can follow.
                await onlyAllowed(Active, Checkout, CheckoutReadonly, RequestSignoff);
                await s.go("super", Checkout, id, p0);
                await onlyAllowed(CheckedOut, Checkin, CancelCheckout);
                await s.go("super", CancelCheckout, id, p0);
                await s.go("super", RequestSignoff, id, p0);
                // A read-only checkout is still possible while a signoff is pending.
                await onlyAllowed(AwaitingSignoff, Signoff, Reject, CancelSignoffRequest, CheckoutReadonly);
            }
        }

        [Fact]
        public async Task adminResetNeedsSysAdminPasswordAndNotes()
        {
            using (var s = new ServiceRun())
            {
                var id = s.demo.project.id;
                // The checks come in this order: role first, then the password passed last, then
                // the notes, where whitespace counts as no notes.
                Assert.Equal("only sys-admin users can perform admin reset", await refused(() => s.go("super", AdminReset, id, "", "n", "super")));
                Assert.Equal("Validation Failed. Incorrect Password", await refused(() => s.go("sys-admin", AdminReset, id, "", "n", "wrong")));
                Assert.Equal("mandatory notes not provided", await refused(() => s.go("sys-admin", AdminReset, id, "", " ", "tl-admin")));
            }
        }

        [Fact]
        public async Task eventsNeedTheirPermission()
        {
            using (var s = new ServiceRun())
            {
                var id = s.demo.project.id;
                var p0 = s.demo.log[0].payloadID;
                // This demo user has no checkout permission. The user below may request a signoff
                // but is refused signing off, even with their own password.
                Assert.Equal("access denied (permissions)", await refused(() => s.go("ann", Checkout, id, p0)));
                await s.go("cara", RequestSignoff, id, p0, "n");
                Assert.Equal("access denied (permissions)", await refused(() => s.go("cara", Signoff, id, p0, "n", "cara")));
            }
        }

        [Fact]
        public async Task onlyTheOwnerEndsACheckoutOrRequest()
        {
            using (var s = new ServiceRun())
            {
                var id = s.demo.project.id;
                var p0 = s.demo.log[0].payloadID;
                await s.go("cara", Checkout, id, p0);
                var byCara = "Ownership violation: this action can only be performed by cara";
                // Whoever checks out owns the checkout, and another user can neither check it in
                // nor cancel it.
                Assert.Equal(byCara, await refused(() => s.go("super", Checkin, id, p0, "n")));
                Assert.Equal(byCara, await refused(() => s.go("super", CancelCheckout, id, p0)));
                await s.go("cara", CancelCheckout, id, p0);
                // Read-only checkouts and signoff requests belong to the user who started them in
                // the same way.
                await s.go("dan", CheckoutReadonly, id, p0);
                Assert.Contains("performed by dan", await refused(() => s.go("eve", CancelCheckoutReadonly, id, p0)));
                await s.go("dan", CancelCheckoutReadonly, id, p0);
                await s.go("cara", RequestSignoff, id, p0, "n");
                Assert.Equal(byCara, await refused(() => s.go("super", CancelSignoffRequest, id, p0, "n")));

                s.admin(q => DBAPIWrite.setupSetValue(q, "require-qc", "True"));
                // With QC required, a new project is added from one file name and a function that
                // gives each file's bytes, and the payload of its first operation is used.
                var qc = (await s.api.addProject((await s.api.users()).First(u => u.name == "ann"), "qc", "", new[] { "q" }, f => new byte[1])).id;
                var q0 = (await s.api.operations(qc)).log[0].payloadID;
                await s.go("ben", CheckoutReadonly, qc, q0);
                // QC events are tied to the owner of the read-only checkout, and a user without QC
                // rights is refused on permission.
                Assert.Contains("performed by ben", await refused(() => s.go("super", QCPass, qc, q0, "n", "super")));
                Assert.Equal("access denied (permissions)", await refused(() => s.go("dan", QCFail, qc, q0, "n", "dan")));
            }
        }

        [Fact]
        public async Task signoffNeedsTheNewestCheckinAndSelfApproveForOnesOwn()
        {
            using (var s = new ServiceRun())
            {
                var id = s.demo.project.id;
                var p0 = s.demo.log[0].payloadID;
                // The user is given checkout rights and Approve, so the later refusal comes from
                // approving their own checkin and not from lacking Approve.
                s.admin(q => DBAPIWrite.updateUser(q, new CALVORIXUser { domain = "", name = "dan", userType = CALVORIXUserType.Internal,
                    permissions = CALVORIXPermissions.Checkout | CALVORIXPermissions.CheckoutReadOnly | CALVORIXPermissions.Approve }));
                await s.go("dan", Checkout, id, p0);
                // push stores a new payload whose id becomes the checkin's, and the signoff
                // request names this newest checkin.
                var p1 = (await s.push("dan", "a.txt", "new")).id;
                await s.go("dan", Checkin, id, p1, "n");
                await s.go("dan", RequestSignoff, id, p1, "n");

                Assert.Equal("Validation Failed. Incorrect Password", await refused(() => s.go("eve", Signoff, id, p1, "n", "wrong")));
                // This overload names two more users, each with a password. A wrong password fails
                // the whole call, the refusal reports each user's check by name, and naming the
                // same user twice is refused.
                Assert.StartsWith("Emergency validation failed", await refused(() =>
                    s.api.transition("eve", "ben", "ben", "super", "wrong", new CALVORIXProject { id = id }, p1, "n", Signoff)));
                Assert.Equal("Emergency validation failed:\nben: OK\nnobody: unknown user", await refused(() =>
                    s.api.transition("eve", "ben", "ben", "nobody", "x", new CALVORIXProject { id = id }, p1, "n", Signoff)));
                Assert.Equal("Emergency validation failed: the two stand-ins must be different users", await refused(() =>
                    s.api.transition("eve", "ben", "ben", "ben", "ben", new CALVORIXProject { id = id }, p1, "n", Signoff)));
                // The older payload can't be signed off once a newer checkin exists, and a payload
                // with no checkin gets a message of its own.
                Assert.Equal("Cannot sign off superseded checkins", await refused(() => s.go("eve", Signoff, id, p0, "n", "eve")));
                Assert.Equal("Invalid signoff: no matching checkin found", await refused(() => s.go("eve", Signoff, id, "none", "n", "eve")));
                // The requester holds Approve yet is refused on their own checkin, while another
                // user with the right password completes the project.
                Assert.Equal("access denied (permissions)", await refused(() => s.go("dan", Signoff, id, p1, "n", "dan")));
                Assert.Equal(Complete, await s.go("eve", Signoff, id, p1, "n", "eve"));
            }
        }

        [Fact]
        public async Task notesAreMandatoryWhereTheSetupSays()
        {
            using (var s = new ServiceRun())
            {
                var id = s.demo.project.id;
                var p0 = s.demo.log[0].payloadID;
                // With this entry true, Checkout goes through without notes, but Checkin and
                // RequestSignoff need them.
                s.admin(q => DBAPIWrite.setupSetValue(q, "mandatory-approve-comment", "true"));
                Assert.Equal(CheckedOut, await s.go("cara", Checkout, id, p0));
                Assert.Equal("mandatory notes not provided", await refused(() => s.go("cara", Checkin, id, p0)));
                Assert.Equal(Active, await s.go("cara", Checkin, id, p0, "done"));
                Assert.Equal("mandatory notes not provided", await refused(() => s.go("cara", RequestSignoff, id, p0)));
                // a setup without the entry asks no notes
                s.admin(q => q.enqueue($"DELETE FROM {DBInit.setup} WHERE skey = @k", CFRDB.p("@k", "mandatory-approve-comment")));
                Assert.Equal(AwaitingSignoff, await s.go("cara", RequestSignoff, id, p0));
            }
        }

        [Fact]
        public async Task tamperedOrMissingPayloadsAreRefused()
        {
            using (var s = new ServiceRun())
            {
                var id = s.demo.project.id;
                var p0 = s.demo.log[0].payloadID;
                // Payloads are stored as zip files named by payload id under the run's payload
                // folder, and one appended byte is enough to be detected.
                var file = Path.Combine(s.dir, "payload", p0 + ".zip");
                File.AppendAllText(file, "x");
                // Reading the content and checking out against the payload both verify the file
                // first.
                Assert.StartsWith("Tampering Detected", await refused(() => s.api.payloadContent(p0)));
                Assert.StartsWith("Tampering Detected", await refused(() => s.go("cara", Checkout, id, p0)));
                File.Delete(file);
                // A deleted file gets a different message from a changed one.
                Assert.StartsWith("Payload file missing", await refused(() => s.api.payloadContent(p0)));
            }
        }

        [Fact]
        public async Task unknownRequestsGetAnErrorReply()
        {
            using (var s = new ServiceRun())
            {
                // A raw client can send a request type the server doesn't know, and the refusal
                // comes back as an error reply that names the type.
                var client = await CALTADEX.CALVORIX.VersionControl.Comms.Client.connect(s.api.baseURI);
                Assert.Equal("Bad request type: nope", await refused(() =>
                    client.request(new XElement("request", new XAttribute("type", "nope")), r => HttpXml.bodyXML(r))));
            }
        }
    }
}
