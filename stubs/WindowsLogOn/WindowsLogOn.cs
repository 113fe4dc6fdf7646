// Stand-in for Windows' logon of a domain user (what LogOnApi checks Windows-type users against), which this
// build cannot reach: it never validates.
namespace CALTADEX.CALVORIX.Auth {
    static class WindowsLogOn {
        public static CALVORIXPasswordValidationResult logOn(CALVORIXUser user, string password) {
            return new CALVORIXPasswordValidationResult { validated = false, reason = $"Windows logon of {user.domain}\\{user.name} is not available on this server" };
        }
    }
}
