/*
 * Code-behind for a color picker that holds its controller. OK sends the choice and then dismisses
 * the picker, while Cancel only dismisses it.
 */
using System.Windows;
using System.Windows.Controls;

namespace CALTADEX.ImageEditor {
    /// <summary>
    /// Interaction logic for ColorPickerView.xaml
    /// </summary>

    public partial class ColorPickerView :UserControl {
        public ColorPickerView(ColorPickerViewController c) {
            // c is assigned before InitializeComponent, so anything that reads c while the view
            // loads already finds it.
            this.c = c;
            InitializeComponent();
        }

        public ColorPickerViewController c { get; private set; }

        void onOK(object sender, RoutedEventArgs e) {
            // The value is sent first, while the picker is still open.
            c.send();
            c.dismiss();
        }

        void onCancel(object sender, RoutedEventArgs e) {
            c.dismiss();
        }
    }
}
