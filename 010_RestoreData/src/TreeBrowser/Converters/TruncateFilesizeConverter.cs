/*
 * Formats a byte count as bytes below 1024 and as whole kilobytes otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RestoreData.TreeBrowser.Converters
{
    [ValueConversion(sourceType: typeof(long), targetType: typeof(long))]
    public class TruncateFilesizeConverter : IValueConverter
    {
        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed long. Any other boxed numeric type throws
            // InvalidCastException.
            long? size = (long?)value;
            if (size < 1024)
            {
                return value.ToString() + " B";
            }

            // Integer division truncates: 1023 gives "1023 B" and 2047 gives "1 KB". The n0 format
            // uses the current thread culture, not the culture argument.
            size = size / 1024L;
            return size.Value.ToString("n0") + " KB";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
        #endregion
    }
}
