/*
 * Holds machine-wide client settings in one Def file under common application data. These are the
 * last logged-in user, read as empty when unset, and the server URL, which falls back to a
 * built-in default.
 */
namespace CALTADEX.CALVORIX.VersionControl
{
    public static class MachineDefs 
    {
        public static string lastLogin
        {
            get { return def.get("lastLoginUser") ?? ""; }
            set { def.set("lastLoginUser", value); }
        }

        public static string url
        {
            get { return def.get("url") ?? "http://localhost:17080/"; }
            set { def.set("url", value); }
        }

        public readonly static Def def =
            new Def(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                                                "QuanoRel", "GxP", "Client", "vc.cfg"));
    }
}
