using System.Windows;

namespace CALTADEX.CalibrationKit
{
    /// <summary>
    /// Starts the calibration kit with its MainWindow (App.xaml).
    /// </summary>
    public partial class App : Application
    {
    }
}
