using System.Windows;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// Signs an operation: the signer's password (two signers' in an emergency session, user2 given) and,
    /// when asked, the notes. The error of the last attempt shows above, the notes typed before come back.
    /// </summary>
    public partial class PasswordConfirm : Window
    {
        public PasswordConfirm(string error, bool askNotes, string notes, string user1, string user2)
        {
            InitializeComponent();
            _error.Text = error;
            _error.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
            _notesPanel.Visibility = askNotes ? Visibility.Visible : Visibility.Collapsed;
            _notes.Text = notes;
            _user1.Text = "Password for " + user1;
            _user2.Text = "Password for " + user2;
            _second.Visibility = user2 == null ? Visibility.Collapsed : Visibility.Visible;
            Loaded += (_, __) => _password1.Focus();
        }

        public string Notes => _notes.Text.Trim();
        public string Password1 => _password1.Password;
        public string Password2 => _password2.Password;

        void onOK(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
