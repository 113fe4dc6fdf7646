/*
 * Declares the image editor's WPF routed commands, each as a single shared static instance. Views
 * bind handlers to these objects and raise them by reference, not by name. No gestures or input
 * bindings are attached here, so any shortcut or menu wiring has to be added where the commands
 * are used.
 */
using System.Windows.Input;

namespace CALTADEX.ImageEditor {
    public static class Commands {
        /// <summary>
        /// Each field is readonly and created once when the type initializes, so the command object
        /// stays the same for every CommandBinding that refers to it.
        /// </summary>
        public static readonly RoutedUICommand Invert = new RoutedUICommand();
        public static readonly RoutedUICommand FlipX = new RoutedUICommand();
        public static readonly RoutedUICommand FlipY = new RoutedUICommand();
        public static readonly RoutedUICommand RotateCW = new RoutedUICommand();
        public static readonly RoutedUICommand RotateACW = new RoutedUICommand();
        public static readonly RoutedUICommand SetViewMode = new RoutedUICommand();
        public static readonly RoutedUICommand BrightnessContrast = new RoutedUICommand();
        public static readonly RoutedUICommand AddChannel = new RoutedUICommand();
        public static readonly RoutedUICommand RemoveChannel = new RoutedUICommand();
        public static readonly RoutedUICommand NudgeTool = new RoutedUICommand();
        public static readonly RoutedUICommand ChangeChannelColor = new RoutedUICommand();
        public static readonly RoutedUICommand CropApply = new RoutedUICommand();
        public static readonly RoutedUICommand ToggleGuideImage = new RoutedUICommand();
        public static readonly RoutedUICommand CreateMultiplex = new RoutedUICommand();
        public static readonly RoutedUICommand OpenGuideImage = new RoutedUICommand();
    }
}
