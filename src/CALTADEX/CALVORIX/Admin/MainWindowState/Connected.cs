/*
 * Builds the admin main window's connected-state snapshot in one pass: the constructor reads
 * server.config from the secure folder, loads users (only active ones unless inactive users are
 * shown) and setup values, and adds display strings for the password policy values. The properties
 * then expose that snapshot, and setting showInactiveUsers later does not refilter users.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALTADEX;
using CALTADEX.CALVORIX.SQL;
using CALTADEX.CALVORIX.Service;
using CALTADEX.Kit;
using CALTADEX.CALVORIX;

namespace CALTADEX.CALVORIX.Admin.MainWindowState
{
    /// <summary>
    /// connected state pack
    /// </summary>
    public class Connected
    {
        public Connected(DBAPI calvorix, bool showInactiveUsers)
        {
            this.calvorix = calvorix;
            serverConfig = CALTADEX.CALVORIX.Service.Config.read(Path.Combine(calvorix.secureFolder.secureFolder, "server.config"));
            this.showInactiveUsers = showInactiveUsers;

            // ToArray fixes the user list once, so the optional filter below and the users
            // property work on one materialized array.
            var users = calvorix.connection.users().ToArray();
            var setup = new TLDict(calvorix.connection.setup());
            if (!showInactiveUsers) // do we filter on active only
                users = users.Where(u => u.active).ToArray();

            if (setup.contains("password-expire-days"))
            {
                var days = CALTADEX.f.parse.int64(setup["password-expire-days"], -1);
                // Values of 0 or less read as "Never", for example 30 gives "30 days" and 1 gives
                // "1 day".
                setup["password-expire-days-str"] = AdminTool.formatDayString(days);
            }
            else
                setup["password-expire-days-str"] = AdminTool.formatDayString(-1L);

            if (setup.contains("password-min-length"))
            {
                var len = CALTADEX.f.parse.int64(setup["password-min-length"], -1);
                setup["password-min-length-str"] = AdminTool.formatPasswordLengthString(len);
            }
            else
                setup["password-min-length-str"] = AdminTool.formatPasswordLengthString(-1L);
            this.users = users;
            this.setup = setup;
        }


        public DBAPI calvorix { get; private set; }
        /// <summary>
        /// Read through calvorix on each access rather than stored.
        /// </summary>
        public string folder { get { return calvorix.secureFolder.secureFolder; } }
        public CALTADEX.CALVORIX.Service.Config serverConfig { get; private set; }
        public IEnumerable<CALVORIXUser> users { get; private set; }
        public TLDict setup { get; private set; }
        public bool showInactiveUsers { get; set; }

    }
}
