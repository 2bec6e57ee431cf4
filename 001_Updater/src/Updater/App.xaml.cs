/*
 * Sets the language of every WPF element to the current culture at startup, so XAML formatting
 * follows the user's regional settings.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace Updater
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            CultureInfo cultureInfo = null;

            if (cultureInfo != null)
            {
                Thread.CurrentThread.CurrentCulture = cultureInfo;
                Thread.CurrentThread.CurrentUICulture = cultureInfo;
            }
            // The FrameworkElement metadata override must run before elements are created, which
            // is why it sits in OnStartup.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(((XmlLanguage)(XmlLanguage.GetLanguage((CultureInfo.CurrentCulture.IetfLanguageTag))))));
        }
    }
}
