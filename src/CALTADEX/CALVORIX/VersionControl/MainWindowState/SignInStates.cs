/*
 * Plain property holders for the main window's sign-in states, all derived from ConnectedState.
 */
using System.Windows;
using System.Windows.Controls;
using CALTADEX.CALVORIX.VersionControl.Comms;
using vc;

namespace CALTADEX.CALVORIX.VersionControl.MainWindowState
{
	public class LoggedOut : ConnectedState
	{
		public string user { get; set; }
		public string error { get; set; }
	}

	public class EmergencySignIn : ConnectedState
	{
		public string user { get; set; }
		public string error { get; set; }

		public CALVORIXUser[] permittedUsers { get; set; }
		public string alternateUser1 { get; set; }
		public string alternateUser2 { get; set; }

		/// <summary>
		/// True only with two or more permitted users, enough to fill both alternates;
		/// permittedUsers must be set first.
		/// </summary>
		public bool enoughEmergencyCapableUsers { get { return permittedUsers.Length > 1; } }
	}


	public class LoggingIn : ConnectedState
	{
		public CALVORIXUser user { get; set; }

	}

	public class LoggedIn : ConnectedState
	{
		public CALVORIXUser user { get; set; }
		public CALVORIXUser emergencyAlternateUser1 { get; set; }
		public CALVORIXUser emergencyAlternateUser2 { get; set; }
	}

}
