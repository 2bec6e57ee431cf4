/*
 * WPF value converter that turns the bound value into a string and puts it in place of every "%s"
 * in the string parameter; ConvertBack always throws NotSupportedException.
 */
using System;
using System.Windows.Data;

namespace BackupSettings.Converters
{
    public class ConcatStringExtension : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            String newValue = System.Convert.ToString(value);
            return (parameter as string).Replace("%s", newValue);
        }
        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
