using System.Windows;

namespace CALTADEX.CALVORIX.Admin
{
    public partial class App : Application
    {
    }
}
