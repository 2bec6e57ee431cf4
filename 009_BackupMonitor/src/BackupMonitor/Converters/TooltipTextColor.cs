/*
 * Converter that picks the brush for the tooltip status text from static monitor state, ignoring
 * its input. Booting from the backup drive takes precedence over every status and uses the skin's
 * ColorMonitorStatus colour. Otherwise OFFLINE is red, DISCONNECTED is goldenrod, and every other
 * status falls back to the skin colour.
 */
using BackupMonitor;
using Shared;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BackupMonitor.Converters
{
    // Tooltip text color - color of status text based on backup monitor status
    [ValueConversion(typeof(SolidColorBrush), typeof(SolidColorBrush))]
    public class TooltipTextColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Checked before the switch, so an OFFLINE or DISCONNECTED status never shows red or
            // goldenrod while the backup drive is booting.
            if (BackupInProgressMonitor._BootingBackupDrive)
            {
                return (SolidColorBrush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMonitorStatus"]);
            }
            // Handle backup status
            switch (BackupInProgressMonitor._BackupStatus)
            {
                case BackupUtilities.BackupStatus.OFFLINE:
                    return new SolidColorBrush(Colors.Red);
                case BackupUtilities.BackupStatus.DISCONNECTED:
                    return new SolidColorBrush(Colors.Goldenrod);
                // Named only for clarity; these two statuses get the same skin colour as the
                // default case.
                case BackupUtilities.BackupStatus.IDLE_SHADOW_COPY:
                case BackupUtilities.BackupStatus.UPDATE_PARTITION:
                default:
                    return (SolidColorBrush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorMonitorStatus"]);
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    } // class TooltipTextColor
} // namespace backupmonitor
