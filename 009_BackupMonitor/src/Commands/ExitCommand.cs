using System;
using System.Windows;
using BackupMonitor;
using System.Diagnostics;

namespace Commands
{
    public class ExitCommand : CommandBase<ExitCommand>
    {
        public override void Execute(Object parameter)
        {
            // Hide the tray icon before the process ends so it does not linger in the taskbar.
            MainWindow.GetTaskBarAccess().Visibility = Visibility.Hidden;
            // Kill ends the process immediately, so no shutdown handlers, finally blocks or
            // pending dispatcher work run.
            Process.GetCurrentProcess().Kill();
        }

        public override Boolean CanExecute(Object parameter)
        {
            return true;
        }
    }
} // namespace Commands
