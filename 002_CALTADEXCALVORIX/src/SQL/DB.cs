using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using static CALTADEX.CALVORIX.SQL.DBInit;

namespace CALTADEX.CALVORIX.SQL
{

    public static class CFRDB
    {
        public static IDbConnection conn(String connectionString) => new SQLiteConnection(connectionString);

        public static void touch(String file) => SQLiteConnection.CreateFile(file);

        public static IDataParameter p(string name, DbType t, Object val) => new SQLiteParameter(t) { ParameterName = name, Value = val };

        public static IDataParameter p(string name, string v) => p(name, DbType.String, v);

        public static IDataParameter p(string name, int v) => p(name, DbType.Int32, v);

        public static IDataParameter p(string name, long v) => p(name, DbType.Int64, v);

        public static IDbCommand command(IDbConnection c, String sql, IEnumerable<IDataParameter> parameters = null)
        {
            var res = c.CreateCommand();
            res.CommandText = sql;
            if (parameters != null)
            {
                foreach (var p in parameters) res.Parameters.Add(p);
            }
            return res;
        }

        public static IDbCommand command(IDbConnection c, String sql, params IDataParameter[] args)
        {
            var res = c.CreateCommand();
            res.CommandText = sql;
            if (args != null)
            {
                foreach (var a in args) res.Parameters.Add(a);
            }
            return res;
        }

        public static IEnumerable<T> readerSelect<T>(IDbCommand cmd, Func<IDataReader, T> f)
        {
            var ex = new List<T>();
            using (var results = cmd.ExecuteReader())
            {
                while (results.Read()) ex.Add(f(results));
            }
            return ex;
        }

        // e.g. when connecting, just want the answer that comes out of one SELECT statement
        public static T readerFirst<T>(IDbCommand cmd, Func<IDataReader, T> f) where T : class
        {
            using (var results = cmd.ExecuteReader())
            {
                return (results.Read()) ? f(results) : default;
            }
        }

        public static T readerFirst<T>(T defaultVal, IDbCommand cmd, Func<IDataReader, T> f) where T : struct
        {
            using (var results = cmd.ExecuteReader())
            {
                return (results.Read()) ? f(results) : defaultVal;
            }
        }

        // forces SQLite .NET to release its lock on a db file
        public static void SystemDataSqliteForceCloseFile(IDbConnection c)
        {
            c.Close();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public static void transaction(IDbConnection c, Action<DBCommandQueue> f)
        {
            var q = new DBCommandQueue(c);
            f(q);
            if (q.any)
            {
                using (var t = c.BeginTransaction())
                {
                    try
                    {
                        foreach (var cmd in q.commands) cmd.ExecuteNonQuery();
                        t.Commit();
                    }
                    catch (Exception)
                    {
                        t.Rollback();
                        throw;
                    }
                }
            }
        }

        public static void transaction(IDbConnection c, IEnumerable<IDbCommand> commands)
        {
            using (var t = c.BeginTransaction())
            {
                try
                {
                    foreach (var cmd in commands) cmd.ExecuteNonQuery();
                    t.Commit();
                }
                catch (Exception)
                {
                    t.Rollback();
                    throw;
                }
            }
        }

        public static T open<T>(IDbConnection c, Func<T> f)
        {
            c.Open();
            try
            {
                return f();
            }
            finally
            {
                SystemDataSqliteForceCloseFile(c);
            }
        }

        public static void openRunClose(IDbConnection c, Action f)
        {
            c.Open();
            try
            {
                f();
            }
            finally
            {
                SystemDataSqliteForceCloseFile(c);
            }
        }

        public static void openRunClose(IDbConnection c, Action<IDbConnection> f)
        {
            c.Open();
            try
            {
                f(c);
            }
            finally
            {
                SystemDataSqliteForceCloseFile(c);
            }
        }

        public static T openRunClose<T>(IDbConnection c, Func<T> f)
        {
            c.Open();
            try
            {
                return f();
            }
            finally
            {
                SystemDataSqliteForceCloseFile(c);
            }
        }

        public static T openRunClose<T>(IDbConnection c, Func<IDbConnection, T> f)
        {
            c.Open();
            try
            {
                return f(c);
            }
            finally
            {
                SystemDataSqliteForceCloseFile(c);
            }
        }
    }

    public struct CALVORIXBackendConnectResult
    {
        public CALVORIXConnectStatus status { get; set; }

        public int version { get; set; }
        public IDbConnection connection { get; set; }
        public DBAPI calvorix { get; set; }
        public Exception error { get; set; }

        public String statusString => status switch
        {
            CALVORIXConnectStatus.FailCalvorixFolderNotFound => "Secure Folder Not Found",
            CALVORIXConnectStatus.FailInvalidDbVersion => "Invalid Database Version",
            CALVORIXConnectStatus.FailNoSqlFile => "Database File Not Found",
            CALVORIXConnectStatus.FailOther => error?.Message ?? "Unknwon error",
            _ => "",
        };
    }

    public class DBCommandQueue
    {
        private readonly List<IDbCommand> _commands;

        private readonly IDbConnection _c;

        public DBCommandQueue(IDbConnection c)
        {
            _commands = new List<IDbCommand>();
            _c = c;
        }

        public void enqueue(String sql, params IDataParameter[] dbparams) => _commands.Add(CFRDB.command(_c, sql, dbparams));

        public IEnumerable<IDbCommand> commands => _commands;

        public bool any => _commands.Count > 0;
    }

    public static class DBAPIWrite
    {
        private static void logEvent(DBCommandQueue q, DateTime stamp, String action, String message, String vcuser)
        {
            q.enqueue($"INSERT INTO {log} VALUES(@vusr, @wusr, @pc, @stamp, @act, @cnt)",
                CFRDB.p("@wusr", Environment.UserName),
                CFRDB.p("@vusr", vcuser),
                CFRDB.p("@pc", Environment.MachineName),
                CFRDB.p("@act", action),
                CFRDB.p("@cnt", message),
                CFRDB.p("@stamp", DbType.Int64, stamp.Ticks));
        }

        public static void addUser(DBCommandQueue q, CALVORIXUser user, CALVORIXHashedPassword password)
        {
            var now = DateTime.Now;
            q.enqueue($"INSERT INTO {DBInit.user} VALUES(@domain, @name, @hash, @salt, @permissions, @usertype, @pset, 1)",
                CFRDB.p("@domain", user.domain),
                CFRDB.p("@name", user.name),
                CFRDB.p("@hash", Convert.ToBase64String(password.passwordHash)),
                CFRDB.p("@salt", Convert.ToBase64String(password.salt)),
                CFRDB.p("@permissions", user.permissions.ToString()),
                CFRDB.p("@usertype", user.userType.ToString()),
                CFRDB.p("@pset", now.Ticks));
            logEvent(q, now, "AddUser", $"{user.name} - {user.permissions}", "[admin]");
        }

        public static void updateUser(DBCommandQueue q, CALVORIXUser user)
        {
            var now = DateTime.Now;
            q.enqueue($"UPDATE {DBInit.user} SET domain = @domain, permissions = @permissions, usertype = @usertype WHERE name = @name",
                CFRDB.p("@domain", user.domain),
                CFRDB.p("@name", user.name),
                CFRDB.p("@permissions", user.permissions.ToString()),
                CFRDB.p("@usertype", user.userType.ToString()));
            logEvent(q, now, "UpdateUser", $"{user.name} - {user.permissions}", "[admin]");
        }

        public static void removeUser(DBCommandQueue q, String username)
        {
            var now = DateTime.Now;
            q.enqueue($"DELETE FROM {DBInit.user} WHERE @name = name", CFRDB.p("@name", username));
            logEvent(q, now, "DeleteUser", $"{username}", "[admin]");
        }

        public static void setUserActive(DBCommandQueue q, String username, bool active)
        {
            var now = DateTime.Now;
            q.enqueue($"UPDATE {user} SET active = @active WHERE name = @name", CFRDB.p("@active", active ? 1 : 0), CFRDB.p("@name", username));
            logEvent(q, now, active ? "Activate User" : "Deactivate User", $"user = {username}", "[admin]");
        }

        public static void recordLogEvent(DBCommandQueue q, CALVORIXLogEvent ev)
        {
            q.enqueue($"INSERT INTO {DBInit.log} VALUES(@vusr, @wusr, @pc, @stamp, @act, @cnt)",
                CFRDB.p("@wusr", ev.winuser),
                CFRDB.p("@vusr", ev.vcuser),
                CFRDB.p("@pc", ev.machine),
                CFRDB.p("@act", ev.logaction),
                CFRDB.p("@cnt", ev.logcontent),
                CFRDB.p("@stamp", DbType.Int64, ev.timestamp.Ticks));
        }

        public static void setupSetValue(DBCommandQueue q, String key, String val) => setupSetValue(q, new KeyValuePair<string, string>[] { new KeyValuePair<string, string>(key, val) });

        public static void setupSetValue(DBCommandQueue q, IEnumerable<KeyValuePair<String, String>> pairs)
        {
            var now = DateTime.Now;
            foreach (var pair in pairs)
            {
                q.enqueue($"UPDATE {setup} SET sval = @v WHERE skey = @k",
                    CFRDB.p("@k", pair.Key),
                    CFRDB.p("@v", pair.Value));
                logEvent(q, now, "SetupChange", $"{pair.Key} = {pair.Value}", "[admin]");
            }
        }

        public static void addOperation(DBCommandQueue q, CALVORIXOperation operation)
        {
            q.enqueue($"INSERT INTO {DBInit.operation} VALUES(@optype, @project, @payload, @notes, @timestamp, @user)",
                CFRDB.p("@optype", operation.operation.ToString()),
                CFRDB.p("@project", operation.projectID),
                CFRDB.p("@timestamp", DbType.Int64, operation.timestamp.Ticks),
                CFRDB.p("@payload", operation.payloadID),
                CFRDB.p("@notes", operation.notes),
                CFRDB.p("@user", operation.user));
        }

        public static void transition(DBCommandQueue q, String projectID, String payloadID, String username, DateTime timestamp, String notes, CALVORIXProjectEvent ev, CALVORIXProjectState newState)
        {
            addOperation(q, new CALVORIXOperation
            {
                notes = notes,
                operation = ev,
                payloadID = payloadID,
                timestamp = timestamp,
                user = username,
                projectID = projectID
            });
            q.enqueue($"UPDATE {DBInit.project} SET pstate = @newstate WHERE id = @pid",
                CFRDB.p("@newstate", newState.ToString()),
                CFRDB.p("@pid", projectID));
        }

        public static void addPayload(DBCommandQueue q, CALVORIXPayload payload)
        {
            q.enqueue($"INSERT INTO {DBInit.payload} VALUES(@hash, @id, @timestamp, @user)",
                CFRDB.p("@hash", payload.hash),
                CFRDB.p("@id", payload.id),
                CFRDB.p("@timestamp", payload.timestamp.Ticks),
                CFRDB.p("@user", payload.user));
        }

        public static void addProject(DBCommandQueue q, String payloadID, String user, CALVORIXProject project)
        {
            q.enqueue($"INSERT INTO {DBInit.project} VALUES(@app, @id, @timestamp, @name, @notes, @state)",
                CFRDB.p("@app", "X"),
                CFRDB.p("@id", project.id),
                CFRDB.p("@timestamp", DbType.Int64, project.createdTimestamp.Ticks),
                CFRDB.p("@name", project.name),
                CFRDB.p("@notes", project.notes),
                CFRDB.p("@state", project.state.ToString()));
            addOperation(q, new CALVORIXOperation
            {
                notes = project.notes,
                operation = CALVORIXProjectEvent.Create,
                payloadID = payloadID,
                timestamp = project.createdTimestamp,
                user = user,
                projectID = project.id
            });
        }

        public static void setPassword(DBCommandQueue q, String user, CALVORIXHashedPassword op, String newPassword, DateTime timestamp)
        {
            var np = CALVORIXCrypto.hash(newPassword);
            q.enqueue($"INSERT INTO {DBInit.oldpasswords} VALUES(@usr, @hsh, @slt, @stp)",
                CFRDB.p("@usr", user),
                CFRDB.p("@hsh", Convert.ToBase64String(op.passwordHash)),
                CFRDB.p("@slt", Convert.ToBase64String(op.salt)),
                CFRDB.p("@stp", timestamp.Ticks));
            q.enqueue($"UPDATE {DBInit.user} SET hash = @hsh, salt = @slt, passwordset = @pst WHERE name = @usr",
                CFRDB.p("@usr", user),
                CFRDB.p("@hsh", Convert.ToBase64String(np.passwordHash)),
                CFRDB.p("@slt", Convert.ToBase64String(np.salt)),
                CFRDB.p("@usr", user),
                CFRDB.p("@pst", timestamp.Ticks));
        }

        public static void expirePassword(DBCommandQueue q, String user)
        {
            q.enqueue($"UPDATE {DBInit.user} SET passwordset = @pst WHERE name = @usr",
                CFRDB.p("@pst", DateTime.MinValue.Ticks),
                CFRDB.p("@usr", user));
            logEvent(q, DateTime.Now, "ExpirePassword", $"user: {user}", "[admin]");
        }
    }
}
