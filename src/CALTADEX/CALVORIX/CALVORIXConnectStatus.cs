/*
 * Connection outcomes: OK is zero, and every other member names a failure reason.
 */
using System;

namespace CALTADEX.CALVORIX {
  public enum CALVORIXConnectStatus {
    OK = 0,
    FailCalvorixFolderNotFound,
    FailNoSqlFile,
    FailInvalidDbVersion,
    FailOther,
  }
}
