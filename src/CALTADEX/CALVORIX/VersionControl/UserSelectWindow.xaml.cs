using System.Windows;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// Picks one user from a list; OK (or a double click) with a user picked closes it with true.
    /// </summary>
    public partial class UserSelectWindow : Window
    {
        public UserSelectWindow(CALVORIXUser[] users)
        {
            InitializeComponent();
            _users.ItemsSource = users;
        }

        public CALVORIXUser selectedUser => (CALVORIXUser)_users.SelectedItem;

        void onOK(object sender, RoutedEventArgs e)
        {
            if (selectedUser != null)
            {
                DialogResult = true;
            }
        }
    }
}
