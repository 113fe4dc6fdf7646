/*
 * Exercises the store layer directly, on fresh stores made with CALVORIXConnect.init in temporary
 * folders. It covers connection statuses, payload zips, password hashing and policy, users and
 * setup values, project-log queries and the upgrade from the version 1 schema. Writes go through
 * write, which runs a CFRDB.transaction inside CFRDB.openRunClose on the store's connection. Reads
 * go through read, which runs a function inside openRunClose alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CALTADEX.CALVORIX;
using CALTADEX.CALVORIX.SQL;
using CALTADEX.CALVORIX.SQL.Compat.Version14;
using Xunit;

namespace CALTADEX.Tests.Backend
{
    public class StoreTests : TempFolders
    {
        /// <summary>
        /// The folder is created first, and init must report OK. The DBAPI it returns is what write
        /// and read work on.
        /// </summary>
        DBAPI newStore(out string folder)
        {
            folder = temp();
            Directory.CreateDirectory(folder);
            var r = CALVORIXConnect.init(folder);
            Assert.Equal(CALVORIXConnectStatus.OK, r.status);
            return r.calvorix;
        }

        static void write(DBAPI db, Action<DBCommandQueue> f) => CFRDB.openRunClose(db.connection, () => CFRDB.transaction(db.connection, f));
        static T read<T>(DBAPI db, Func<IDbConnection, T> f) => CFRDB.openRunClose(db.connection, f);

        /// <summary>
        /// Test users are active internal users with an empty domain. They hold only Checkout
        /// unless other permissions are given.
        /// </summary>
        static CALVORIXUser user(string name, CALVORIXPermissions p = CALVORIXPermissions.Checkout) =>
            new CALVORIXUser { domain = "", name = name, active = true, permissions = p, userType = CALVORIXUserType.Internal };

        [Fact]
        public void connectStatuses()
        {
            var db = newStore(out var folder);
            // The statuses are checked in this order: a folder that does not exist, a folder
            // without the database file, a good store, and then the same store with its db-version
            // setting changed to "2".
            Assert.Equal(CALVORIXConnectStatus.FailCalvorixFolderNotFound, CALVORIXConnect.connect(folder + "-none", null).status);
            var empty = folder + "-empty";
            Directory.CreateDirectory(empty);
            Assert.Equal(CALVORIXConnectStatus.FailNoSqlFile, CALVORIXConnect.connect(empty, null).status);
            Assert.Equal(CALVORIXConnectStatus.OK, CALVORIXConnect.connect(folder, null).status);
            write(db, q => DBAPIWrite.setupSetValue(q, "db-version", "2"));
            var r = CALVORIXConnect.connect(folder, null);
            // A rejected version is still reported, as version 2, along with the status text.
            Assert.Equal(CALVORIXConnectStatus.FailInvalidDbVersion, r.status);
            Assert.Equal(2, r.version);
            Assert.Equal("Invalid Database Version", r.statusString);
            // init keeps a store that is there
            Assert.Equal(CALVORIXConnectStatus.FailOther, CALVORIXConnect.init(folder).status);
            Assert.Equal(2, CALVORIXConnect.connect(folder, null).version);
        }

        [Fact]
        public void payloadWrittenAgainHoldsOnlyTheNewFiles()
        {
            var db = newStore(out _);
            DBAPI.FileContent file(string name, int length) => new DBAPI.FileContent { name = name, content = new byte[length], contentLength = length };
            db.writeFilesToPayload("p", new[] { file("a.tif", 5000), file("b.xml", 100) });
            // Writing payload "p" a second time replaces its zip, so only c.tif is left, not all
            // three files.
            db.writeFilesToPayload("p", new[] { file("c.tif", 10) });
            using (var z = new ZipArchive(db.secureFolder.readPayload("p")))
                Assert.Equal("c.tif", Assert.Single(z.Entries).Name);
        }

        [Fact]
        public void passwordHashes()
        {
            var h = CALVORIXCrypto.hash("Secret1");
            // Matching is case sensitive and a null stored hash never matches. Each hash call
            // draws a new salt, so the same password hashed twice gives different salts.
            Assert.True(CALVORIXCrypto.hashesMatch("Secret1", h));
            Assert.False(CALVORIXCrypto.hashesMatch("secret1", h));
            Assert.False(CALVORIXCrypto.hashesMatch("Secret1", null));
            Assert.NotEqual(h.salt, CALVORIXCrypto.hash("Secret1").salt);
        }

        [Fact]
        public void passwordPolicyAndValidation()
        {
            var db = newStore(out _);
            var ann = user("ann");
            write(db, q => DBAPIWrite.addUser(q, ann, CALVORIXCrypto.hash("Old!pass")));
            // A user that does not exist fails with the reason "inactive user".
            Assert.Equal("inactive user", read(db, c => DBAPIRead.validatePassword(c, "nobody", "x")).reason);
            Assert.False(read(db, c => DBAPIRead.validatePasswordIgnoringExpiry(c, "nobody", "x")).validated);

            // The policy is switched on with the dictionary form of setupSetValue: mixed case, a
            // non-alphanumeric character, no repeated passwords, and expiry after 5 days.
            write(db, q => DBAPIWrite.setupSetValue(q, new Dictionary<string, string> {
                ["password-require-mixedcase"] = "true", ["password-require-nonalpha"] = "true",
                ["password-prevent-repeats"] = "true", ["password-expire-days"] = "5" }));
            // "abc!defgh" has no capital letter and "aBcdefgh" has no non-alphanumeric character,
            // so each fails on the one rule it breaks.
            Assert.StartsWith("Password must contain a mix", read(db, c => DBAPIRead.testPassword(c, "abc!defgh")));
            Assert.StartsWith("Password must contain non-alphanumeric", read(db, c => DBAPIRead.testPassword(c, "aBcdefgh")));
            // Checked against ann, a new password that meets every rule and differs from her
            // current one gives null, meaning it is accepted.
            Assert.Null(read(db, c => DBAPIRead.testPassword(c, ann, "New!passW")));

            write(db, q => DBAPIWrite.expirePassword(q, "ann"));
            // An expired password still validates when expiry is ignored.
            Assert.True(read(db, c => DBAPIRead.validatePasswordIgnoringExpiry(c, "ann", "Old!pass")).validated);
        }

        [Fact]
        public void usersAndSetup()
        {
            var db = newStore(out _);
            write(db, q => DBAPIWrite.addUser(q, user("ben"), CALVORIXCrypto.hash("b")));
            var ben = read(db, c => DBAPIRead.user(c, "ben"));
            Assert.Equal(CALVORIXPermissions.Checkout, ben.permissions);
            // Permissions are a flag set. ben is stored with Checkout, then given QC and
            // SelfApprove and written back with updateUser.
            ben.permissions = CALVORIXPermissions.QC | CALVORIXPermissions.SelfApprove;
            write(db, q => DBAPIWrite.updateUser(q, ben));
            Assert.True(read(db, c => DBAPIRead.user(c, "ben")).hasPermission(CALVORIXPermissions.SelfApprove));
            Assert.Equal(CALVORIXUserType.SysAdmin, read(db, c => DBAPIRead.user(c, "sys-admin")).userType);
            write(db, q => DBAPIWrite.removeUser(q, "ben"));
            Assert.Null(read(db, c => DBAPIRead.user(c, "ben")));

            // An unknown setup key is not stored: setupDict has require-qc but not no-such-key.
            write(db, q => { DBAPIWrite.setupSetValue(q, "require-qc", "True"); DBAPIWrite.setupSetValue(q, "no-such-key", "1"); });
            var setup = read(db, c => DBAPIRead.setupDict(c));
            Assert.Equal("True", setup["require-qc"]);
            Assert.False(setup.ContainsKey("no-such-key"));
            // Removing a user is logged as an access event, with action DeleteUser and the user's
            // name as content.
            Assert.Contains(read(db, c => DBAPIRead.accessEvents(c, DateTime.MinValue, DateTime.MaxValue).ToArray()), e => e.logaction == "DeleteUser" && e.logcontent == "ben");
        }

        [Fact]
        public void projectLogQueryFilters()
        {
            var db = newStore(out _);
            var day = new DateTime(2020, 6, 10, 12, 0, 0);
            CALVORIXProject proj(string name, CALVORIXProjectState st) => new CALVORIXProject { id = name + "-id", name = name, notes = "", createdTimestamp = day, state = st };
            write(db, q =>
            {
                DBAPIWrite.addProject(q, "p1", "ann", proj("alpha", CALVORIXProjectState.Active));
                DBAPIWrite.addProject(q, "p2", "ann", proj("beta", CALVORIXProjectState.Active));
                DBAPIWrite.transition(q, "beta-id", "p2", "ben", day.AddDays(5), "", CALVORIXProjectEvent.Checkout, CALVORIXProjectState.CheckedOut);
                DBAPIWrite.addProject(q, "p3", "cara", proj("alphabet", CALVORIXProjectState.Complete));
            });
            // Lists the names of the matching projects in sorted order. now is the reference time
            // for relative periods and defaults to the current time.
            string[] names(CALVORIXProjectQuery qu, DateTime? now = null) =>
                read(db, c => DBAPIRead.projectLog(c, qu, now ?? DateTime.Now).Select(l => l.project.name).OrderBy(n => n).ToArray());

            Assert.Equal(new[] { "alpha", "alphabet", "beta" }, names(new CALVORIXProjectQuery()));
            // projectName matches part of a name: "alph" finds alpha and alphabet but not beta.
            Assert.Equal(new[] { "alpha", "alphabet" }, names(new CALVORIXProjectQuery { projectName = "alph" }));
            Assert.Equal(new[] { "beta" }, names(new CALVORIXProjectQuery { projectId = "beta-id" }));
            Assert.Equal(new[] { "beta" }, names(new CALVORIXProjectQuery { projectState = CALVORIXProjectState.CheckedOut }));
            Assert.Equal(new[] { "alpha", "alphabet" }, names(new CALVORIXProjectQuery { projectStates = new[] { CALVORIXProjectState.Active, CALVORIXProjectState.Complete } }));
            // the last operation's user and time decide
            Assert.Equal(new[] { "beta" }, names(new CALVORIXProjectQuery { operationUser = CALVORIXProjectQuery.signedInUser }.expand("ben")));
            // A modifiedAfter of day plus 1 keeps only beta, which was checked out at day plus 5.
            // A modifiedBefore of exactly day still matches alpha and alphabet.
            Assert.Equal(new[] { "beta" }, names(new CALVORIXProjectQuery { modifiedAfter = day.AddDays(1) }));
            Assert.Equal(new[] { "alpha", "alphabet" }, names(new CALVORIXProjectQuery { modifiedBefore = day }));
            // modificationPeriod counts back from now. With now at day plus 6 and a period of 2
            // days, the window starts at day plus 4, so it takes in beta's checkout at day plus 5
            // and leaves out the other two projects.
            Assert.Equal(new[] { "beta" }, names(new CALVORIXProjectQuery { modificationPeriod = TimeSpan.FromDays(2) }, day.AddDays(6)));
            Assert.Equal(2, read(db, c => DBAPIRead.projectLog(c, "beta-id").Count()));
        }

        [Theory]
        [InlineData(CALVORIXProjectState.Active, "Create")]
        [InlineData(CALVORIXProjectState.Active, "Add,Checkout,UndoCheckout")]
        [InlineData(CALVORIXProjectState.CheckedOut, "Create,Checkout")]
        [InlineData(CALVORIXProjectState.Complete, "Create,Checkin,Approve")]
        [InlineData(CALVORIXProjectState.Active, "Create,Approve,UndoApprove")]
        [InlineData(CALVORIXProjectState.CheckedOutReadonly, "Create,CheckoutReadonly")]
        [InlineData(CALVORIXProjectState.CompleteCheckedOut, "Create,Approve,CheckoutReadonly")]
        public void version14StateInference(CALVORIXProjectState expected, string log)
        {
            // Each case is a comma-separated list of operation names, parsed into
            // CALVORIXOperationID values. inferState gives the state the old log leads to. For
            // example, an undone checkout leads back to Active, and an approval followed by a
            // read-only checkout leads to CompleteCheckedOut.
            Assert.Equal(expected, Update.inferState(log.Split(',').Select(Enum.Parse<CALVORIXOperationID>).ToArray()));
        }

        [Fact]
        public void version14UpgradeInfersStatesAndRefusesCheckouts()
        {
            // Builds a separate version 1 database in its own folder, with one project "p" and the
            // given operations in time order. It returns the connection still open, so the upgrade
            // can run on it.
            IDbConnection v1Store(params string[] ops)
            {
                var folder = temp();
                Directory.CreateDirectory(folder);
                var c = CFRDB.conn("Data Source=" + Path.Combine(folder, "vc.db"));
                c.Open();
                CFRDB.transaction(c, q =>
                {
                    DBInit.dbinit_v1(q);
                    q.enqueue("INSERT INTO vc_project VALUES('X', 'p', 1, 'P', '')");
                    // stored newest first: the upgrade reads them in time order
                    for (int i = ops.Length - 1; i >= 0; i--)
                        q.enqueue("INSERT INTO vc_operation VALUES(@op, 'p', 'pl', '', @t, 'ann')", CFRDB.p("@op", ops[i]), CFRDB.p("@t", (long)i));
                });
                return c;
            }
            var ok = v1Store("Add", "Checkout", "Checkin");
            // A project whose last step is a checkin upgrades to state Active. Its log read back
            // starts with Create although the stored operations began with Add, and db-version
            // becomes 3.
            CFRDB.transaction(ok, q => DBInit.dbinit_v2(ok, q));
            Assert.Equal(CALVORIXProjectState.Active, DBAPIRead.project(ok, "p").state);
            Assert.Equal("Create", DBAPIRead.projectLog(ok, "p").First().operation_raw);
            Assert.Equal("3", DBAPIRead.setupValue(ok, "db-version"));
            ok.Close();

            var busy = v1Store("Create", "Checkout");
            // The upgrade throws NotSupportedException when a project is left checked out.
            Assert.Throws<NotSupportedException>(() => CFRDB.transaction(busy, q => DBInit.dbinit_v2(busy, q)));
            busy.Close();

            var closed = v1Store("Add", "Approve", "CheckoutReadonly");
            CFRDB.transaction(closed, q => DBInit.dbinit_v2(closed, q));
            Assert.Equal(CALVORIXProjectState.CompleteCheckedOut, DBAPIRead.project(closed, "p").state);
            closed.Close();
        }
    }
}
