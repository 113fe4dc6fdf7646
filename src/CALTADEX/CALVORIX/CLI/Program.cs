/*
 * Runs a command-line tool that opens a database folder and runs one command against it: adding a
 * project from files, importing a source folder, generating debug data, or seeding demo users.
 * Main prints a banner and hands off to run, which parses the arguments, connects (creating the
 * folder first when asked), then picks a command handler. Each handler takes the DBAPI from the
 * connection and writes through DBAPIWrite inside a CFRDB transaction. Every failure surfaces as
 * an exception that Main turns into an error message, the usage text and exit code 1.
 */
using System;
using System.Linq;
using System.IO;
using CALTADEX.CALVORIX.SQL;
using System.Data.SQLite;
using CALTADEX.Kit;
using CALTADEX.CALVORIX.CLI.Import;

namespace CALTADEX.CALVORIX.CLI
{
    class Program
    {
        /// <summary>
        /// Returns 0 on success and 1 on any exception; the version text is read from an app.ver
        /// file beside the executing assembly before the try block, so a failure there is not
        /// handled here.
        /// </summary>
        static int Main(string[] args)
        {
            // get version
            string version = System.IO.File.ReadAllText(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "app.ver")).Trim();

            string title = "QuanoRel Version Control CLI " + version;
            // The rule lines repeat "=" once per title character, so they always match the title
            // width; the fixed prefix is 29 characters, so a version of "1.2" gives two rows of
            // 32.
            Console.WriteLine(String.Join("", Enumerable.Repeat("=", title.Length)));
            Console.WriteLine(title);
            Console.WriteLine(String.Join("", Enumerable.Repeat("=", title.Length)));

            try
            {
                return run();
            }
            catch (Exception e)
            {
                // An AggregateException prints each inner message on its own line, since its own
                // message alone would hide which inner operations failed.
                if (e is AggregateException)
                {
                    Console.WriteLine("Fatal Error:");
                    foreach (var inner in ((AggregateException)e).InnerExceptions)
                        Console.WriteLine(inner.Message);
                }
                else
                {
                    Console.WriteLine("Fatal Error: " + e.Message);
                }
                Console.WriteLine();
                // Usage is printed for every failure, including a declined confirmation or a bad
                // database folder, not only for bad arguments.
                usage();
                return 1;
            }
        }

        private static int run()
        {
            // The parser is built from the assembly location plus the process arguments it reads
            // itself, which is why run takes no parameters.
            var args = new TLCommandLineParser(System.Reflection.Assembly.GetExecutingAssembly().Location, null);

            string path = args.value("database", null)
                ?? throw new NotSupportedException("Required parameter missing: database");

            // Try to connect
            var conn = CALVORIXConnect.connect(path, null);
            // Only when the first connect fails does the init flag matter; an existing, valid
            // database is never re-initialised.
            if (conn.status != CALVORIXConnectStatus.OK)
            {
                if (args.containsKey("init"))
                {
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);

                    conn = CALVORIXConnect.init(path);
                }
            }
            // This second check covers both a failed init and a failed connect with no init flag
            // present.
            if (conn.status != CALVORIXConnectStatus.OK)
                throw new NotSupportedException("Database folder error: " + conn.statusString);

            string cmd = args.value("command", null)
                ?? throw new NotSupportedException("Required parameter missing: command");

            // "add" is compared ignoring case; the other command names are compared with the
            // default case-sensitive String.Compare.
            if (String.Compare(cmd, "add", ignoreCase: true) == 0)
            {
                var proj = commandAdd(args, conn.calvorix);
                Console.WriteLine("Project added, id = " + proj.id);
                return 0;
            }
            else if (String.Compare(cmd, "import") == 0)
            {
                commandImport(args, conn.calvorix);
                return 0;
            }
            else if (String.Compare(cmd, "debug-data") == 0)
            {
                commandDebugData(args, conn.calvorix);
                return 0;
            }
            else if (String.Compare(cmd, "init-demo") == 0)
            {
                commandInitDemo(conn.calvorix);
                return 0;
            }
            else
            {
                throw new NotSupportedException("Invalid command: " + cmd);
            }
        }

        private static void commandInitDemo(DBAPI calvorix)
        {
            // Local factory so every demo user gets the same active, internal settings and differs
            // only in name and permissions.
            CALVORIXUser demoUser(string username, CALVORIXPermissions perms)
            {
                return new CALVORIXUser() { active = true, domain = "", name = username, permissions = perms, userType = CALVORIXUserType.Internal };
            }
            var demoUsers = new CALVORIXUser[]
            {
                demoUser("ann", CALVORIXPermissions.AddProject | CALVORIXPermissions.CheckoutReadOnly ),
                demoUser("ben", CALVORIXPermissions.CheckoutReadOnly | CALVORIXPermissions.EmergencyLogin | CALVORIXPermissions.QC ),
                demoUser("cara", CALVORIXPermissions.Checkout | CALVORIXPermissions.CheckoutReadOnly),
                demoUser("dan", CALVORIXPermissions.Approve | CALVORIXPermissions.CheckoutReadOnly),
                demoUser("eve", CALVORIXPermissions.Approve | CALVORIXPermissions.SelfApprove | CALVORIXPermissions.CheckoutReadOnly | CALVORIXPermissions.EmergencyLogin),
                demoUser("super", CALVORIXPermissions.AddProject | CALVORIXPermissions.Approve | CALVORIXPermissions.SelfApprove | CALVORIXPermissions.Checkout | CALVORIXPermissions.CheckoutReadOnly | CALVORIXPermissions.EmergencyLogin | CALVORIXPermissions.QC)
            };
            CFRDB.openRunClose(calvorix.connection, () =>
            {
                CFRDB.transaction(calvorix.connection, (DBCommandQueue q) =>
                {
                    // The presence of "ann" is the test for whether seeding already happened, so
                    // running init-demo twice adds no duplicate users.
                    if (DBAPIRead.user(calvorix.connection, "ann") == null)
                    {
                        Console.WriteLine("Adding demo users...");
                        foreach (var user in demoUsers)
                        {
                            // Each user's stored credential is the hash of its own name, which is
                            // what the closing message about passwords relies on.
                            DBAPIWrite.addUser(q, user, CALVORIXCrypto.hash(user.name));
                        }
                    }

                    Console.WriteLine("USERS:");
                    Console.WriteLine("======");
                    // The listing pads names to the longest one, "super" at 5 characters, so "ann"
                    // prints as "ann  " and the colons line up.
                    var maxLen = demoUsers.Max(x => x.name.Length);
                    // This prints the in-memory array, not rows read back, so it appears even when
                    // seeding was skipped.
                    foreach (var user in demoUsers)
                    {
                        Console.WriteLine($"{user.name.PadRight(maxLen)}: {user.permissions}");
                    }
                    Console.WriteLine("======");
                    Console.WriteLine("For demo purposes, the password is equal to the username.");
                });
            });
        }

        private static void commandDebugData(TLCommandLineParser args, DBAPI api)
        {
            // The project count falls back to 1000 when n is absent.
            int n = args.intValue("n", 1000);
            DebugData.generate(api, n);
        }

        private static void commandImport(TLCommandLineParser args, DBAPI api)
        {
            string source = args.value("source", null) ?? throw new NotSupportedException("Required parameter missing: source");
            // The source is checked up front so a missing folder fails with a clear message before
            // SecureFolderImport starts.
            if (!Directory.Exists(source))
                throw new NotSupportedException(source + " does not exist or is not available");

            SecureFolderImport.automatic(new DirectoryInfo(source), api);
        }

        private static CALVORIXProject commandAdd(TLCommandLineParser args, DBAPI api)
        {
            // Every /file occurrence is collected; at least one is required.
            string[] files = args.values("file").ToArray();
            if (files.Length < 1)
                throw new NotSupportedException("Required parameter missing: file");

            string proj_name = args.value("project-name", null);
            if (proj_name == null)
            {
                // With one file the name is inferred, so /file=c:\images\image1.tif gives
                // "image1"; with several files no single name is chosen and project-name must be
                // given.
                if (files.Length == 1)
                    proj_name = Path.GetFileNameWithoutExtension(files[0]);
                else
                    throw new NotSupportedException("Required parameter missing: project-name");
            }

            string notes = args.value("notes", "");

            // Only the exact lowercase string "true" skips the prompt; "TRUE" or "1" still ask.
            bool skipConfirmation = (args.value("skip-confirmation", "false") == "true");

            if (!skipConfirmation)
            {
                Console.WriteLine();
                Console.WriteLine("Add New Project");
                Console.WriteLine("===============");
                // The cast assumes the API's secureFolder is a DBFSPayloads, used here only to
                // show its folder path.
                Console.WriteLine($"database:   {((DBFSPayloads)api.secureFolder).secureFolder}");
                foreach (var f in files)
                    Console.WriteLine($"File:       {f}");
                Console.WriteLine($"Proj. Name: {proj_name}");
                Console.WriteLine($"Notes:      {notes}");
                Console.WriteLine("");
                Console.Write("Proceed? (type YES to continue): ");
                // The reply is lower-cased, so "YES", "Yes" and "yes" all continue; anything else
                // aborts through Main's error path.
                if (Console.ReadLine().ToLower() != "yes")
                {
                    throw new ApplicationException("Confirmation abort");
                }
            }

            // One timestamp is shared by the payload push and the project's createdTimestamp so
            // both record the same moment.
            var now = DateTime.Now;
            // readContent runs lazily as pushPayload enumerates the sequence, so an unreadable
            // file throws from inside the push.
            CALVORIXPayload payload = api.pushPayload(Environment.UserName, now, files.Select(readContent));

            var proj = new CALVORIXProject()
            {
                createdTimestamp = now,
                id = Guid.NewGuid().ToString(),
                name = proj_name,
                notes = notes,
                state = CALVORIXProjectState.Active
            };

            // The payload row and the project row are written in their own transaction, separate
            // from the payload push.
            CFRDB.openRunClose(api.connection, () =>
            {
                CFRDB.transaction(api.connection, (DBCommandQueue q) =>
                {
                    DBAPIWrite.addPayload(q, payload);
                    // The project row is written after the payload row in the same queue and
                    // references it through payload.id.
                    DBAPIWrite.addProject(q, payload.id, Environment.UserName, proj);
                });
            });

            return proj;
        }

        private static DBAPI.FileContent readContent(string file)
        {
            // The whole file is loaded into memory; offset 0 and the full length describe the
            // entire array as the content.
            byte[] content = System.IO.File.ReadAllBytes(file);
            return new DBAPI.FileContent()
            {
                content = content,
                contentLength = content.Length,
                contentOffset = 0,
                name = Path.GetFileName(file)
            };
        }

        /// <summary>
        /// Prints static help text only and reads no state, so Main can call it after any failure.
        /// </summary>
        private static void usage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("  /database=SECURE-FOLDER-PATH   (required)");
            Console.WriteLine("  /command=COMMAND               (required)");
            Console.WriteLine("");
            Console.WriteLine("  Command: add");
            Console.WriteLine("    /file=FILENAME               (required, can be repeated for multiple files)");
            Console.WriteLine("    /project-name=NAME           (required when multiple files specified, otherwise inferred from image filename)");
            Console.WriteLine("    /app=[CLIQS|SpotMap|General] (optional, default=General)");
            Console.WriteLine("    /notes=NOTES                 (optional)");
            Console.WriteLine("    /skip-confirmation=true      (optional)");
            Console.WriteLine("");
            Console.WriteLine("  Command: import");
            Console.WriteLine("    /source=SECURE-FOLDER-PATH   (required)");
            Console.WriteLine("");
            Console.WriteLine("  Command: debug-data");
            Console.WriteLine("    /n=NUM-FAKE-PROJECTS         (optioal, default=100)");
            Console.WriteLine("");
            Console.WriteLine("Examples:");
            Console.WriteLine("vc-cli.exe /database=c:\\db /command=add \"/file=c:\\images\\image1.tif\" \"/project-name=project 1\" \"/app=CLIQS\" \"/notes=notes for project 1\" /skip-confirmation=true");
            Console.WriteLine("vc-cli.exe /database=c:\\db /command=add \"/file=c:\\images\\image1.tif\" \"/app=CLIQS\"");
            Console.WriteLine("vc-cli.exe /database=c:\\db /command=add \"/file=c:\\images\\image1.tif\" \"/app=CLIQS\" /user=user1");
            Console.WriteLine("vc-cli.exe /database=c:\\db /command=add \"/file=c:\\images\\image1.tif\" \"/app=CLIQS\" /user=user1 /password=the-password");
            Console.WriteLine("");
        }
    }
}
