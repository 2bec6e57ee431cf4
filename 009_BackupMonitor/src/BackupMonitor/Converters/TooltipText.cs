/*
 * Converter that builds the tooltip status line from the number of days since the last full-system
 * backup, ignoring its input value.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BackupMonitor.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class TooltipText : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Backup monitor running message
            int days = BackupUtilities.BackupConfig.Instance.ElapsedBackupDays;
            // -1, 0 and 1 all give the plain running message. Only 2 or more days produce the
            // reminder; for example, 5 gives "It's been 5 days since your last full-system
            // backup."
            if (days != -1)
            {
                if (days > 1)
                {
                    return "It's been X days since your last full-system backup.".Replace("X", days.ToString());
                }
                return "Backup Monitor is running";
            }
            else
            {
                return "Backup Monitor is running";
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    } // class TooltipText    
} // namespace backupmonitor
