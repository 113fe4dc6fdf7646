/*
 * A dialog that takes the current password and a new one typed twice, then hands the pair to the
 * callback it was given. Its error and username live in the TLDict that serves as DataContext.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CALTADEX.Kit;

namespace CALTADEX.CALVORIX.VersionControl
{
    public partial class ChangePasswordWindow : Window
    {
		private TLDict _dc;
		private Func<string, string, Task> _performChange;

		public ChangePasswordWindow(string username, Func<string, string, Task> performPasswordChange)
        {
			_performChange = performPasswordChange;
			DataContext = _dc = new TLDict();

			this.username = username;

			InitializeComponent();
        }

		public string error
		{
			get { return _dc.objectForKey<string>(nameof(error)); }
			private set { _dc[nameof(error)] = value; }
		}

		public string username
		{
			get { return _dc.objectForKey<string>(nameof(username)); }
			private set { _dc[nameof(username)] = value; }
		}

		/// <summary>
		/// Mismatched new passwords stop here without calling the callback. The window stays
		/// disabled while the change runs: success closes it with DialogResult true, and a failure
		/// shows its message.
		/// </summary>
		async void onOK(object sender, RoutedEventArgs e)
		{
			if (_newPassword.Password != _repeatPassword.Password)
			{
				error = "New passwords do NOT match";
				return;
			}
			error = null;
			IsEnabled = false;

			try
			{
				await _performChange(_existingPassword.Password, _newPassword.Password);
				DialogResult = true;
			}
			catch(Exception ex)
			{
				error = ex.Message;
			}
			finally
			{
				IsEnabled = true;
			}
		}
	}
}
