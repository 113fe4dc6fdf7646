using System.Threading.Tasks;
using CALTADEX.CALVORIX.SQL;

namespace CALTADEX.CALVORIX.Auth {
    public static class LogOnApi {
        /// <summary>
        /// Internal and sys-admin users are checked against the store (active, password hash, expiry);
        /// Windows users through the Windows logon; an unknown (null) user is not validated.
        /// </summary>
        public static Task<CALVORIXPasswordValidationResult> validateUser(DBAPI db, CALVORIXUser user, string password) {
            if (user == null) return Task.FromResult(new CALVORIXPasswordValidationResult { validated = false, reason = "unknown user" });
            if (user.userType == CALVORIXUserType.Windows) return Task.Run(() => WindowsLogOn.logOn(user, password));
            return Task.FromResult(DBAPIRead.validatePassword(db.connection, user.name, password));
        }
    }
}
