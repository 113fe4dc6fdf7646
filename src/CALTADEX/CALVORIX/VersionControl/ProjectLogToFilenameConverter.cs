using System;
using System.Globalization;
using System.Windows.Data;
using CALTADEX.Kit;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// Shows a project log as the file name its reports take (the project's name without characters a
    /// file name can't hold); anything else as its text.
    /// </summary>
    public class ProjectLogToFilenameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is CALVORIXProjectLog log ? log.project.name.withoutBadPathChars() : value?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
