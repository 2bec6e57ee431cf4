/*
 * The welcome page for creating a bootable USB flash drive. The constructor centres and binds the
 * flashing caption, fills the caption and description with the product names from the skin
 * settings, and loads the FlashDrivePage help text. Next moves the main window to BootTargetPage.
 * Back restores the page's starting layout: it shows the description and image again, hides the
 * progress grid and the prompt, enables the main Next button, and switches the help text to
 * IntroductionPage.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.IO.Pipes;
using System.Security;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using BackupUtilities;
using BackupSettings.DataAccess;
using BackupSettings.Dialogs;
using BackupSettings.Shared;
using Microsoft.Win32;
using BackupSettings.Resources;
using Point = System.Windows.Point;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for main-peinstall.xaml
    /// </summary>
    public partial class CtrlPeInstall : UserControl
    {
        public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        public FlashingCaption mFlashingTextBinding = new FlashingCaption();
        public CtrlPeInstall()
        {
            InitializeComponent();
            // Moves the caption 18 units down and centres it horizontally.
            InstallCaption.Margin = new Thickness(0.0d, 18.0d, 0.0d, 0.0d);
            InstallCaption.HorizontalAlignment = HorizontalAlignment.Center;
            InstallCaption.DataContext = mFlashingTextBinding;
            mFlashingTextBinding.FlashingText = $"{(global::Shared.SkinSettingsAccess.ProductName)} にようこそ";
            tbDescription.Text = $"{(global::Shared.SkinSettingsAccess.ProductName)} はUSBメモリから {(global::Shared.SkinSettingsAccess.ProductAppName)} を実行できるように起動用USBメモリを作成します。\r\n\r\n作成後PCを再起動すると、USBメモリから起動することができるようになります。\r\n\r\n常駐プログラムによる影響なく、ハードディスクのデータ転送を行えます。";
            MainWindow.GetHelpMessage(MainWindow.HelpStatePages.FlashDrivePage);
        }

        public void InstallNextHandler()
        {
            mMainWin.DisplayUiPage(UiPage.BootTargetPage);
        }

        public void InstallBackHandler()
        {
            // Sets a caption text different from the one the constructor set.
            mFlashingTextBinding.FlashingText = "起動用USBメモリを作成するためファイルをセットアップします";
            tbDescription.Visibility = Visibility.Visible;
            imgFlashInstaller.Visibility = Visibility.Visible;
            gridProgress.Visibility = Visibility.Hidden;
            tbPrompt.Visibility = Visibility.Hidden;

            // The Next button belongs to the main window, so it is enabled through mMainWin.
            mMainWin.btnNext.IsEnabled = true;
            MainWindow.GetHelpMessage(MainWindow.HelpStatePages.IntroductionPage);
        }
    }
}
