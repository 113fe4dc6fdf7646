/*
 * Reads the backend tables through one connection. Each method builds a parameterized query with
 * CFRDB.command, takes its table names from DBInit, and maps rows with readerFirst or readerSelect
 * into project, payload, operation, log, user and setup objects. Timestamps are stored as Int64
 * ticks and rebuilt with new DateTime(ticks). projectLog joins projects to their operations and
 * filters the grouped logs in memory. The password helpers combine stored hashes, the user's
 * active flag and setup values to validate logins and to test new passwords against the configured
 * policy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALTADEX.CALVORIX.SQL
{
  public static class DBAPIRead
  {
    // project info 

    public static CALVORIXProject project(IDbConnection connection, string pid)
    {
      // Columns are named explicitly, so indices 0 to 4 follow the SELECT list. The pstate text
      // must be a CALVORIXProjectState member name, or Enum.Parse throws ArgumentException.
      return CFRDB.readerFirst(CFRDB.command(connection,
        string.Format(@"SELECT id, created, name, createnotes, pstate FROM {0} WHERE id = @id", DBInit.project),
        CFRDB.p("@id", pid)),
      read =>
      {
        // id, created, name, createnotes, pstate
        return new CALVORIXProject
        {
          id = read.GetString(0),
          createdTimestamp = new DateTime(read.GetInt64(1)),
          name = read.GetString(2),
          notes = read.GetString(3),
          state = (CALVORIXProjectState)Enum.Parse(typeof(CALVORIXProjectState), read.GetString(4))
        };
      });
    }

    public static IEnumerable<CALVORIXLogEvent> accessEvents(IDbConnection connection, DateTime from, DateTime to)
    {
      // Both bounds are strict, so events stamped exactly at from or to are left out. SELECT *
      // relies on the column order vcuser, winuser, machine, timestamp, action, content, which is
      // the order logEvent and recordLogEvent insert.
      return CFRDB.readerSelect(CFRDB.command(connection,
        string.Format(@"SELECT * FROM {0} WHERE timestamp > @from AND timestamp < @to", DBInit.log),
        CFRDB.p("@from", DbType.Int64, from.Ticks),
        CFRDB.p("@to", DbType.Int64, to.Ticks)),
      read => new CALVORIXLogEvent
      {
        vcuser = read.GetString(0),
        winuser = read.GetString(1),
        machine = read.GetString(2),
        timestamp = new DateTime(read.GetInt64(3)),
        logaction = read.GetString(4),
        logcontent = read.GetString(5)
      });
    }

    public static CALVORIXPayload payload(IDbConnection connection, string payloadID)
    {
      // SELECT * maps columns by position as hash, id, timestamp, user, the same order addPayload
      // inserts them.
      return CFRDB.readerFirst(CFRDB.command(connection,
        string.Format(@"SELECT * FROM {0} WHERE id = @pid", DBInit.payload),
        CFRDB.p("pid", payloadID)),
      read =>
      {
        // hash, id, timestamp, user
        return new CALVORIXPayload
        {
          hash = read.GetString(0),
          id = read.GetString(1),
          timestamp = new DateTime(read.GetInt64(2)),
          user = read.GetString(3)
        };
      });
    }

    public static bool projectExists(IDbConnection connection, string projectName)
    {
      // The cast unboxes ExecuteScalar's result as long, so the provider must return COUNT(*) as a
      // 64-bit integer, since a boxed int would throw InvalidCastException. Names must match
      // exactly, unlike the LIKE search in projectLog.
      return (long)CFRDB.command(connection,
        string.Format(@"SELECT COUNT(*) FROM {0} WHERE name = @name", DBInit.project),
        CFRDB.p("@name", projectName)).ExecuteScalar() > 0;
    }

    public static IEnumerable<CALVORIXProjectLog> projectLog(IDbConnection connection, CALVORIXProjectQuery q, DateTime referenceTime)
    {
      // Both dictionaries are keyed by project id and filled as rows arrive, so all of a project's
      // operations accumulate in one shared list.
      Dictionary<string, CALVORIXProject> projects = new Dictionary<string, CALVORIXProject>();
      Dictionary<string, List<CALVORIXOperation>> ops = new Dictionary<string, List<CALVORIXOperation>>();

      List<IDataParameter> queryValues = new List<IDataParameter>();
      // Parameters and conditions are added only for non-empty filters. With neither set there is
      // no WHERE clause, and every project that has operations is read.
      if (q.projectId?.Length > 0) queryValues.Add(CFRDB.p("@qpid", q.projectId));
      // The % wrapping lets LIKE match the text anywhere in the name, so "lab" matches
      // "Collaboration".
      if (q.projectName?.Length > 0) queryValues.Add(CFRDB.p("@qpname", "%" + q.projectName + "%"));

      var queryConditions = String.Join(" AND ", new[] {
        q.projectId?.Length>0 ? "pr.id = @qpid" : null, // exact match
        q.projectName?.Length>0 ? "pr.name LIKE @qpname" : null, // partial match
      }.Where(x => x != null));

      // With both filters set, the clause reads "WHERE pr.id = @qpid AND pr.name LIKE @qpname".
      var queryClause = queryConditions.Length > 0 ? "WHERE " + queryConditions : "";

      // The inner join leaves out projects with no operation rows. ORDER BY op.timestamp makes
      // each project's list grow in time order, which the Last() call below depends on.
      CFRDB.readerSelect(CFRDB.command(connection,
        string.Format(@"
            SELECT
              pr.app,
              pr.id,
              pr.name,
              pr.created,
              pr.createnotes,
              op.optype,
              op.notes,
              op.payload,
              op.timestamp,
              op.user,
              pr.pstate
            FROM {0} pr
            INNER JOIN {1} op
            ON (pr.id = op.project)
            {2}
            ORDER BY op.timestamp;", DBInit.project, DBInit.operation, queryClause), queryValues.ToArray()),
        read =>
        {
          // Column 1 is pr.id. Column 0, pr.app, is selected but never read.
          string pid = read.GetString(1);
          List<CALVORIXOperation> operations;
          CALVORIXProject project;

          // The first row seen for a project builds its CALVORIXProject from that row's project
          // columns, and later rows only add operations.
          if (projects.ContainsKey(pid))
          {
            // there are past transitions
            operations = ops[pid];
            project = projects[pid];
          }
          else
          {
            // no past transitions
            operations = new List<CALVORIXOperation>();
            project = new CALVORIXProject
            {
              id = read.GetString(1),
              name = read.GetString(2),
              createdTimestamp = new DateTime(read.GetInt64(3)),
              notes = read.GetString(4),
              state = (CALVORIXProjectState)Enum.Parse(typeof(CALVORIXProjectState), read.GetString(10)),
            };
            ops.Add(pid, operations);
            projects.Add(pid, project);
          }

          operations.Add(new CALVORIXOperation
          {
            projectID = read.GetString(1),
            operation_raw = read.GetString(5),
            notes = read.GetString(6),
            payloadID = read.GetString(7),
            timestamp = new DateTime(read.GetInt64(8)),
            user = read.GetString(9)
          });
          // The returned string only gives the selector a result. The rows are gathered by filling
          // the dictionaries, and readerSelect's return value is discarded.
          return "not void";
        });

      // The date bounds cover whole days: modifiedAfter moves to 00:00:00 and modifiedBefore to
      // 23:59:59 of their dates.
      DateTime DT_modifiedAfter = morningOf(q.modifiedAfter);
      DateTime DT_modifiedBefore = midnightOf(q.modifiedBefore);
      // A period above 99999 days turns the cutoff off. Otherwise referenceTime 10 March 15:00
      // with a 7-day period gives a cutoff of 3 March 00:00:00.
      DateTime DT_modifiedCutoffTime = q.modificationPeriod.TotalDays > 99999
        ? DateTime.MinValue
        : morningOf(referenceTime - q.modificationPeriod);

      // now trim list as needed, by range of:
      return projects.Keys.Select(p => new CALVORIXProjectLog(projects[p], ops[p].ToArray()))
        .Where(log =>
        {
          // Only the latest operation decides the date and user filters. A log here always has at
          // least one entry, because a project enters the dictionaries only together with an
          // operation.
          CALVORIXOperation lastOperation = log.log.Last();
          // modification period
          if (lastOperation.timestamp < DT_modifiedAfter) return false;
          if (lastOperation.timestamp > DT_modifiedBefore) return false;
          // "most recent modification period"
          // take last transition in list and check if it occurred on/after the specified start date
          if (lastOperation.timestamp < DT_modifiedCutoffTime) return false;

          // project states
          CALVORIXProjectState[] pstates = q.projectStates.Where(s => s != CALVORIXProjectState.Unassigned).ToArray();
          // Unassigned entries are ignored, so a filter of only Unassigned matches every state.
          if (pstates.Length>0 && !pstates.Contains(log.project.state)) return false;

          // users
          if (q.operationUser != null && q.operationUser.Length > 0 && lastOperation.user != q.operationUser) return false;
          return true;
        }).ToArray();
    }

    /// <summary>
    /// Both helpers keep the date and replace the time of day, so 5 Jan 14:30 becomes 5 Jan
    /// 23:59:59 here and 5 Jan 00:00:00 in morningOf.
    /// </summary>
    private static DateTime midnightOf(DateTime t) => new DateTime(t.Year, t.Month, t.Day, 23, 59, 59);
    private static DateTime morningOf(DateTime t) => new DateTime(t.Year, t.Month, t.Day, 0, 0, 0);

    /// <summary>
    /// All transitions applied to project withg id = projectID, sorted by timestamp.
    /// </summary>
    public static IEnumerable<CALVORIXOperation> projectLog(IDbConnection connection, string projectID)
    {
      // Returns one project's operations without any project details, and fills projectID from the
      // argument rather than from a column.
      return CFRDB.readerSelect(CFRDB.command(connection,
        string.Format(@"SELECT notes, optype, payload, timestamp, user FROM {0} WHERE project = @prj ORDER BY timestamp",
          DBInit.operation),
        CFRDB.p("@prj", projectID)),
      read =>
      {
        // notes, optype, payload, timestamp, user
        return new CALVORIXOperation
        {
          notes = read.GetString(0),
          operation_raw = read.GetString(1),
          payloadID = read.GetString(2),
          projectID = projectID,
          timestamp = new DateTime(read.GetInt64(3)),
          user = read.GetString(4)
        };
      });
    }

    public static IEnumerable<CALVORIXOperation> operations(IDbConnection connection, string projectID)
    {
      // SELECT * maps by position as optype, project, payload, notes, timestamp, user, matching
      // addOperation's INSERT. Unlike projectLog, rows are not sorted.
      return CFRDB.readerSelect(CFRDB.command(connection,
        string.Format(@"SELECT * FROM {0} WHERE project = @project", DBInit.operation),
        CFRDB.p("project", projectID)),
        read => new CALVORIXOperation
        {
          operation_raw = read.GetString(0),  // CALVORIXProjectEvent
          projectID = read.GetString(1),
          payloadID = read.GetString(2),
          notes = read.GetString(3),
          timestamp = new DateTime(read.GetInt64(4)),
          user = read.GetString(5)
        });
    }

    // user information
    private static CALVORIXUser read_user(IDataReader read)
    {
      // A null reader yields null. Columns must come as domain, name, permissions, usertype,
      // active, which both users and user select. Any nonzero active value counts as active.
      if (read != null)
        return new CALVORIXUser
        {
          domain = read.GetString(0),
          name = read.GetString(1),
          permissions = (CALVORIXPermissions)Enum.Parse(typeof(CALVORIXPermissions), read.GetString(2)),
          userType = (CALVORIXUserType)Enum.Parse(typeof(CALVORIXUserType), read.GetString(3)),
          active = read.GetInt32(4) != 0
        };
      return null;
    }

    public static IEnumerable<CALVORIXUser> users(this IDbConnection connection)
    {
      // Extension method on the connection that returns one CALVORIXUser per row of the user
      // table.
      return CFRDB.readerSelect(CFRDB.command(connection,
        string.Format(@"SELECT domain, name, permissions, usertype, active FROM {0}", DBInit.user)),
      read_user);
    }

    public static CALVORIXUser user(IDbConnection connection, string username)
    {
      return CFRDB.readerFirst(CFRDB.command(connection,
        string.Format(@"SELECT domain, name, permissions, usertype, active FROM {0} WHERE name = @usr", DBInit.user),
        CFRDB.p("@usr", username)),
      read_user);
    }

    // setup values 

    public static string setupValue(IDbConnection connection, string key)
    {
      // Returns the raw sval text, and callers parse it themselves, for example with long.Parse or
      // bool.Parse.
      return CFRDB.readerFirst(CFRDB.command(connection,
        string.Format(@"SELECT sval FROM {0} WHERE skey = @k", DBInit.setup),
        CFRDB.p("@k", key)),
      read => read.GetString(0));
    }

    public static IEnumerable<KeyValuePair<string, string>> setup(this IDbConnection connection)
    {
      // Extension method returning every setup row as a key/value pair, in reader order.
      return CFRDB.readerSelect(CFRDB.command(connection,
        string.Format(@"SELECT skey, sval FROM {0}", DBInit.setup)),
        read => new KeyValuePair<string, string>(read.GetString(0), read.GetString(1)));
    }

    public static IDictionary<string, string> setupDict(IDbConnection connection)
    {
      Dictionary<string, string> dict = new Dictionary<string, string>();

      // Dictionary.Add throws ArgumentException if two setup rows share a key.
      foreach (KeyValuePair<string, string> pair in setup(connection))
        dict.Add(pair.Key, pair.Value);

      return dict;
    }

    // password related (read)
    static CALVORIXHashedPassword readPassword(IDataReader read)
    {
      // Both columns hold Base64 text, as addUser and setPassword write them. Text that is not
      // valid Base64 makes Convert throw FormatException.
      return new CALVORIXHashedPassword
      {
        passwordHash = Convert.FromBase64String(read.GetString(0)),
        salt = Convert.FromBase64String(read.GetString(1))
      };
    }

    public static CALVORIXHashedPassword getPassword(IDbConnection connection, string user)
    {
      return CFRDB.readerFirst(CFRDB.command(connection,
          String.Format(@"SELECT hash, salt FROM {0} WHERE name = @usr", DBInit.user),
          CFRDB.p("@usr", user)),
        readPassword);
    }

    public static bool userIsActive(IDbConnection connection, string user)
    {
      // The leading false is the default passed to readerFirst. addUser writes active as 1, and
      // setUserActive writes 1 or 0.
      return CFRDB.readerFirst(false,
        CFRDB.command(connection,
          String.Format(@"SELECT active FROM {0} WHERE name = @usr", DBInit.user),
          CFRDB.p("@usr", user)),
        read => read.GetInt32(0) != 0);
    }

    /// <summary>
    /// Checks run in order: active flag, then hash, then expiry. An inactive user is refused before
    /// the password is examined, and an expired password is reported only after it has matched.
    /// </summary>
    public static CALVORIXPasswordValidationResult validatePassword(IDbConnection connection, string user, string password)
    {
      if (!userIsActive(connection, user))
        return new CALVORIXPasswordValidationResult { validated = false, reason = "inactive user" };

      CALVORIXHashedPassword storedPassword = getPassword(connection, user);
      if (CALVORIXCrypto.hashesMatch(password, storedPassword))
      {
        // check password expiry, "0" means never expire
        long expire_days = long.Parse(setupValue(connection, "password-expire-days"));
        // "password-expire-days" must exist and be numeric, or long.Parse throws. passwordset is
        // read back from ticks, with MinValue passed as the default.
        DateTime passwordSetTime = CFRDB.readerFirst(DateTime.MinValue,
          CFRDB.command(connection,
            String.Format(@"SELECT passwordset FROM {0} WHERE name = @usr", DBInit.user),
            CFRDB.p("@usr", user)),
          read => new DateTime(read.GetInt64(0)));

        // A password set on 1 January with 90 days counts as expired once Now passes 1 April at
        // the same time, in a non-leap year. expirePassword stores MinValue ticks, which are
        // already past for any positive day count, and have no effect when the count is 0.
        bool passExpired = (expire_days > 0) && ((passwordSetTime.AddDays(expire_days) < DateTime.Now));
        return passExpired ? new CALVORIXPasswordValidationResult { validated = false, reason = "Password Expired" } : new CALVORIXPasswordValidationResult { validated = true, reason = "OK" };
      }
      else
      {
        return new CALVORIXPasswordValidationResult { validated = false, reason = "Incorrect Password" };
      }
    }

    /// <summary>
    /// Uses the same hash comparison as validatePassword but skips the active and expiry checks, so
    /// an inactive user with the right password gets validated = true.
    /// </summary>
    public static CALVORIXPasswordValidationResult validatePasswordIgnoringExpiry(IDbConnection connection, string user, string password)
    {
      CALVORIXHashedPassword storedPassword = getPassword(connection, user);
      if (CALVORIXCrypto.hashesMatch(password, storedPassword))
        return new CALVORIXPasswordValidationResult { validated = true, reason = "OK" };
      else
        return new CALVORIXPasswordValidationResult { validated = false, reason = "Incorrect Password" };
    }

    /// <summary>
    /// Returns the message of the first failing rule, or null when all rules pass. Missing keys
    /// default to false, false and -1, and -1 turns the length rule off. Values that are present
    /// must parse as bool or long, or a FormatException is thrown.
    /// </summary>
    public static string testPassword(IDbConnection connection, string newPassword)
    {
      IDictionary<string, string> setupVals = setupDict(connection);
      bool require_mixedcase = bool.Parse(setupVals.ContainsKey("password-require-mixedcase") ? setupVals["password-require-mixedcase"] : "false");
      bool require_nonalpha = bool.Parse(setupVals.ContainsKey("password-require-nonalpha") ? setupVals["password-require-nonalpha"] : "false");
      long min_password_length = long.Parse(setupVals.ContainsKey("password-min-length") ? setupVals["password-min-length"] : "-1");

      if (require_mixedcase)
        if (!PasswordChecks.mixedCase(newPassword))
          return "Password must contain a mix of uppercase and lowercase characters.";

      if (require_nonalpha)
        if (!PasswordChecks.containsNonAlphaNumerics(newPassword))
          return "Password must contain non-alphanumeric characters: " + PasswordChecks.nonAlphaCharacters;

      // With "password-min-length" set to "8", the password "abc" fails with "Password must be at
      // least 8 characters long".
      if (min_password_length > 0)
        if (!PasswordChecks.lengthAtLeast(newPassword, min_password_length))
          return String.Format("Password must be at least {0} characters long", min_password_length);

      return null; // password OK
    }

    /// <summary>
    /// Runs the policy checks first and reads the history only if they pass. The setup table is
    /// read a second time for the repeat flag.
    /// </summary>
    public static string testPassword(IDbConnection connection, CALVORIXUser user, string newPassword)
    {
      string baseCheck = testPassword(connection, newPassword);
      if (baseCheck != null) return baseCheck;

      IDictionary<string, string> setupVals = setupDict(connection);
      bool preventRepeats = bool.Parse(setupVals.ContainsKey("password-prevent-repeats") ? setupVals["password-prevent-repeats"] : "false");

      if (preventRepeats)
      {
        // History rows are matched on user.name, and Any stops at the first stored hash pair that
        // matches the new password.
        IEnumerable<CALVORIXHashedPassword> pastPasswords = CFRDB.readerSelect(CFRDB.command(connection,
            String.Format(@"SELECT hash, salt FROM {0} WHERE user = @usr", DBInit.oldpasswords),
            CFRDB.p("@usr", user.name)), readPassword);

        if (pastPasswords.Any(p => CALVORIXCrypto.hashesMatch(newPassword, p)))
          return "Passwords cannot be re-used";
      }

      return null; // password OK
    }
  }
}
