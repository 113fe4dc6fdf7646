using System.Threading.Tasks;
using CALTADEX.CALVORIX.SQL;

namespace CALTADEX.CALVORIX.Auth {
    public static class LogOnApi {
        /// <summary>
        /// Internal and sys-admin users are checked against the store (active, password hash, expiry);
        /// Windows users through the Windows logon; an unknown (null) user is not validated.
        /// </summary>
        public static Task<CALVORIXPasswordValidationResult> validateUser(DBAPI c, CALVORIXUser user, string password) {
            if (user == null) return Task.FromResult(new CALVORIXPasswordValidationResult { validated = false, reason = "unknown user" });
            if (user.userType == CALVORIXUserType.Windows) return Task.Run(() => windowsLogOn(user, password));
            return Task.FromResult(DBAPIRead.validatePassword(c.connection, user.name, password));
        }

        // Stand-in for the Windows logon of a domain user, which this build cannot reach: it never validates.
        static CALVORIXPasswordValidationResult windowsLogOn(CALVORIXUser user, string password) {
            return new CALVORIXPasswordValidationResult { validated = false, reason = $"Windows logon of {user.domain}\\{user.name} is not available on this server" };
        }
    }
}
