namespace BackupSettings
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using System.Windows.Navigation;
    using System.Windows.Shell;

    /// <summary>
    /// The system tab
    /// </summary>
    public partial class CtrlInstall : UserControl
    {
        private bool mIsARM64 = false;

        /// <summary>
        /// The instance
        /// </summary>
        public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        /// <summary>
        ///     binding formatted bootable flash drive label and message
        /// </summary>
        public FlashingCaption mFlashingTextBinding;

        /// <summary>
        /// Initializes a new instance of the <see cref="CtrlInstall"/> class.
        /// </summary>
        public CtrlInstall()
        {
            mFlashingTextBinding = new FlashingCaption();
            InitializeComponent();

            // Machine type value for ARM64 in the PE format.
            const ushort IMAGE_FILE_MACHINE_ARM64 = 0xAA64;
            uint peArchitecture = 0;

            // On any failure peArchitecture stays 0, and the machine is treated as not ARM64.
            try
            {
                NativeMethods.GetMachineTypeAttributes(IMAGE_FILE_MACHINE_ARM64, ref peArchitecture);
            }
            catch (System.Exception)
            {
            }


            // check 1st bit for ARM64 architecture
            if ((peArchitecture & 0x1) != 0) 
            {
                // Only set here. It makes the flash drive button show a popup instead of creating
                // boot media.
                mIsARM64 = true;
                btnFlashDriveFlyover.Content = BackupSettings.Resources.AppStrings.App_WinPE_ARM;
                MainWindow.mAppLog.LogText("CtrlInstall: ARM64 architecture detected");
            }



            // The AOS styles apply only to the cloning configuration with the AOS skin. If a
            // resource is not a Style, the "as" cast leaves the style null.
            if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware && global::Shared.SkinSettingsAccess.IsAosUi)
            {
                btnTabItem1Windows.Style = this.FindResource("AOSButtonStyle") as Style;
                btnTabItem1Usb.Style = this.FindResource("AOSButtonStyle") as Style;
                btnTabItem1Exit.Style = this.FindResource("AOSButtonStyle") as Style;
                btnWindowsFlyover.Style = this.FindResource("InstallFlyoverAOSStyle") as Style;
                btnFlashDriveFlyover.Style = this.FindResource("InstallFlyoverAOSStyle") as Style;
                btnExitFlyover.Style = this.FindResource("InstallFlyoverAOSStyle") as Style;
                // Font sizes are local values, so they override any FontSize setter in the styles
                // assigned above.
                btnWindowsFlyover.FontSize = 15;
                btnExitFlyover.FontSize = 15;
            }

            InstallCaption.DataContext = mFlashingTextBinding;
            mMainWin.FormatText(ref InstallCaption, MainWindow.UiType.MainCaption);
            // I think this is necessary to clear the old ctrlstore pointer when we navigate back to this page during live install
            MainWindow.mJobs.CreateSystemJob();
        }

        /// <summary>
        /// Handle a hyperlink request
        /// </summary>
        /// <param name="sender">arg 1</param>
        /// <param name="e">arg 2</param>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // On .NET Framework, ShellExecute is the default, so the URI opens in its registered
            // handler, usually the browser.
            Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marked handled so WPF does not also navigate the hyperlink itself.
            e.Handled = true;
        }

        /// <summary>
        /// Handle the button that runs the backup tab
        /// Defaults to the image from a Windows userland backup or existing onboard image
        /// </summary>
        /// <param name="sender">arg 1</param>
        /// <param name="e">arg 2</param>
        private void RunFromWindows_Click(object sender, RoutedEventArgs e)
        {
            // The panel is collapsed only after the page switch. Reversing the order would touch
            // mBootTargetPage before it is displayed.
            mMainWin.DisplayUiPage(UiPage.BootTargetPage);
            // defaults
            mMainWin.mBootTargetPage.stackFlashDriveFormatType.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Handle the button that creates a write protected CD
        /// Use the CD format type to defauls to new image
        /// </summary>
        /// <param name="sender">arg 1</param>
        /// <param name="e">arg 2</param>
        private void RunFromCreateFlash_Click(object sender, RoutedEventArgs e)
        {
            // ARM64 machines get a message instead of the flash drive flow.
            if (mIsARM64)
            {
                BackupSettings.Dialogs.PopupDialog dlg = new BackupSettings.Dialogs.PopupDialog(global::Shared.SkinSettingsAccess.ProductName
                            , BackupSettings.Resources.AppStrings.App_WinPE_ARM
                            , false);
                dlg.ShowDialog();
            }
            else
            {
                mMainWin.btnTabItem1Usb_Click(null, null);
            }
        }

		private void RunFromProtected_Click(object sender, RoutedEventArgs e)
        {
            mMainWin.btnTabItem1CD_Click(null, null);
        }

        /// <summary>
        /// Handle the exit wihtout backup button
        /// Defaults to the image from a Windows userland backup or existing onboard image
        /// </summary>
        /// <param name="sender">arg 1</param>
        /// <param name="e">arg 2</param>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            mMainWin.btnTabItem1Exit_Click(null, null);
        }
    }
}
