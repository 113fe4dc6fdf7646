using System.Windows.Input;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// The project list's commands; ProjectsDisplay binds them, so they are invoked from inside it.
    /// </summary>
    public static class VersionControlService
    {
        public static readonly RoutedUICommand search = new RoutedUICommand("Search", nameof(search), typeof(VersionControlService));
        public static readonly RoutedUICommand refreshList = new RoutedUICommand("Refresh", nameof(refreshList), typeof(VersionControlService),
            new InputGestureCollection { new KeyGesture(Key.F5) });
    }
}
