/*
 * Holds the result of connecting to the backend: a status, a version number, the open connection,
 * a DBAPI wrapper and any exception. statusString turns failure statuses into display text.
 */
using System;
using System.Data;

namespace CALTADEX.CALVORIX.SQL
{
  public struct CALVORIXBackendConnectResult
  {
    public CALVORIXConnectStatus status { get; set; }

    public int version { get; set; }
    public IDbConnection connection { get; set; }

    public DBAPI calvorix { get; set; }

    public Exception error { get; set; }

    public String statusString
    {
      get
      {
        switch (status)
        {
          case CALVORIXConnectStatus.FailCalvorixFolderNotFound:
            return "Secure Folder Not Found";
          case CALVORIXConnectStatus.FailInvalidDbVersion:
            return "Invalid Database Version";
          case CALVORIXConnectStatus.FailNoSqlFile:
            return "Database File Not Found";
          case CALVORIXConnectStatus.FailOther:
            return (error?.Message ?? "Unknwon error");
          // Every status not listed, success included, gives an empty string, and FailOther falls
          // back to fixed text when error is null.
          default:
            return "";
        }
      }
    }
  }
}
