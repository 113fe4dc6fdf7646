namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// Which edition this build is, set at build time (-p:OEM=Mimera defines OEM_MIMERA). The Mimera
    /// edition shows the EULA and checks its licence before connecting and hides the demo server.
    /// </summary>
    public static class OEM
    {
#if OEM_MIMERA
        public static bool isMimera() => true;
        public static string SuiteName => "Mimera";
#else
        public static bool isMimera() => false;
        public static string SuiteName => "CALTADEX";
#endif
    }
}
