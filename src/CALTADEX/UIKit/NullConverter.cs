/*
 * Passes bound values through untouched in both directions, for bindings that need a converter but
 * no change to the value.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

namespace CALTADEX.UIKit {
    public class NullConverter : IValueConverter {
        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture ) {
            return value;
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture ) {
            return value;
        }
    }
}
