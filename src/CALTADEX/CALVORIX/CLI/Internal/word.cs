/*
 * A fixed word list, split from one string at single spaces.
 */
using System;

namespace CALTADEX.CALVORIX.CLI.Internal
{
    /// <summary>
    /// Words for the random notes of generated debug data.
    /// </summary>
    public static class word
    {
        /// <summary>
        /// Each literal piece but the last ends in a space, so the joined text has single spaces
        /// only and Split(' ') yields no empty entries.
        /// </summary>
        public static readonly string[] all = (
            "gel lane band marker sample scan image wedge step calibration intensity peak " +
            "background reference ladder blot stain exposure density profile region volume " +
            "rerun checked corrected adjusted verified reviewed updated repeated approved noted " +
            "faint strong sharp smeared missing extra left right top bottom new old final draft"
        ).Split(' ');
    }
}
