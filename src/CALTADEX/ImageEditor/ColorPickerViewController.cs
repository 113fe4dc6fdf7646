/*
 * Wraps a color picker control in a view controller. The current color and the alpha setting live
 * in the control, reached through the view, and the chosen color is reported through the
 * didSelectColor callback.
 */
using System;
using System.Windows;
using System.Windows.Media;
using CALTADEX.Kit;
using CALTADEX.UIKit;


namespace CALTADEX.ImageEditor
{
    public class ColorPickerViewController : TLViewController
    {
        Color? _defColor;
        /// <summary>
        /// Called with the current color by __onok, send and revertToDefault; nothing is reported
        /// while it is unset.
        /// </summary>
        public System.Action<Color> didSelectColor;

        public ColorPickerViewController()
        {
            color = Colors.CornflowerBlue;
        }
        public override FrameworkElement loadView()
        {
            return new ColorPickerView(this);
        }


        CALTADEX.UIKit.TLColorPicker colorPickerView {
            // Casts the loaded view, so it works only when the view is a ColorPickerView.
            get {return ((ColorPickerView)this.view)._cp; }
        }

        // MARK: CALTADEX.ImageEditor.ColorPickerViewController
        //

        public Color color 
        {
            // There is no field of its own; get and set go straight to the picker control.
            get { return colorPickerView.color; }
            set { colorPickerView.color = value; emit("color"); }
        }

        public Color? defaultColor
        {
            get { return _defColor; }
            set { _defColor = value;  emit("defaultColor"); }
        }

        public bool hidesAlpha 
        {
            get { return colorPickerView.hidesAlpha; }
            set { colorPickerView.hidesAlpha = value; emit("hidesAlpha"); }
        }

        internal void __onok()
        {
            if (didSelectColor != null)
            {
                didSelectColor(color);
                
            }
           

        }

        public void revertToDefault()
        {
            // Requires defaultColor to be set, because Value on an empty nullable throws
            // InvalidOperationException.
            color = _defColor.Value;
            __onok();
        }
        /// <summary>
        /// Same effect as __onok: reports the current color when a callback is set.
        /// </summary>
        public void send()
        {
            if (didSelectColor != null)
            {
                didSelectColor(color);
            }
        }
    }
}
