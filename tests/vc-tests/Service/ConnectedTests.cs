/*
 * Builds a demo store with the command-line tool and checks what the admin window's Connected
 * state reads from it: the folder, the server settings, the users with or without inactive ones,
 * and setup values turned into display texts.
 */
using System;
using System.Linq;
using CALTADEX.CALVORIX;
using CALTADEX.CALVORIX.Admin.MainWindowState;
using CALTADEX.CALVORIX.SQL;
using CALTADEX.Tests.Backend;
using Xunit;

namespace CALTADEX.Tests.Service
{
    public class ConnectedTests : TempFolders
    {
        // the admin tool's view of a secure folder made by vc-cli: users, setup texts, server settings
        [Fact]
        public void connectedShowsUsersSetupTextsAndServerSettings()
        {
            var dir = temp();
            Assert.Equal(0, CliTests.run("vc-cli", null, "/database=" + dir, "/init", "/command=init-demo").code);
            var store = CALVORIXConnect.connect(dir, null).calvorix;
            // Writes run in a transaction on a connection that is opened and closed around them,
            // while reads build Connected with the connection open.
            void admin(Action<DBCommandQueue> f) => CFRDB.openRunClose(store.connection, () => CFRDB.transaction(store.connection, f));
            Connected open(bool showInactive) => CFRDB.open(store.connection, () => new Connected(store, showInactive));

            admin(q => DBAPIWrite.setUserActive(q, "cara", false));
            var all = open(true);
            Assert.Equal(dir, all.folder);
            Assert.Equal(17080, all.serverConfig.httpPort);
            Assert.Contains(all.users, u => u.name == "cara");
            // With inactive users hidden, the deactivated demo user drops out and six users
            // remain.
            Assert.DoesNotContain(open(false).users, u => u.name == "cara");
            Assert.Equal(6, open(false).users.Count());
            Assert.Equal("Never", all.setup["password-expire-days-str"]);
            Assert.Equal("No minimum", all.setup["password-min-length-str"]);

            admin(q => { DBAPIWrite.setupSetValue(q, "password-expire-days", "90"); DBAPIWrite.setupSetValue(q, "password-min-length", "1"); });
            // Numeric values become unit texts, and a value of 1 takes the singular form.
            Assert.Equal("90 days", open(true).setup["password-expire-days-str"]);
            Assert.Equal("1 character", open(true).setup["password-min-length-str"]);
            admin(q => DBAPIWrite.setupSetValue(q, "password-expire-days", "soon"));
            // A value that is not a number reads as Never, the same text as the initial setup.
            Assert.Equal("Never", open(true).setup["password-expire-days-str"]);
        }
    }
}
