/*
 * The caller supplies the user names and the dialog lists every project state; OK checks the day
 * count, builds queryFilter and closes with true. A caller reads queryFilter, saveFilter and
 * displayName only after that, since queryFilter stays null until OK succeeds.
 */
using System;
using System.Linq;
using System.Windows;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// Builds a project query from what is filled in (empty fields match anything), to show once or to
    /// save as a named filter.
    /// </summary>
    public partial class SearchWindow : Window
    {
        public SearchWindow(string[] userNames)
        {
            InitializeComponent();
            _user.ItemsSource = userNames;
            _states.ItemsSource = Enum.GetValues(typeof(CALVORIXProjectState));
        }

        public bool saveFilter => _save.IsChecked == true;

        /// <summary>
        /// An empty or all-space name falls back to "Search".
        /// </summary>
        public string displayName => _name.Text.Trim().Length > 0 ? _name.Text.Trim() : "Search";

        public CALVORIXProjectQuery queryFilter { get; private set; }

        /// <summary>
        /// Blank or all-space text becomes null; other text is trimmed, so "  x " gives "x".
        /// </summary>
        static string orNull(string s) => s.Trim().Length > 0 ? s.Trim() : null;

        void onOK(object sender, RoutedEventArgs e)
        {
            // An empty box means no period; otherwise the text must parse as an integer of at
            // least 1, so "0" or "two" shows the message and leaves the dialog open.
            int days = 0;
            if (_days.Text.Trim().Length > 0 && (!int.TryParse(_days.Text.Trim(), out days) || days < 1))
            {
                MessageBox.Show("Days must be a whole number above 0", Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Unset dates and days keep the query's own defaults of MinValue, MaxValue and
            // TimeSpan.MaxValue; 7 in the days box gives a 7-day period.
            queryFilter = new CALVORIXProjectQuery
            {
                projectName = orNull(_projectName.Text),
                projectId = orNull(_projectId.Text),
                operationUser = orNull(_user.Text),
                projectStates = _states.SelectedItems.Cast<CALVORIXProjectState>().ToArray(),
                modifiedAfter = _after.SelectedDate ?? DateTime.MinValue,
                modifiedBefore = _before.SelectedDate ?? DateTime.MaxValue,
                modificationPeriod = days > 0 ? TimeSpan.FromDays(days) : TimeSpan.MaxValue,
            };
            DialogResult = true;
        }
    }
}
