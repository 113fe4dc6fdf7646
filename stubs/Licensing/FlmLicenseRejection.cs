// Stands in for the licence-manager SDK's rejection (not served): what FlexNetLicense.checkLicense throws
// when the licence is refused.
using System;

namespace CALTADEX.CALVORIX.VersionControl
{
    public class FlmLicenseRejection : Exception
    {
        public FlmLicenseRejection(string message) : base(message)
        {
        }
    }
}
