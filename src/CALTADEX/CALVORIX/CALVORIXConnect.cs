/*
 * Opens or prepares a store kept in one folder, holding the database file named by sqlFilename and
 * a payload folder, and wraps the connection and a DBFSPayloads for that folder in a DBAPI. init
 * creates or upgrades a store. connect opens an existing one and checks its stored db-version
 * against SCHEMA_VERSION.N. directConnect makes no checks. init and connect report problems
 * through CALVORIXBackendConnectResult status codes instead of throwing, while directConnect lets
 * exceptions reach the caller.
 */
using System;
using System.Data;
using System.IO;
using CALTADEX.CALVORIX.SQL;

namespace CALTADEX.CALVORIX
{
  public static class CALVORIXConnect
  {
    /// <summary>
    /// init and connect join this name to the store folder; directConnect takes the full file path
    /// instead.
    /// </summary>
    public static readonly string sqlFilename = "vc.db";

    /// <summary>
    /// A UNC path gains two more leading backslashes, so \\host\share\vc.db becomes
    /// \\\\host\share\vc.db; any other path is used as given.
    /// </summary>
    static string connectionString(string dbfile)
    {
      if (dbfile.StartsWith(@"\\"))
        dbfile = @"\\" + dbfile;

      return @"Data Source=" + dbfile;
    }

    /// <summary>
    /// Creates or upgrades the store in an existing folder. It creates the database file when there
    /// is none (an existing one is never emptied) and runs the DBInit script before creating the
    /// payload folder. The result reports version 3, matching
    /// the version that connect() accepts. Any failure is returned with FailOther rather than
    /// thrown.
    /// </summary>
    public static CALVORIXBackendConnectResult init(string folder)
    {
      // The folder is checked before anything is created, so init never makes the store folder
      // itself.
      if (!Directory.Exists(folder))
      {
        return new CALVORIXBackendConnectResult
        {
          calvorix = null,
          status = CALVORIXConnectStatus.FailCalvorixFolderNotFound,
          error = null,
          version = -1
        };
      }

      try
      {
        var dbFile = Path.Combine(folder, sqlFilename);
        if (!File.Exists(dbFile))
          CFRDB.touch(dbFile);
        IDbConnection conn = CFRDB.conn(connectionString(dbFile));
        // The init script runs through openRunClose on the same connection object that is later
        // returned in the result.
        CFRDB.openRunClose(conn, DBInit.dbinit);

        // Unlike connect, the DBAPI gets no archive volumes here, so payload lookups only look
        // inside this folder.
        DBAPI bapi = new DBAPI(new DBFSPayloads(folder, new string[0]), conn);

        Directory.CreateDirectory(Path.Combine(folder, DBFSPayloads.payloadFolder));
        // writeSample is called for server.config on each init that gets this far.
        Service.Config.writeSample(Path.Combine(folder, "server.config"));

        return new CALVORIXBackendConnectResult
        {
          calvorix = bapi,
          connection = conn,
          error = null,
          status = CALVORIXConnectStatus.OK,
          version = SCHEMA_VERSION.N
        };
      }
      catch (Exception e)
      {
        return new CALVORIXBackendConnectResult
        {
          calvorix = null,
          error = e,
          status = CALVORIXConnectStatus.FailOther,
          version = -1
        };
      }
    }

    /// <summary>
    /// The payload folder is the directory of the given file. No folder, file or version check is
    /// made, and any exception reaches the caller.
    /// </summary>
    public static DBAPI directConnect(string file, string[] archiveVolumes)
    {
      IDbConnection conn = CFRDB.conn(connectionString(file));
      return new DBAPI(new DBFSPayloads(Path.GetDirectoryName(file), archiveVolumes), conn);
    }

    public static CALVORIXBackendConnectResult connect(string folder, string[] archiveVolumes)
    {
      try
      {
        if (!Directory.Exists(folder))
        {
          return new CALVORIXBackendConnectResult
          {
            calvorix = null,
            error = null,
            status = CALVORIXConnectStatus.FailCalvorixFolderNotFound,
            version = -1
          };
        }

        var dbFile = Path.Combine(folder, sqlFilename);
        // connect never creates the database file; a folder without it fails with FailNoSqlFile.
        if (!File.Exists(dbFile))
          return new CALVORIXBackendConnectResult
          {
            status = CALVORIXConnectStatus.FailNoSqlFile,
            error = null,
            calvorix = null,
            version = -1
          };

        IDbConnection conn = CFRDB.conn(connectionString(dbFile));
        var bapi = new DBAPI(new DBFSPayloads(folder, archiveVolumes), conn);

        // Failures from here on keep bapi and conn in the result. The outer catch sets both to
        // null because they may not exist yet.
        try
        {
          // A missing db-version value becomes -1 and so ends in FailInvalidDbVersion. Text that
          // is not an integer throws FormatException, which the inner catch turns into FailOther.
          int dbVersion = int.Parse(CFRDB.open(conn, () => DBAPIRead.setupValue(bapi.connection, "db-version")) ?? "-1");
          // A mismatch still returns bapi, the connection and the version that was found, so the
          // caller can report it.
          if (dbVersion != SCHEMA_VERSION.N)
            return new CALVORIXBackendConnectResult
            {
              calvorix = bapi,
              connection = conn,
              error = null,
              status = CALVORIXConnectStatus.FailInvalidDbVersion,
              version = dbVersion
            };

          return new CALVORIXBackendConnectResult
          {
            calvorix = bapi,
            connection = conn,
            error = null,
            status = CALVORIXConnectStatus.OK,
            version = dbVersion            
          };
        }
        catch (Exception e)
        {
					return new CALVORIXBackendConnectResult
					{
            calvorix = bapi,
            connection = conn,
						status = CALVORIXConnectStatus.FailOther,
						error = e,
						version = -1
					};
        }
      }
      catch (Exception e)
      {
				return new CALVORIXBackendConnectResult
				{
					status = CALVORIXConnectStatus.FailOther,
					calvorix = null,
          connection = null,
					error = e,
					version = -1
				};
      }
    }
  }
}
