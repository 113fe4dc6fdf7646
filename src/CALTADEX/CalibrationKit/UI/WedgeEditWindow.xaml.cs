/*
 * Dialog for editing a step wedge's name, unit and list of step values. Each step is a bindable
 * row whose position, colour and error message are recomputed by applyIndexes after every change:
 * construction, add, delete, paste and validation events. OK runs the checks again and accepts the
 * dialog only when name, unit, at least three steps and error-free values are present; editedWedge
 * then turns the rows back into a StepWedge.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CALTADEX;
using CALTADEX.Kit;
using CALTADEX.UIKit;
using CALTADEX.f;

namespace CALTADEX.CalibrationKit.UI
{
    /// <summary>
    /// Interaction logic for WedgeEditWindow.xaml
    /// </summary>
    public partial class WedgeEditWindow : Window
    {
        /// <summary>
        /// Row values live in the dictionary under their property names; setting error also signals
        /// "valid", and setting index signals index1Based, so bindings to those derived properties
        /// refresh. A missing value reads as "0.0" and a missing index as -1.
        /// </summary>
        private class WedgeValue : TLDict
        {
            public string value { get => this.objectForKey<string>(nameof(value)) ?? "0.0"; set => this[nameof(value)] = value; }
            public bool valid => error == null;
            public string error { get => this.objectForKey<string>(nameof(error)); set { this[nameof(error)] = value; emit("valid"); } }
            public int index { get => this.valueForKey<int>(nameof(index)) ?? -1; set { this[nameof(index)] = value; emit(nameof(index1Based)); } }
            public System.Windows.Media.Brush color { get => this.objectForKey<System.Windows.Media.Brush>(nameof(color)); set => this[nameof(color)] = value; }
            public int index1Based => index + 1;
        }

        private ObservableCollection<WedgeValue> _values;

        public WedgeEditWindow(StepWedge wedge, Action<WedgeEditWindow> delete = null)
        {
            InitializeComponent();
            _wedgeName.Text = wedge.name;
            _wedgeUnitsName.Text = wedge.unitName;
            _values = new ObservableCollection<WedgeValue>(wedge.steps.Select((s, i) => new WedgeValue { error = null,  index = i, value = s.ToString() }));
            _wedgeValues.ItemsSource = _values;
            applyIndexes();
            // The delete button is only shown when a callback is given, and the callback receives
            // this window.
            if (delete != null)
            {
                _deleteButton.Visibility = Visibility.Visible;
                _deleteButton.Click += (_, __) => delete.Invoke(this);
            }
            else
            {
                _deleteButton.Visibility = Visibility.Hidden;
            }
        }

        public string wedgeName => _wedgeName.Text.Trim();

        public string unitName => _wedgeUnitsName.Text.Trim();

        public StepWedge editedWedge()
        {
            // double.Parse throws on a value that is not a number, so this is meant to be called
            // after OK has accepted the dialog.
            return new StepWedge { name = wedgeName, unitName = unitName, unitSymbol = "", steps = _values.Select(v => double.Parse(v.value)).ToArray() };
        }

        /// <summary>
        /// Gives each row its position and a colour for that position, then validates it. A row is
        /// compared with the previous one only if that row has no error, e.g. "2", "abc", "1" flags
        /// only "abc", while "2", "1" flags "1" as decreasing; equal values pass.
        /// </summary>
        void applyIndexes()
        {
            for (int i = 0; i < _values.Count; ++i)
            {
                _values[i].index = i;
                _values[i].color = CalDrawing.refBrushN(i);
                bool is_value_good = double.TryParse(_values[i].value, out double _);
                if (!is_value_good) {
                    _values[i].error = "invalid number";
                } else if (double.Parse(_values[i].value) < 0) {
                    _values[i].error = "values cannot be negative";
                } else if (i > 0 && _values[i - 1].error == null && double.Parse(_values[i].value) < double.Parse(_values[i - 1].value)) {
                    _values[i].error = "values cannot decrease";
                } else {
                    _values[i].error = null;
                }
            }
        }

        private void onDeleteValue(object sender, RoutedEventArgs e) => ui.withTag<WedgeValue>(sender, (WedgeValue v) => {
            // The removal relies on index matching the row's position, which applyIndexes restores
            // after every change.
            _values.RemoveAt(v.index);
            applyIndexes();
        });

        private void onAddStep(object sender, RoutedEventArgs e) {
            // A new row starts at "0.0", so after a positive step it shows "values cannot
            // decrease" until edited.
            _values.Add(new WedgeValue { value = "0.0", error = null });
            applyIndexes();
        }

        private void onGotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        private void onValidate(object sender, RoutedEventArgs e) => applyIndexes();

        private void onOK(object sender, RoutedEventArgs e)
        {
            // OK taken with Enter leaves the focus in the last edited step, so it is checked here too.
            applyIndexes();
            if (wedgeName.Length < 1)
            {
                MessageBox.Show("No Name Specified", "Invalid Step Wedge Specification", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (unitName.Length < 1)
            {
                MessageBox.Show("No Unit Specified", "Invalid Step Wedge Specification", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Only checked after name and unit, so the first failing check is the one reported.
            if (_values.Count < 3)
            {
                MessageBox.Show("Provide at least 3 wedge step values", "Invalid Step Wedge Specification", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var firstError = _values.FirstOrDefault(x => x.error != null)?.error;
            if (firstError != null)
            {
                MessageBox.Show(firstError, "Invalid Step Wedge Specification", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // In WPF, setting DialogResult closes a window opened with ShowDialog and returns true
            // to the caller.
            DialogResult = true;
        }

        private void onPaste(object sender, RoutedEventArgs e)
        {
            // Each clipboard line becomes a step; Trim removes the carriage return of Windows line
            // endings, while a blank line, such as one after a trailing newline, becomes an empty
            // row marked "invalid number".
            _values = new ObservableCollection<WedgeValue>(Clipboard.GetText().Split('\n').Select(x => x.Trim()).Select(x => new WedgeValue { error = null, index = -1, value = x }));
            applyIndexes();
            // ItemsSource must be set again because the field now refers to a new collection that
            // the list does not yet show.
            _wedgeValues.ItemsSource = _values;
        }
    }
}
