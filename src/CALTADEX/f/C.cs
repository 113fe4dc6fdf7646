/*
 * Holds one shared double constant, epsilon, set to 0.00001.
 */
namespace CALTADEX.f
{
    public static class C
    {
        public const double epsilon = 0.00001;
    }
}
