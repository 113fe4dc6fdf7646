using System;
using System.Globalization;
using System.Windows.Data;

namespace CALTADEX.UIKit
{

    /// <summary>
    /// Returns the value unchanged in both directions, so a binding using it behaves as if no
    /// converter were set.
    /// </summary>
    public class NullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value;
    }
}
