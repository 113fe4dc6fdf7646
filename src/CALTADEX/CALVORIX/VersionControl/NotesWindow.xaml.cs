using System.Windows;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// Asks for the notes an operation is recorded with.
    /// </summary>
    public partial class NotesWindow : Window
    {
        public NotesWindow()
        {
            InitializeComponent();
        }

        public string Notes => _notes.Text.Trim();

        void onOK(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
