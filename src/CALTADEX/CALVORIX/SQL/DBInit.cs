/*
 * Builds and upgrades the vc_-prefixed SQLite schema. dbinit runs dbinit_v1 to create tables,
 * indexes and default password-policy settings. It then runs dbinit_v2, which adds the active and
 * pstate columns, renames Add operations to Create, adds a SysAdmin user, records version 3 and
 * fills pstate for each project from its operation history. Each step fills a DBCommandQueue that
 * CFRDB.transaction commits as one unit. The connection must already be open, because both steps
 * begin transactions on it and v2 also queries it.
 */
using System;
using System.Data;
using System.Linq;

using CALTADEX.CALVORIX.SQL.Compat.Version14;

namespace CALTADEX.CALVORIX.SQL
{
	public static class DBInit
	{

		/// <summary>
		/// The table names are public so other code uses the same prefixed names.
		/// </summary>
		private static readonly String prefix = "vc_";
		public static readonly String user = prefix + "user";
		public static readonly String project = prefix + "project";
		public static readonly String payload = prefix + "payload";
		public static readonly String operation = prefix + "operation"; //operation is a keyword
		public static readonly String log = prefix + "log";
		public static readonly String setup = prefix + "setup";
		public static readonly String oldpasswords = prefix + "oldpasswords";

		public static void dbinit(
			IDbConnection c)
		{
			// These are two separate transactions. v1 is committed before v2 is built, because
			// dbinit_v2 reads the project table through the connection while filling its queue; a
			// failure in v2 leaves the v1 schema in place.
			CFRDB.transaction(c, q => {
				dbinit_v1(q);
			});
			CFRDB.transaction(c, q => {
				dbinit_v2(c, q);
			});
		}

		public static void dbinit_v2(
			IDbConnection connection,
			DBCommandQueue q)
		{
			// Queued commands run in the order given, so the pstate column added below exists
			// before the per-project UPDATEs that set it.
			q.enqueue(String.Format("ALTER TABLE {0} ADD COLUMN active INTEGER DEFAULT 1", user));

			//CALVORIXOperationID naming changed
			q.enqueue(String.Format("UPDATE {0} SET optype = @to WHERE optype = @from", operation),
				CFRDB.p("@to", CALVORIXOperationID.Create.ToString()),
				CFRDB.p("@from", CALVORIXOperationID.Add.ToString())
			);

			//Create admin account
			DBAPIWrite.addUser(q, new CALVORIXUser()
			{
				domain = "",
				name = "sys-admin",
				active = true,
				permissions = CALVORIXPermissions.None,
				userType = CALVORIXUserType.SysAdmin
			}, 
			CALVORIXCrypto.hash("tl-admin"));

			//Infer the current states of all projects

			q.enqueue(String.Format("ALTER TABLE {0} ADD COLUMN pstate TEXT NOT NULL DEFAULT {1}", project, CALVORIXProjectState.Unassigned));

			q.enqueue(String.Format("CREATE INDEX project_st ON {0} (pstate);", project));

			//Set new db version

			q.enqueue(String.Format("INSERT INTO {0} VALUES(@k, @v)", setup),
				CFRDB.p("@k", "db-version"),
				CFRDB.p("@v", 3)
			);

			//Set approve setup
			q.enqueue(String.Format("INSERT INTO {0} VALUES(@k, @v)", setup),
				CFRDB.p("@k", "require-qc"),
				CFRDB.p("@v", "False")
			);

			// Project IDs are read now, outside the transaction, and fully read before any
			// per-project history query runs on the same connection.
			foreach (var projectid in CFRDB.readerSelect(
				CFRDB.command(connection, $"SELECT id FROM {project}"),
				r => r.GetString(0)
			).ToArray())
			{
				// The Add-to-Create rename is only queued at this point, so this history can still
				// contain Add. inferState maps both Add and Create to Active.
				var state = Update.inferState(connection, projectid);

				// Any of the listed states throws here, before the transaction begins, so the
				// whole v2 step is dropped. CompleteCheckedOut is not listed: a readonly checkout made
				// after an approval is local, so a closed project holds no active checkout.
				switch (state)
				{
					case CALVORIXProjectState.CheckedOut:
					case CALVORIXProjectState.QCCheckedOut:
					case CALVORIXProjectState.QCCheckedOutReadonly:
					case CALVORIXProjectState.CheckedOutReadonly:
					case CALVORIXProjectState.SignoffCheckedOutReadonly:
						throw new NotSupportedException("Cannot update with active checkouts");
					default:
						break;
				}

				// Each project's inferred state is stored as its enum name, e.g. a history ending
				// in Approve stores Complete.
				q.enqueue(String.Format("UPDATE {0} SET pstate = @newstate WHERE id = @pid", project),
					CFRDB.p("newstate", state.ToString()), 
					CFRDB.p("pid", projectid));
			}

			// This is queued last, so the update log entry commits only together with every schema
			// and data change above it.
			DBAPIWrite.recordLogEvent(q, new CALVORIXLogEvent()
			{
				logaction = "UpdateDatabase",
				logcontent = "Update to version 3",
				machine = Environment.MachineName,
				timestamp = DateTime.Now,
				vcuser = "[admin]",
				winuser = Environment.UserName
			});
		}

		/// <summary>
		/// Creates each table and index of the first schema and seeds the setup table. Because
		/// setup_skey is unique, each setup key can be inserted only once, and that also covers the
		/// keys dbinit_v2 adds.
		/// </summary>
		public static void dbinit_v1(
			DBCommandQueue q)
		{
			q.enqueue(String.Format("CREATE TABLE {0} (domain TEXT NOT NULL, name TEXT NOT NULL, hash TEXT NOT NULL, salt TEXT NOT NULL, permissions TEXT NOT NULL, usertype TEXT NOT NULL, passwordset INTEGER NOT NULL)", user));

			q.enqueue(String.Format("CREATE TABLE {0} (app TEXT NOT NULL, id TEXT NOT NULL, created INTEGER NOT NULL, name TEXT NOT NULL, createnotes TEXT NOT NULL)", project));

			q.enqueue(String.Format("CREATE TABLE {0} (hash TEXT NOT NULL, id TEXT NOT NULL, timestamp INTEGER NOT NULL, user TEXT NOT NULL)", payload));

			q.enqueue(String.Format("CREATE TABLE {0} (optype TEXT NOT NULL, project TEXT NOT NULL, payload TEXT NOT NULL, notes TEXT NOT NULL, timestamp INTEGER NOT NULL, user TEXT NOT NULL)", operation));

			q.enqueue(String.Format("CREATE TABLE {0} (vcuser TEXT NOT NULL, winuser TEXT NOT NULL, pcname TEXT NOT NULL, timestamp INTEGER NOT NULL, logaction TEXT NOT NULL, logcontent TEXT NOT NULL)", log));

			q.enqueue(String.Format("CREATE TABLE {0}(skey TEXT NOT NULL, sval TEXT NOT NULL)", setup));

			q.enqueue(String.Format("CREATE TABLE {0}(user TEXT NOT NULL, hash TEXT NOT NULL, salt TEXT NOT NULL, timestamp INTEGER NOT NULL)", oldpasswords));

			// project_id and payload_id make id unique in those tables, so a duplicate id fails
			// its statement, and inside a transaction that rolls back the whole batch.
			q.enqueue(String.Format("CREATE UNIQUE INDEX project_id ON {0} (id);", project));

			q.enqueue(String.Format("CREATE UNIQUE INDEX setup_skey ON {0} (skey);", setup));

			q.enqueue(String.Format("CREATE INDEX op_project ON {0} (project);", operation));

			q.enqueue(String.Format("CREATE INDEX lg_stamp ON {0} (timestamp);", log));

			q.enqueue(String.Format("CREATE INDEX op_user ON {0} (user);", oldpasswords));

			q.enqueue(String.Format("CREATE UNIQUE INDEX payload_id ON {0} (id);", payload));

			q.enqueue(String.Format("CREATE INDEX project_cr ON {0} (created);", project));

			//Set up Password Policy
			q.enqueue(String.Format("INSERT INTO {0} VALUES(@k, @v)", setup),
				CFRDB.p("@k", "mandatory-approve-comment"),
				CFRDB.p("@v", "false")
			);

			q.enqueue(String.Format("INSERT INTO {0} VALUES(@k, @v)", setup),
				CFRDB.p("@k", "password-expire-days"),
				CFRDB.p("@v", "-1")
			);

			q.enqueue(String.Format("INSERT INTO {0} VALUES(@k, @v)", setup),
				CFRDB.p("@k", "password-min-length"),
				CFRDB.p("@v", "-1")
			);

			q.enqueue(String.Format("INSERT INTO {0} VALUES(@k, @v)", setup),
				CFRDB.p("@k", "password-require-mixedcase"),
				CFRDB.p("@v", "false")
			);

			q.enqueue(String.Format("INSERT INTO {0} VALUES(@k, @v)", setup),
				CFRDB.p("@k", "password-require-nonalpha"),
				CFRDB.p("@v", "false")
			);

			q.enqueue(String.Format("INSERT INTO {0} VALUES(@k, @v)", setup),
				CFRDB.p("@k", "password-prevent-repeats"),
				CFRDB.p("@v", "false")
			);

		}

	}
}
