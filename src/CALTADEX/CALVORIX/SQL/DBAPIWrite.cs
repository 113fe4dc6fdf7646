/*
 * Builds write commands for the backend tables without running them. Each method adds
 * parameterized INSERT, UPDATE or DELETE commands to a caller-supplied DBCommandQueue, which holds
 * them until the caller executes them. User, setup and password-expiry changes also queue a log
 * row tagged "[admin]" right after the change. Operation, transition, payload, project and
 * password writes log nothing. Timestamps are written as Int64 ticks, enums as member names, and
 * hashes and salts as Base64, the forms DBAPIRead parses back.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace CALTADEX.CALVORIX.SQL
{
  public static class DBAPIWrite
  {
    // logging

    private static void logEvent(DBCommandQueue q, DateTime stamp, string action, string message, string vcuser)
    {
      // Parameters are listed in a different order from the VALUES placeholders and matched by
      // name. The Windows user and machine come from the process running this code, and the VC
      // user comes from the caller.
      q.enqueue(String.Format(@"INSERT INTO {0} VALUES(@vusr, @wusr, @pc, @stamp, @act, @cnt)", DBInit.log),
        CFRDB.p("@wusr", Environment.UserName),
        CFRDB.p("@vusr", vcuser),
        CFRDB.p("@pc", Environment.MachineName),
        CFRDB.p("@act", action),
        CFRDB.p("@cnt", message),
        CFRDB.p("@stamp", DbType.Int64, stamp.Ticks));
    }

    // users
    public static void addUser(DBCommandQueue q, CALVORIXUser user, CALVORIXHashedPassword password)
    {
      // One timestamp serves both as the password-set time, which starts the expiry clock
      // validatePassword checks, and as the log time.
      DateTime ts = DateTime.Now;
      // The trailing 1 stores the new user as active.
      q.enqueue(
          String.Format(@"INSERT INTO {0} VALUES(@domain, @name, @hash, @salt, @permissions, @usertype, @pset, 1)", DBInit.user), // PARAM query
          CFRDB.p("@domain", user.domain),
          CFRDB.p("@name", user.name),
          CFRDB.p("@hash", Convert.ToBase64String(password.passwordHash)),
          CFRDB.p("@salt", Convert.ToBase64String(password.salt)),
          CFRDB.p("@permissions", user.permissions.ToString()),
          CFRDB.p("@usertype", user.userType.ToString()),
          CFRDB.p("@pset", ts.Ticks));
      logEvent(q, ts, "AddUser", String.Format("{0} - {1}", user.name, user.permissions), "[admin]");
    }

    public static void updateUser(DBCommandQueue q, CALVORIXUser user)
    {
      DateTime ts = DateTime.Now;
      // Only domain, permissions and user type change. Password, active flag and name stay as they
      // are.
      q.enqueue(
          String.Format(@"UPDATE {0} SET domain = @domain, permissions = @permissions, usertype = @usertype WHERE name = @name", DBInit.user), // PARAM query
          CFRDB.p("@domain", user.domain),
          CFRDB.p("@name", user.name),
          CFRDB.p("@permissions", user.permissions.ToString()),
          CFRDB.p("@usertype", user.userType.ToString()));
      logEvent(q, ts, "UpdateUser", String.Format("{0} - {1}", user.name, user.permissions), "[admin]");
    }

    public static void removeUser(DBCommandQueue q, string username)
    {
      DateTime ts = DateTime.Now;
      // Deletes the user row by name. This command does not touch rows in the old-passwords table.
      q.enqueue(
          String.Format(@"DELETE FROM {0} WHERE @name = name", DBInit.user), // PARAM query
          CFRDB.p("@name", username));
      logEvent(q, ts, "DeleteUser", String.Format("{0}", username), "[admin]");
    }

    public static void setUserActive(DBCommandQueue q, string username, bool active)
    {
      DateTime ts = DateTime.Now;
      // Storing 1 or 0 matches userIsActive, which treats any nonzero value as active.
      q.enqueue(
          String.Format(@"UPDATE {0} SET active = @active WHERE name = @name", DBInit.user), // PARAM query
          CFRDB.p("@active", (active ? 1 : 0)),
          CFRDB.p("@name", username));
      logEvent(q, ts, (active ? "Activate User" : "Deactivate User"), "user = " + username, "[admin]");
    }

    // --- log
    public static void recordLogEvent(DBCommandQueue q, CALVORIXLogEvent ev)
    {
      // Unlike logEvent, every field comes from the given event, so it records that event's own
      // users, machine and time.
      q.enqueue(
          String.Format(@"INSERT INTO {0} VALUES(@vusr, @wusr, @pc, @stamp, @act, @cnt)", DBInit.log), // PARAM query
          CFRDB.p("@wusr", ev.winuser),
          CFRDB.p("@vusr", ev.vcuser),
          CFRDB.p("@pc", ev.machine),
          CFRDB.p("@act", ev.logaction),
          CFRDB.p("@cnt", ev.logcontent),
          CFRDB.p("@stamp", DbType.Int64, ev.timestamp.Ticks));
    }

    // setup

    public static void setupSetValue(DBCommandQueue q, string key, string val)
    {
      // Wraps the single pair in an array so single and batch updates share one path.
      setupSetValue(q, new[] { new KeyValuePair<string, string>(key, val) });
    }

    public static void setupSetValue(DBCommandQueue q, IEnumerable<KeyValuePair<string, string>> pairs)
    {
      // All pairs share one timestamp, and each UPDATE is followed by its own SetupChange log row
      // holding the key and the new value.
      DateTime ts = DateTime.Now;
      foreach (KeyValuePair<string, string> kv in pairs)
      {
        // UPDATE only changes existing keys. A key with no row is left unstored, yet its log row
        // is still queued.
        q.enqueue(
            String.Format(@"UPDATE {0} SET sval = @v WHERE skey = @k", DBInit.setup), // PARAM query
            CFRDB.p("@k", kv.Key),
            CFRDB.p("@v", kv.Value));
        logEvent(q, ts, "SetupChange", String.Format("{0} = {1}", kv.Key, kv.Value), "[admin]");
      }
    }

    /// <summary>
    /// The enum is written by member name into optype, which the readers return as operation_raw.
    /// </summary>
    public static void addOperation(DBCommandQueue q, CALVORIXOperation operation)
    {
      // no events logged here; clients must log events explicitly, since they have VC user info
      q.enqueue(
          String.Format(@"INSERT INTO {0} VALUES(@optype, @project, @payload, @notes, @timestamp, @user)", DBInit.operation), // PARAM query
          CFRDB.p("@optype", operation.operation.ToString()),
          CFRDB.p("@project", operation.projectID),
          CFRDB.p("@timestamp", DbType.Int64, operation.timestamp.Ticks),
          CFRDB.p("@payload", operation.payloadID),
          CFRDB.p("@notes", operation.notes),
          CFRDB.p("@user", operation.user));
    }

    public static void transition(DBCommandQueue q, string projectID, string payloadID, string username, DateTime timestamp, string notes, CALVORIXProjectEvent ev, CALVORIXProjectState newState)
    {
      // no events logged here; clients must log events explicitly, since they have VC user info
      addOperation(q, new CALVORIXOperation
      {
        notes = notes,
        operation = ev,
        payloadID = payloadID,
        timestamp = timestamp,
        user = username,
        projectID = projectID
      });
      // The operation row is queued before the state update, and both commands go into the same
      // queue.
      q.enqueue(
          String.Format(@"UPDATE {0} SET pstate = @newstate WHERE id = @pid", DBInit.project), // PARAM query
          CFRDB.p("@newstate", newState.ToString()),
          CFRDB.p("@pid", projectID));
    }

    /// <summary>
    /// The column order hash, id, timestamp, user matches the positional read in DBAPIRead.payload.
    /// </summary>
    public static void addPayload(DBCommandQueue q, CALVORIXPayload payload)
    {
      // no events logged here; clients must log events explicitly, since they have VC user info
      q.enqueue(
          String.Format(@"INSERT INTO {0} VALUES(@hash, @id, @timestamp, @user)", DBInit.payload), // PARAM query
          CFRDB.p("@hash", payload.hash),
          CFRDB.p("@id", payload.id),
          CFRDB.p("@timestamp", payload.timestamp.Ticks),
          CFRDB.p("@user", payload.user));
    }

    /// <summary>
    /// The app column is always written as "X". Every new project also gets a Create operation,
    /// so a project log always starts with that entry.
    /// </summary>
    public static void addProject(DBCommandQueue q, string payloadID, string user, CALVORIXProject project)
    {
      // no events logged here; clients must log events explicitly, since they have VC user info
      q.enqueue(
          String.Format(@"INSERT INTO {0} VALUES(@app, @id, @timestamp, @name, @notes, @state)", DBInit.project), // PARAM query
          CFRDB.p("@app", "X"),
          CFRDB.p("@id", project.id),
          CFRDB.p("@timestamp", DbType.Int64, project.createdTimestamp.Ticks),
          CFRDB.p("@name", project.name),
          CFRDB.p("@notes", project.notes),
          CFRDB.p("@state", project.state.ToString()));
      // The Create operation reuses the project's notes and creation time, links the given payload
      // ID, and is queued after the project insert.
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

    // password related (write)
    public static void setPassword(DBCommandQueue q, string user, CALVORIXHashedPassword oldPassword, string newPassword, DateTime timestamp)
    {
      // no operation logged here as we don't want to the password to get leaked to the report log
      CALVORIXHashedPassword newHashPair = CALVORIXCrypto.hash(newPassword);
      // The current hash pair goes into the history first, which is what testPassword's repeat
      // check searches. The user row then gets the new pair, and passwordset = timestamp restarts
      // the expiry clock.
      q.enqueue(
          String.Format(@"INSERT INTO {0} VALUES(@usr, @hsh, @slt, @stp)", DBInit.oldpasswords), // PARAM query
          CFRDB.p("@usr", user),
          CFRDB.p("@hsh", Convert.ToBase64String(oldPassword.passwordHash)),
          CFRDB.p("@slt", Convert.ToBase64String(oldPassword.salt)),
          CFRDB.p("@stp", timestamp.Ticks));
      q.enqueue(
          String.Format(@"UPDATE {0} SET hash = @hsh, salt = @slt, passwordset = @pst WHERE name = @usr", DBInit.user), // PARAM query
          CFRDB.p("@usr", user),
          CFRDB.p("@hsh", Convert.ToBase64String(newHashPair.passwordHash)),
          CFRDB.p("@slt", Convert.ToBase64String(newHashPair.salt)),
          CFRDB.p("@pst", timestamp.Ticks));
    }

    public static void expirePassword(DBCommandQueue q, string user)
    {
      // Setting passwordset to DateTime.MinValue ticks makes validatePassword report "Password
      // Expired" at the next login whenever "password-expire-days" is positive. When it is 0, this
      // has no effect.
      q.enqueue(
          String.Format(@"UPDATE {0} SET passwordset = @pst WHERE name = @usr", DBInit.user),
          CFRDB.p("@pst", DateTime.MinValue.Ticks),
          CFRDB.p("@usr", user));
      logEvent(q, DateTime.Now, "ExpirePassword", String.Format("user: {0}", user), "[admin]");
    }
  }
}
