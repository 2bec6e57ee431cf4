/*
 * Makes WPF format bound values with the user's current culture, and on shutdown passes
 * ConnectDevice.mReturnCode out as the process exit code.
 */
using BackupUtilities;
using Shared;
using System;
using System.Globalization;
using System.Windows;

namespace ScheduleLauncher
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // WPF elements format with en-US unless the default Language metadata is overridden,
            // and this has to happen before any window is created.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), 
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            base.OnStartup(e);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            e.ApplicationExitCode = ConnectDevice.mReturnCode;
            Environment.Exit(e.ApplicationExitCode);
        }
    }
}
