/*
 * Holds one selectable editor mode for WPF binding: a name, an IBMode value and a shortcut key.
 * Only setting active raises PropertyChanged; the name, mode and key are fixed by the constructor.
 */
namespace CALTADEX.ImageEditor {
    public sealed class UIMode : System.ComponentModel.INotifyPropertyChanged {
        public UIMode(string name, System.Windows.Input.Key shortcutKey, IBMode mode) { this.mode = mode; this.name = name; this.shortcutKey = shortcutKey; }
        public string name { get; private set; }
        public IBMode mode { get; private set; }
        bool _active;
        public bool active {
            get{ return _active; }
            // Raises the notification on every set, even when the value is unchanged.
            set { _active = value; emit("active"); }
        }
        public System.Windows.Input.Key shortcutKey {get;private set;}
        /// <summary>
        /// Uses the key's enum name as the displayed gesture text.
        /// </summary>
        public string inputGestureText { get { return shortcutKey.ToString(); } }
        public System.Func<System.Windows.DataTemplate> iconFunc { get; set; }
        public System.Windows.DataTemplate icon { get { return null; } }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        void emit(params string[] props)
        {
            // Each name passed raises its own event; with no subscribers nothing is raised.
            foreach(var prop in props) PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
        }
    }
}
