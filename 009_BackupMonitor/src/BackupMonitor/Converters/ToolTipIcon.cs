/*
 * WPF converter that ignores its input and picks the tooltip image from the monitor's static
 * backup status. IDLE gives the idle bubble, IDLE_SHADOW_COPY and UPDATE_PARTITION share the
 * in-progress bubble, and OFFLINE gives the offline bubble. Any other status is logged as an error
 * and answered with a black brush. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using BackupUtilities;

namespace BackupMonitor.Converters
{
    // Tooltip Icon selection

    [ValueConversion(typeof(ImageSource), typeof(ImageSource))]
    public class TooltipIcon : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // value, targetType, parameter and culture are all unused; only the static status
            // decides the result.
            switch (BackupInProgressMonitor._BackupStatus)
            {
                case BackupUtilities.BackupStatus.IDLE:
                    return "pack://application:,,,/AppImages;component/Images/BubbleIdle.png";
                case BackupUtilities.BackupStatus.IDLE_SHADOW_COPY:
                case BackupUtilities.BackupStatus.UPDATE_PARTITION:
                    return "pack://application:,,,/AppImages;component/Images/BubbleInProgress.png";
                case BackupUtilities.BackupStatus.OFFLINE:
                    return "pack://application:,,,/AppImages;component/Images/BubbleOffline.png";
                default:
                    MainWindow.Inst.mMonitorLog.LogError("TooltipIcon.Convert: Invalid status encountered.");
                    return new SolidColorBrush(Colors.Black);
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    } // TooltipIcon class
} // namespace BackupMonitor.Converters
