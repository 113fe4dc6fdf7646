/*
 * Declares an empty internal class with no members.
 */
namespace CALTADEX.CALVORIX.VersionControl
{
    class CyWebHelp
    {
    }
}
