/*
 * Runs the built vc-cli program as a child process against fresh stores in temporary folders, and
 * checks its exit codes, its printed output and what it left in the store. Each test first calls
 * initDemo, which has vc-cli create a store and add the demo users. Results are then read back
 * through withStore, which connects to the folder, requires status OK and runs a read on that
 * connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CALTADEX.CALVORIX;
using CALTADEX.CALVORIX.SQL;
using Xunit;

namespace CALTADEX.Tests.Backend
{
    // vc-cli jobs, run as a process
    public class CliTests : TempFolders
    {
        // runs a built program (vc-cli, vc-service) to its end: exit code and standard output
        internal static (int code, string output) run(string program, string stdin, params string[] args)
        {
            // The program is started as "dotnet <program>.dll" from the test's own output folder,
            // so the built program must sit beside the tests. All three standard streams are
            // redirected, so the test can feed input and capture what is printed.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using (var p = Process.Start(psi))
            {
                // A non-null stdin is sent as a single line, which answers a prompt such as
                // "Proceed?". Input is closed afterwards, so any further read gets end of input
                // instead of waiting for ever.
                if (stdin != null) p.StandardInput.WriteLine(stdin);
                p.StandardInput.Close();
                // Standard error is drained in the background while standard output is read to its
                // end. Reading the two streams one after the other could stall if the program
                // first filled the error pipe.
                var error = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        static (int code, string output) cli(string stdin, params string[] args) => run("vc-cli", stdin, args);

        /// <summary>
        /// temp gives a fresh, unique folder path ending in "Store". /init has vc-cli create the
        /// store there before init-demo runs, and the test fails unless vc-cli exits 0.
        /// </summary>
        string initDemo(out string output)
        {
            var db = temp();
            var r = cli(null, "/database=" + db, "/init", "/command=init-demo");
            Assert.Equal(0, r.code);
            output = r.output;
            return db;
        }

        internal static T withStore<T>(string db, Func<System.Data.IDbConnection, T> f)
        {
            var conn = CALVORIXConnect.connect(db, null);
            Assert.Equal(CALVORIXConnectStatus.OK, conn.status);
            return CFRDB.openRunClose(conn.connection, f);
        }

        /// <summary>
        /// Init-demo is run twice on one store. The second run still exits 0 but no longer prints
        /// "Adding demo users", and the store holds exactly the seven users in the order listed, so
        /// none were added twice.
        /// </summary>
        [Fact]
        public void initDemoCreatesStoreAndUsersOnce()
        {
            var db = initDemo(out var output);
            Assert.True(File.Exists(Path.Combine(db, "vc.db")));
            Assert.True(Directory.Exists(Path.Combine(db, "payload")));
            Assert.Contains("Adding demo users", output);
            Assert.Contains("ben  : CheckoutReadOnly, QC, EmergencyLogin", output);
            Assert.Equal("3", withStore(db, c => DBAPIRead.setupValue(c, "db-version")));
            var again = cli(null, "/database=" + db, "/init", "/command=init-demo");
            Assert.Equal(0, again.code);
            Assert.DoesNotContain("Adding demo users", again.output);
            Assert.Equal(new[] { "sys-admin", "ann", "ben", "cara", "dan", "eve", "super" }, withStore(db, c => DBAPIRead.users(c).Select(u => u.name).ToArray()));
        }

        [Fact]
        public void addZipsFilesAndWritesProject()
        {
            var db = initDemo(out _);
            var dir = Path.GetDirectoryName(db);
            File.WriteAllText(Path.Combine(dir, "a.tif"), "A");
            File.WriteAllText(Path.Combine(dir, "b.xml"), "B");
            string a = "/file=" + Path.Combine(dir, "a.tif"), b = "/file=" + Path.Combine(dir, "b.xml");

            var r = cli(null, "/database=" + db, "/command=add", a, b, "/project-name=Two", "/notes=n1", "/skip-confirmation=true");
            Assert.Equal(0, r.code);
            // The new project's id is the trimmed text after the first "id = " in the output. For
            // example, "...id = 7f3a\n" gives "7f3a". The indexer throws if the marker is missing.
            var id = r.output.Split("id = ")[1].Trim();
            var zip = Assert.Single(Directory.GetFiles(Path.Combine(db, "payload")));
            using (var z = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "a.tif", "b.xml" }, z.Entries.Select(e => e.Name).ToArray());
            withStore(db, c =>
            {
                var op = Assert.Single(DBAPIRead.projectLog(c, id));
                Assert.Equal(CALVORIXProjectEvent.Create, op.operation);
                Assert.Equal("n1", op.notes);
                Assert.Equal(CALVORIXCrypto.fileHash(zip), DBAPIRead.payload(c, op.payloadID).hash);
                Assert.Equal("Two", DBAPIRead.project(c, id).name);
                return 0;
            });

            // With one file and no project name, the project takes the file's name without its
            // extension: a.tif gives "a".
            Assert.Equal(0, cli(null, "/database=" + db, "/command=add", a, "/skip-confirmation=true").code);
            Assert.True(withStore(db, c => DBAPIRead.projectExists(c, "a")));

            // With two files and no project name, vc-cli stops with exit code 1, a fatal error and
            // the usage text.
            r = cli(null, "/database=" + db, "/command=add", a, b, "/skip-confirmation=true");
            Assert.Equal(1, r.code);
            Assert.Contains("Fatal Error: Required parameter missing: project-name", r.output);
            Assert.Contains("Usage:", r.output);

            // Without /skip-confirmation the program asks "Proceed?" on standard input. Answering
            // "no" exits 1 and creates nothing; answering "yes" exits 0 and creates the project.
            r = cli("no", "/database=" + db, "/command=add", a, "/project-name=Asked");
            Assert.Equal(1, r.code);
            Assert.Contains("Proceed?", r.output);
            Assert.False(withStore(db, c => DBAPIRead.projectExists(c, "Asked")));
            Assert.Equal(0, cli("yes", "/database=" + db, "/command=add", a, "/project-name=Asked").code);
            Assert.True(withStore(db, c => DBAPIRead.projectExists(c, "Asked")));
        }

        // a v1.2 history: "type date user" per action
        static string history(params string[] actions) => "<image><actions>" + string.Concat(actions.Select(a => a.Split(' ')).Select(a =>
            $"<action><actiontype>{a[0]}</actiontype><date>{a[1]}</date><user>{a[2]}</user><comment>{a[0]} note</comment></action>")) + "</actions></image>";

        [Fact]
        public void importReadsVersion12Folder()
        {
            // The source folder mixes four cases. Gel1 has an image, a revision file and a history
            // ending in approval. Blot has a .gel image and a history ending checked out.
            // NoHistory.tif has no history file. Lost has a history whose checkin has no revision
            // file.
            var db = initDemo(out _);
            var old = Path.Combine(Path.GetDirectoryName(db), "Old Folder");
            Directory.CreateDirectory(old);
            File.WriteAllText(Path.Combine(old, "Gel1.tif"), "tif");
            File.WriteAllText(Path.Combine(old, "Gel1_Version1.1dxml"), "<rev/>");
            File.WriteAllText(Path.Combine(old, "Blot.gel"), "gel");
            File.WriteAllText(Path.Combine(old, "NoHistory.tif"), "tif");
            File.WriteAllText(Path.Combine(old, "Gel1.xml"), history("AddImage 2015-03-01T10:00 ann", "Checkout 2015-03-02T10:00 cara", "Checkin 2015-03-02T12:00 cara", "Approve 2015-03-03T10:00 dan"));
            File.WriteAllText(Path.Combine(old, "Blot.xml"), history("AddImage 2015-04-01T10:00 ben", "Checkout 2015-04-02T10:00 cara"));
            // its checkin's revision file is missing: the project is left out whole
            File.WriteAllText(Path.Combine(old, "Lost.tif"), "tif");
            File.WriteAllText(Path.Combine(old, "Lost.xml"), history("AddImage 2015-05-01T10:00 ann", "Checkout 2015-05-02T10:00 cara", "Checkin 2015-05-02T12:00 cara"));

            var r = cli(null, "/database=" + db, "/command=import", "/source=" + old);
            Assert.Equal(0, r.code);
            // The import still exits 0 when one project fails. The failure shows only as
            // "Lost.tif...ERROR" in the output.
            Assert.Contains("Lost.tif...ERROR", r.output);
            var logs = withStore(db, c => DBAPIRead.projectLog(c, new CALVORIXProjectQuery(), DateTime.Now).ToDictionary(l => l.project.name));
            // Only Blot and Gel1 are imported; NoHistory and Lost leave no project behind.
            Assert.Equal(new[] { "Blot", "Gel1" }, logs.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(CALVORIXProjectState.Complete, logs["Gel1"].project.state);
            Assert.Equal(CALVORIXProjectState.CheckedOut, logs["Blot"].project.state);
            var gel = logs["Gel1"].log;
            // Gel1's four history actions are logged as five operations. The log begins with two
            // Create operations and ends with a Signoff by dan, the approving user.
            Assert.Equal(new[] { "Create", "Create", "Checkout", "Checkin", "Signoff" }, gel.Select(o => o.operation_raw).ToArray());
            Assert.Equal("dan", gel.Last().user);
            Assert.Equal(2, gel.Select(o => o.payloadID).Distinct().Count());
            // The last payload holds the image and the revision file, with the revision stored as
            // Gel1.1dxml, without its "_Version1" part.
            using (var z = ZipFile.OpenRead(Path.Combine(db, "payload", gel.Last().payloadID + ".zip")))
                Assert.Equal(new[] { "Gel1.tif", "Gel1.1dxml" }, z.Entries.Select(e => e.Name).ToArray());
        }

        [Fact]
        public void debugDataWritesFakeProjects()
        {
            var db = initDemo(out _);
            // /n=3 makes three fake projects, Proj0 to Proj2, and also adds the user test-super.
            Assert.Equal(0, cli(null, "/database=" + db, "/command=debug-data", "/n=3").code);
            withStore(db, c =>
            {
                Assert.Equal(new[] { "Proj0", "Proj1", "Proj2" }, DBAPIRead.projectLog(c, new CALVORIXProjectQuery(), DateTime.Now).Select(l => l.project.name).OrderBy(n => n).ToArray());
                Assert.NotNull(DBAPIRead.user(c, "test-super"));
                return 0;
            });
        }

        /// <summary>
        /// In each case the store argument is written as the placeholder STORE, because attribute
        /// data must be constant. It is replaced with the path initDemo made before the call.
        /// </summary>
        [Theory]
        [InlineData("Required parameter missing: database", "/command=init-demo")]
        [InlineData("Required parameter missing: command", "/database=STORE")]
        [InlineData("Invalid command: frob", "/database=STORE", "/command=frob")]
        public void badCallsFailWithUsage(string message, params string[] args)
        {
            var store = initDemo(out _);
            var r = cli(null, args.Select(a => a.Replace("STORE", store)).ToArray());
            Assert.Equal(1, r.code);
            Assert.Contains("Fatal Error: " + message, r.output);
            Assert.Contains("Usage:", r.output);
        }
    }
}
