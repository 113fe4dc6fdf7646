using System.Windows;
using CALTADEX.CALVORIX.VersionControl.Comms;

namespace CALTADEX.CALVORIX.VersionControl.MainWindowState {
    /// <summary>
    /// Has no fields. The template only shows a fixed message.
    /// </summary>
    public class CheckingLicense {

    }

    public class PresentEULA { }

    /// <summary>
    /// errorDetail is bound in the template; nothing sets it.
    /// </summary>
    public class BadLicense { 
        public string error { get; set; } 
        public string errorDetail { get; set; } 
    }

    public class Disconnected
    {
        public string url { get; set; }
        public string error { get; set; }
    }

    public class Connecting
    {
        public string url { get; set; }
    }

    /// <summary>
    /// Base for states that hold an open server connection in calvorix.
    /// </summary>
    public class ConnectedState
    {
        public Comms.ClientAPI calvorix { get; set; }
    }
}
