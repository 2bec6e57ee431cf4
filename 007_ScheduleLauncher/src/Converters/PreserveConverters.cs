/*
 * Two one-way WPF value converters. The first maps a backup device to the pack URI of its icon
 * according to its type flags. The second inserts a bound value into a template string that is
 * passed as the converter parameter.
 */
using System;

using BackupUtilities;
using System.Windows.Data;
using System.Windows.Media;

namespace ScheduleLauncher.Converters
{
    [ValueConversion(typeof(string), typeof(ImageSource))]
    public class DeviceToLargeIconConverter : IValueConverter
    {
        // path to hard drive icons
        const string iconPath = "pack://application:,,,/AppImages;component/Images/HDD-large.png";

        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Any value that is not a BackupDevice, including null, yields null, so the binding
            // shows no icon.
            DeviceList.BackupDevice disk = value as DeviceList.BackupDevice;
            if (disk == null) return null;

            // Checks run in order, so a device flagged both SD and removable gets the SD icon. A
            // device with none of the three flags falls through to the generic hard-drive icon.
            if (disk.IsSdDevice)
                return "pack://application:,,,/AppImages;component/Images/HDD-SD-large.png";
            if (disk.IsRemovableMedia)
                return "pack://application:,,,/AppImages;component/Images/HDD-flash.png";
            if (disk.IsVhdDevice)
                return "pack://application:,,,/AppImages;component/Images/HDD-small-vhd.png";
            return iconPath;
        }

        public object ConvertBack(
            object value,
            Type targetTypes,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ConcatStringExtension : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value converts to an empty string. Every "%s" in the parameter is replaced,
            // so value 3 with parameter "%s of %s" gives "3 of 3".
            string val = System.Convert.ToString(value);
            return (parameter as string).Replace("%s", val);
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
