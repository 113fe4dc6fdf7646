/*
 * Tests the vc-service program end to end, mostly by opening a fresh ServiceRun per test and
 * calling the running service only through ClientAPI. Admin changes such as setup values, expired
 * passwords or inactive users are written straight into the store between calls, and the next
 * client request must reflect them. One test runs the service executable directly to check how it
 * reports a missing secure folder, a missing config or a missing store. Refusals are checked by
 * their exact message text, taken from the exception the client raises.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CALTADEX.CALVORIX;
using CALTADEX.CALVORIX.SQL;
using CALTADEX.CALVORIX.VersionControl.Comms;
using CALTADEX.Tests.Backend;
using Xunit;
using static CALTADEX.CALVORIX.CALVORIXProjectEvent;
using static CALTADEX.CALVORIX.CALVORIXProjectState;

namespace CALTADEX.Tests.Service
{
    // One test a job group of vc-service, driven only through ClientAPI.
    public class ServiceTests : TempFolders
    {
        [Fact]
        public async Task versionAndUsers()
        {
            // The using block disposes the run, which stops the service and deletes its store.
            using (var s = new ServiceRun())
            {
                // The service reports its listen address through the log callback once it has
                // started.
                Assert.Contains(s.log, l => l.StartsWith("listening on http://127.0.0.1:"));
                // A second connection sends a bare request element of type 'version' and reads the
                // XML body. Its appver attribute must equal the trimmed text of app.ver beside the
                // test binaries.
                var version = await (await CALTADEX.CALVORIX.VersionControl.Comms.Client.connect(s.api.baseURI)).request(new XElement("request", new XAttribute("type", "version")), r => HttpXml.bodyXML(r));
                Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "app.ver")).Trim(), version.Attribute("appver").Value);
                var users = (await s.api.users()).ToDictionary(u => u.name);
                // These are the users created by init-demo, compared in the order the service
                // returns them.
                Assert.Equal(new[] { "sys-admin", "ann", "ben", "cara", "dan", "eve", "super" }, users.Keys);
                Assert.Equal(CALVORIXUserType.SysAdmin, users["sys-admin"].userType);
                // ben must hold exactly these three permission flags and no others.
                Assert.Equal(CALVORIXPermissions.CheckoutReadOnly | CALVORIXPermissions.QC | CALVORIXPermissions.EmergencyLogin, users["ben"].permissions);
            }
        }

        [Fact]
        public void withoutSecureFolderOrConfigTheProgramLogsWhyAndEnds()
        {
            // With no /sf argument, the program exits with code 0 and writes only this line to the
            // console.
            Assert.Equal((0, "No secure folder specified in args" + Environment.NewLine), CliTests.run("vc-service", null, "/log=console"));
            var dir = Directory.CreateDirectory(temp()).FullName;
            var log = Path.Combine(dir, "logs", "service.log");
            // With a secure folder but no server.config, the exit code is non-zero and the error
            // is written to the log file under the logs folder.
            Assert.NotEqual(0, CliTests.run("vc-service", null, "/sf=" + dir, "/log=" + log).code);
            Assert.Contains($"Could not find file '{Path.Combine(dir, "server.config")}'", File.ReadAllText(log));
            // a server.config but no store
            CALTADEX.CALVORIX.Service.Config.writeSample(Path.Combine(dir, "server.config"));
            // A sample config without a store lets the program exit with 0 after logging the
            // failed database connection.
            var r = CliTests.run("vc-service", null, "/sf=" + dir, "/log=console");
            Assert.Equal(0, r.code);
            Assert.Contains("Database Connection failed, status: FailNoSqlFile", r.output);
            // a log file named without a folder is written in the working folder
            var name = "vc-service-" + Guid.NewGuid().ToString("N") + ".log";
            // A bare file name is resolved against the working folder, so the file is read and
            // deleted there.
            Assert.Equal(0, CliTests.run("vc-service", null, "/log=" + name).code);
            Assert.Contains("No secure folder specified in args", File.ReadAllText(name));
            File.Delete(name);
        }

        [Fact]
        public async Task validatePasswordAndEmergencyAccess()
        {
            using (var s = new ServiceRun())
            {
                // In the demo store each user's password equals the user's name.
                Assert.True((await s.api.validatePassword("ann", "ann")).validated);
                Assert.Equal("Incorrect Password", (await s.api.validatePassword("ann", "x")).reason);
                s.admin(q =>
                {
                    // An expiry period of 30 days together with expirePassword makes ben's
                    // password expired. The service sees these changes on the next request.
                    DBAPIWrite.setupSetValue(q, "password-expire-days", "30");
                    DBAPIWrite.expirePassword(q, "ben");
                    DBAPIWrite.setUserActive(q, "cara", false);
                });
                Assert.Equal("Password Expired", (await s.api.validatePassword("ben", "ben")).reason);
                Assert.Equal("inactive user", (await s.api.validatePassword("cara", "cara")).reason);
                // An unknown user is not a result with a reason but a thrown error whose message
                // is 'invalid user'.
                Assert.Equal("invalid user", await ServiceRun.refused(() => s.api.validatePassword("nobody", "x")));

                // dan is followed by two name and password pairs, and one result comes back per
                // pair, in the same order.
                var both = (await s.api.validateEmergencyAccess("dan", "eve", "eve", "super", "super")).ToArray();
                Assert.True(both[0].validated && both[1].validated);
                var one = (await s.api.validateEmergencyAccess("dan", "eve", "eve", "nobody", "x")).ToArray();
                Assert.True(one[0].validated);
                Assert.False(one[1].validated);
                // When both pairs name eve, the first validates and the second does not, so one
                // person cannot fill both places.
                Assert.Equal(new[] { true, false }, (await s.api.validateEmergencyAccess("dan", "eve", "eve", "eve", "eve")).Select(r => r.validated));
            }
        }

        [Fact]
        public async Task setPassword()
        {
            using (var s = new ServiceRun())
            {
                s.admin(q =>
                {
                    // With repeat prevention on, the swap back to 'ann' below is refused.
                    DBAPIWrite.setupSetValue(q, "password-prevent-repeats", "true");
                    DBAPIWrite.addUser(q, new CALVORIXUser { domain = "LAB", name = "win", active = true, userType = CALVORIXUserType.Windows }, CALVORIXCrypto.hash("win"));
                });
                // A Windows-type user is refused by type, even though a hashed password is stored
                // for it.
                Assert.Equal("Cannot set password for windows user: win", await ServiceRun.refused(() => s.api.setPassword("win", "win", "Longer12!")));
                Assert.Contains("Failed to verify existing password", await ServiceRun.refused(() => s.api.setPassword("ann", "wrong", "Fresh1")));
                Assert.True(await s.api.setPassword("ann", "ann", "Fresh1"));
                Assert.True((await s.api.validatePassword("ann", "Fresh1")).validated);
                Assert.False((await s.api.validatePassword("ann", "ann")).validated);
                // 'ann' is refused because it was this user's earlier password.
                Assert.Equal("Passwords cannot be re-used", await ServiceRun.refused(() => s.api.setPassword("ann", "Fresh1", "ann")));
                s.admin(q => DBAPIWrite.setupSetValue(q, "password-min-length", "8"));
                // 'Fresh12' has 7 characters, one short of the new minimum of 8.
                Assert.Equal("Password must be at least 8 characters long", await ServiceRun.refused(() => s.api.setPassword("ann", "Fresh1", "Fresh12")));
            }
        }

        [Fact]
        public async Task projectsAndPayloads()
        {
            using (var s = new ServiceRun())
            {
                var demo = s.demo;
                Assert.Equal(Active, demo.project.state);
                Assert.Equal(Create, demo.log.Single().operation);
                // A one-day modification period includes the project the constructor just created,
                // so exactly one Active project matches.
                Assert.Single(await s.api.projectLog(new CALVORIXProjectQuery { projectState = Active, modificationPeriod = TimeSpan.FromDays(1) }));
                Assert.Equal("first", (await s.api.project(demo.project.id)).notes);
                Assert.Equal(demo.project.id, (await s.api.operations(demo.project.id)).project.id);
                Assert.True(await s.api.projectExists("demo"));
                Assert.False(await s.api.projectExists("other"));

                var payloadID = demo.log[0].payloadID;
                // The payload's hash must match the hash of its zip file in the store's payload
                // folder, named after the payload ID.
                Assert.Equal(CALVORIXCrypto.fileHash(Path.Combine(s.dir, "payload", payloadID + ".zip")), (await s.api.payload(payloadID)).hash);
                // Entries are sorted by 'name:content' so the check does not depend on their order
                // in the zip.
                using (var zip = new ZipArchive(new MemoryStream(await s.api.payloadContent(payloadID))))
                    Assert.Equal(new[] { "a.txt:alpha", "b.txt:beta" },
                        zip.Entries.Select(e => e.Name + ":" + new StreamReader(e.Open()).ReadToEnd()).OrderBy(x => x));
            }
        }

        [Fact]
        public async Task pushNewPayloadAndCreateProject()
        {
            using (var s = new ServiceRun())
            {
                var ann = (await s.api.users()).First(u => u.name == "ann");
                var files = new[] { "x.tif", "y.tif" };
                // The content function builds each file's bytes from its name: x.tif gives bytes
                // 1, 2 and 120, the code of 'x'.
                var p = await s.api.addProject(ann, "second", "notes", files, f => new byte[] { 1, 2, (byte)f[0] });
                Assert.Equal(Active, p.state);
                // A new project has a single log entry, and its payload records ann as the user
                // who added it.
                var log = (await s.api.operations(p.id)).log.Single();
                Assert.Equal("ann", log.user);
                Assert.Equal("ann", (await s.api.payload(log.payloadID)).user);
                using (var zip = new ZipArchive(new MemoryStream(await s.api.payloadContent(log.payloadID))))
                    Assert.Equal(files, zip.Entries.Select(e => e.Name).OrderBy(x => x));

                Assert.Equal("Project named 'second' already exists", await ServiceRun.refused(() => s.api.addProject(ann, "second", "", files, f => new byte[1])));
                var cara = (await s.api.users()).First(u => u.name == "cara");
                // cara lacks the permission to create projects, so a new name is refused too.
                Assert.Equal("access denied (permissions)", await ServiceRun.refused(() => s.api.addProject(cara, "third", "", files, f => new byte[1])));

                s.admin(q => DBAPIWrite.setupSetValue(q, "require-qc", "True"));
                // With require-qc set, a new project starts in AwaitingQC instead of Active.
                Assert.Equal(AwaitingQC, (await s.api.addProject(ann, "fourth", "", files, f => new byte[1])).state);
            }
        }

        [Fact]
        public async Task transitionsThroughTheStateTable()
        {
            using (var s = new ServiceRun())
            {
                var id = s.demo.project.id;
                var p0 = s.demo.log[0].payloadID;

                // go returns the state read back from the service after each transition.
                Assert.Equal(CheckedOut, await s.go("cara", Checkout, id, p0));
                Assert.Equal(Active, await s.go("cara", CancelCheckout, id, p0));
                Assert.Equal(CheckedOut, await s.go("cara", Checkout, id, p0));
                // Checking in a new payload pushed during the checkout returns the project to
                // Active under p1.
                var p1 = (await s.push("cara", "a.txt", "alpha 2")).id;
                Assert.Equal(Active, await s.go("cara", Checkin, id, p1, "changed a"));
                Assert.Equal(CheckedOutReadonly, await s.go("ann", CheckoutReadonly, id, p1));
                Assert.Equal(Active, await s.go("ann", CancelCheckoutReadonly, id, p1));

                // Cancelling a sign-off request returns the project to Active, so a second request
                // is needed below.
                Assert.Equal(AwaitingSignoff, await s.go("cara", RequestSignoff, id, p1, "please"));
                Assert.Equal(Active, await s.go("cara", CancelSignoffRequest, id, p1, "not yet"));
                Assert.Equal(AwaitingSignoff, await s.go("cara", RequestSignoff, id, p1, "please"));
                // dan rejects in an emergency session, two stand-ins signing for him
                await s.api.transition("dan", "ben", "ben", "eve", "eve", await s.api.project(id), p1, "no", Reject);
                // The emergency overload returns nothing this test checks, so the state is fetched
                // separately: a reject moves AwaitingSignoff back to Active.
                Assert.Equal(Active, (await s.api.project(id)).state);
                Assert.Equal(AwaitingSignoff, await s.go("cara", RequestSignoff, id, p1, "again"));
                // A read-only checkout while awaiting sign-off has its own state, and cancelling
                // it returns to AwaitingSignoff.
                Assert.Equal(SignoffCheckedOutReadonly, await s.go("dan", CheckoutReadonly, id, p1));
                Assert.Equal(AwaitingSignoff, await s.go("dan", CancelCheckoutReadonly, id, p1));
                Assert.Equal(SignoffCheckedOutReadonly, await s.go("dan", CheckoutReadonly, id, p1));
                // Sign-off is an e-signature event, so dan's password is sent with it.
                Assert.Equal(Complete, await s.go("dan", Signoff, id, p1, "good", "dan"));
                Assert.Equal(CompleteCheckedOut, await s.go("ann", CheckoutReadonly, id, p1));
                Assert.Equal(Complete, await s.go("ann", CancelCheckoutReadonly, id, p1));
                // The admin reset sends an empty payload ID with a password, and moves the project
                // from Complete back to Active.
                Assert.Equal(Active, await s.go("sys-admin", AdminReset, id, "", "reopen", "tl-admin"));

                var ops = (await s.api.operations(id)).log;
                Assert.Equal(AdminReset, ops.Last().operation);
                // The reset's log entry still records p1, though no payload ID was sent.
                Assert.Equal(p1, ops.Last().payloadID);
                // Exactly one Signoff entry exists, carrying the notes given at sign-off.
                Assert.Equal("good", ops.Single(o => o.operation == Signoff).notes);

                // quality control
                s.admin(q => DBAPIWrite.setupSetValue(q, "require-qc", "True"));
                var ann = (await s.api.users()).First(u => u.name == "ann");
                // require-qc is set again just above, so this project starts in AwaitingQC.
                var qc = (await s.api.addProject(ann, "qc", "", new[] { "q.txt" }, f => new byte[] { 7 })).id;
                var q0 = (await s.api.operations(qc)).log[0].payloadID;
                Assert.Equal(QCCheckedOutReadonly, await s.go("ben", CheckoutReadonly, qc, q0));
                // A QC fail from a read-only checkout leaves the project in AwaitingQC, where a
                // normal checkout then gives QCCheckedOut.
                Assert.Equal(AwaitingQC, await s.go("ben", QCFail, qc, q0, "blurred", "ben"));
                Assert.Equal(QCCheckedOut, await s.go("cara", Checkout, qc, q0));
                var q1 = (await s.push("cara", "q.txt", "sharp")).id;
                // Checking in a new payload during QC returns the project to AwaitingQC, not to
                // Active.
                Assert.Equal(AwaitingQC, await s.go("cara", Checkin, qc, q1, "sharper"));
                Assert.Equal(QCCheckedOut, await s.go("cara", Checkout, qc, q1));
                Assert.Equal(AwaitingQC, await s.go("cara", CancelCheckout, qc, q1));
                Assert.Equal(QCCheckedOutReadonly, await s.go("ben", CheckoutReadonly, qc, q1));
                Assert.Equal(AwaitingQC, await s.go("ben", CancelCheckoutReadonly, qc, q1));
                Assert.Equal(QCCheckedOutReadonly, await s.go("ben", CheckoutReadonly, qc, q1));
                // Only a QC pass, signed with ben's password, moves the project to Active.
                Assert.Equal(Active, await s.go("ben", QCPass, qc, q1, "fine", "ben"));
            }
        }
    }
}
