using System.ComponentModel;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// One step of the calibration wedge. Data is the text form the sidebar edits and the defaults
    /// store; text that does not parse leaves the value unchanged.
    /// </summary>
    public class WedgeValue : INotifyPropertyChanged {
        public WedgeValue(double value) {
            Value = value;
        }

        public double Value { get; private set; }

        public string Data {
            get { return Value.ToString(); }
            set {
                double d;
                if(double.TryParse(value, out d)) {
                    Value = d;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Data"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
