namespace CALTADEX.CALVORIX.Admin
{
    /// <summary>
    /// The admin tool's display texts for the password policy values (0 or less: the rule is off).
    /// </summary>
    public static class AdminTool
    {
        public static string formatDayString(long days)
        {
            return days > 0 ? days + (days == 1 ? " day" : " days") : "Never";
        }

        public static string formatPasswordLengthString(long len)
        {
            return len > 0 ? len + (len == 1 ? " character" : " characters") : "No minimum";
        }
    }
}
