/*
 * Runs the wizard-style main window. DisplayUiPage maps a UiPage value to a Display method. Each
 * such method selects that page's tab, sets the Next and Back buttons, loads the right-hand help
 * pane through GetHelpMessage and, on the first visit, creates the page control and adds it to its
 * grid. The page controls are kept in fields and reused on later visits. FormatText and FormatGrid
 * restyle captions, buttons and grids depending on SkinSettingsAccess.IsAosUi. GetHelpPath picks
 * the help source, and the product flags on mBackupConfig decide which start page
 * DisplayInstallPage shows.
 */
using BackupSettings.DataAccess;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupSettings.Shared;
using FolderBrowser;
using Microsoft.Win32;
using ScreenAdorner;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Shared;
using BackupUtilities;
using System.Windows.Documents;
using Button = System.Windows.Controls.Button;
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using SystemColors = System.Windows.SystemColors;

namespace BackupSettings
{
    public partial class MainWindow
    {
        #region Member Fields
        public byte[] mPageManagerMessage;
        /// <summary>
        /// Each page control field below that one of the Display methods here handles stays null
        /// until that method first runs. The method then creates the control once and keeps it, so
        /// a null field means the page has never been shown in this session.
        /// </summary>
        public CtrlIntroduction mIntroductionPage;
        public CtrlBootTarget mBootTargetPage;
        public CtrlVhdManager mVhdManagerPage;
        public CtrlVhdRestore mVhdRestorePage;
        public CtrlLaunchOptions mLaunchOptionsPage;
        public CtrlReduceTransfer mReduceTransferPage;
        public CtrlFormatter mFormatterPage;
        public CtrlScheduler mSchedulerPage;
        public CtrlBackupInProgress mBackupInProgressPage;
        public CtrlInstall mInstallPage;
        public CtrlSecure mInstallSecurePage;
        public CtrlInstallBackup mInstallBackupPage;
        public CtrlSystemOrVhd mSystemOrVhdPage;
        public CtrlCloudResults mCloudResultsPage;
        public CtrlConfirm mConfirmPage;
        private CtrlBackupResults mBackupResultsPage;
        public CtrlEncryption mEncryptionPage;
        public CtrlBackupJobList mBackupJobListPage;
        public CtrlFullSystemScheduler mFullSystemSchedulerPage;
        public CtrlSysDataBackupOption mSysDataBackupPage;
        public CtrlPeInstall mPeInstallPage;

        /// <summary>
        /// Holds the shared DeviceRepository singleton, so this window reads from and writes to the
        /// same repository as any other code that uses DeviceRepository.Instance.
        /// </summary>
        public DeviceRepository devices = DeviceRepository.Instance;
        public BackupSettings.Model.Devices mDevice;
        public LoadingAdorner mAdroner;
        bool mRebootStatus;
        public bool mShutdownStatus;
        public bool mJobEditorBackupLaunch;
        public bool mSkipClosingPrompt;
        public bool mBackDuringInstall;
        
        bool NoDoubleClose;
        bool NoClosePrompt;
        double popupHeight;

        DispatcherTimer _dispatcherTimer;
        

        #endregion Member Fields

        #region Format

        /// <summary>
        /// Sets the margin of a Next or Back button label. Thickness takes left, top, right and
        /// bottom in that order, so every branch lifts the text by 3 units. Only the AOS skin adds
        /// 20 units of side spacing, on the right for Next and on the left for Back. Any other
        /// UiType leaves the TextBlock unchanged in both skins.
        /// </summary>
        public void FormatText(ref TextBlock text, UiType type)
        {
            if (SkinSettingsAccess.IsAosUi)  
            {
                switch (type)
                {
                    case UiType.Next:
                        text.Margin = new Thickness(0, -3, 20, 0);
                        break;

                    case UiType.Back:
                        text.Margin = new Thickness(20, -3, 0, 0);
                        break;
                }
            }
            else
            {
                // Outside the AOS skin, Next and Back get the same margin, with no side spacing
                // and only the 3-unit lift.
                switch (type)
                {
                    case UiType.Next:
                        text.Margin = new Thickness(0, -3, 0, 0);
                        break;

                    case UiType.Back:
                        text.Margin = new Thickness(0, -3, 0, 0);
                        break;
                }
            }
        }
        /// <summary>
        /// Styles an outlined caption by UiType. Stroke is the outline brush and Fill is the letter
        /// brush. In the AOS skin, Help, GridHelp, GridDevCap, TrnMain and TrnFlyover are
        /// deliberately listed with no changes. In the other skin, only MainCaption, SmallCaption
        /// and HeaderDark are handled, and every other type is left as it is.
        /// </summary>
        public void FormatText(ref OutlinedTextBlock text, UiType type)
        {
            if (SkinSettingsAccess.IsAosUi)
            {
                switch (type)
                {

                    case UiType.Help:
                        break;
                    case UiType.GridHelp:
                        break;
                    // Back and Next labels get the same 5-unit bottom margin in the AOS skin,
                    // unlike the side margins used for plain TextBlock labels.
                    case UiType.Back:
                        text.Margin = new Thickness(0, 0, 0, 5);
                        break;

                    case UiType.Next:
                        text.Margin = new Thickness(0, 0, 0, 5);
                        break;

                    // Main and small captions differ only in font size (28 against 23) and top
                    // margin (15 against 13). Both are drawn in one colour and centred.
                    case UiType.MainCaption:
                        text.FontSize = 28;
                        text.Margin = new Thickness(0, 15, 0, 0);
                        text.Stroke = new SolidColorBrush(Colors.Black);    // outline color
                        text.Fill = new SolidColorBrush(Colors.Black);   // caption color
                        text.HorizontalAlignment = HorizontalAlignment.Center;
                        break;

                    case UiType.SmallCaption:
                        text.FontSize = 23;
                        text.Margin = new Thickness(0, 13, 0, 0);
                        text.Stroke = new SolidColorBrush(Colors.Black);    // outline color
                        text.Fill = new SolidColorBrush(Colors.Black);   // caption color
                        text.HorizontalAlignment = HorizontalAlignment.Center;
                        break;

                    case UiType.Header:
                        text.Stroke = new SolidColorBrush(Colors.White);    // outline color
                        text.Fill = new SolidColorBrush(Colors.White);   // caption color
                        text.HorizontalAlignment = HorizontalAlignment.Center;
                        break;

                    // HeaderDark differs from Header by using a different fill from its outline
                    // and by keeping its existing horizontal alignment.
                    case UiType.HeaderDark:
                        text.Stroke = new SolidColorBrush(Colors.White);    // outline color
                        text.Fill = new SolidColorBrush(Colors.Black);   // caption color
                        break;

                    case UiType.GridDevCap:
                        break;

                    case UiType.TrnMain:
                        break;

                    case UiType.TrnFlyover:
                        break;
                }
            }
            else
            {
                switch (type)
                {
                    // Outside the AOS skin, captions are left-aligned with a 25-unit left indent
                    // and smaller fonts (20 and 18). The outline colour is parsed from a hex
                    // string on every call.
                    case UiType.MainCaption:
                        text.FontSize = 20;
                        // BrushConverter.ConvertFrom returns object, so the cast to
                        // SolidColorBrush is needed; a hex colour string converts to a
                        // SolidColorBrush.
                        text.Stroke = (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFE66D"));    // outline color
                        text.Fill = new SolidColorBrush(Colors.White);   // caption color
                        text.HorizontalAlignment = HorizontalAlignment.Left;
                        text.Margin = new Thickness(25, 5, 0, 0);
                        break;

                    case UiType.SmallCaption:
                        text.FontSize = 18;
                        text.Stroke = (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFE66D"));    // outline color
                        text.Fill = new SolidColorBrush(Colors.White);   // caption color
                        text.HorizontalAlignment = HorizontalAlignment.Left;
                        text.Margin = new Thickness(25, 5, 0, 0);
                        break;

                    case UiType.HeaderDark:
                        text.Stroke = (SolidColorBrush)(new BrushConverter().ConvertFrom("#000000"));    // outline color
                        // Outside the AOS skin, a thin 0.3 outline is set only for HeaderDark.
                        // Other captions keep whatever StrokeThickness they already had.
                        text.StrokeThickness = .3;
                        text.Fill = new SolidColorBrush(Colors.White);   // caption color
                        break;
                }
            }
        }
        /// <summary>
        /// Adjusts a layout grid for its UiType, and the change does not depend on the skin. Other
        /// UiType values leave the grid untouched.
        /// </summary>
        public void FormatGrid(ref Grid grid, UiType type)
        {
            switch (type)
            {
                case UiType.GridHelp:
                        // GridHelp indexes column 9, so the grid must define at least ten columns,
                        // or the ColumnDefinitions indexer throws. Columns 1, 7 and 9 get fixed
                        // widths of 101, 43 and 43, and the other columns keep their XAML sizes.
                        grid.ColumnDefinitions[1].Width = new GridLength(101);
                        grid.ColumnDefinitions[7].Width = new GridLength(43);
                        grid.ColumnDefinitions[9].Width = new GridLength(43);
                    break;

                case UiType.GridDevCap:
                    grid.HorizontalAlignment = HorizontalAlignment.Left;
                    break;
            }
        }

        /// <summary>
        /// Chooses the help source. In the AOS skin it returns a Help.chm file in the folder given
        /// by Logging.GetAppPath(true). Otherwise it returns an entry from the skin resource map,
        /// using the transfer variant when the product is configured as cloning software. The
        /// String.Empty start value is always overwritten by one of the two branches.
        /// </summary>
        public static string GetHelpPath()
        {
            string help = String.Empty;
            if (SkinSettingsAccess.IsAosUi)
            {
                help = Logging.GetAppPath(true)+"\\Help.chm";
            }
            else 
            {
                if (mBackupConfig.ConfigCloningSoftware) help = SkinSettingsAccess.resourceMap["StringAppHelpTransfer"]; else help = SkinSettingsAccess.resourceMap["StringAppHelp"];
            }
            return help;
        }

        #endregion

        #region GetHelpMessage
        /// <summary>
        /// Fills the right-hand help pane: mHelpMessage gets the body and mHelpMessageHeader gets
        /// the title for the given page. Many resource strings hold an "@" placeholder, which is
        /// replaced with the product name or an action word. A page value with no case leaves the
        /// previous text in place. Any exception thrown while the text is built is caught and
        /// ignored, so the pane keeps whatever it showed before.
        /// </summary>
        public static void GetHelpMessage(HelpStatePages help)
        {
            try
            {

                switch (help)
                {

                    case HelpStatePages.IntroductionPage:
                        mHelpMessage.Text = "Cloud backup protects your documents and data,\r\n" +
                                            "but can not protect you from hard drive crashes,\r\n" +
                                            "or if your operating system becomes corrupt.\r\n\r\n" +
                                            "To create a bootable backup of your system and\r\n" +
                                            "applications, click Next and select your backup drive.";
                        mHelpMessageHeader.Text = "Cloud Complementing Backup";
                        break;

                    case HelpStatePages.StartPageClone:
                        // The clone start page has two body texts. The one chosen depends on
                        // whether mMwbs reports the ISO folder as available.
                        if (mMwbs.IsIsoFolderAvailable)
                        {
                            mHelpMessage.Text = AppStrings.Help_1_InitPage2;        // right side detailed help text
                        }
                        else
                        { 
                            mHelpMessage.Text = AppStrings.Help_1_InitPage2_NoPe;
                        }
                        mHelpMessageHeader.Text = AppStrings.Help_1_InitPage1.Replace("@", SkinSettingsAccess.ProductName);   // right side header help text 
                        break;

                    case HelpStatePages.StartPageBackup:
                        mHelpMessage.Text = AppStrings.Help_1_InitPage2_Backup;        // right side detailed help text
                        mHelpMessageHeader.Text = AppStrings.Help_1_InitPage1.Replace("@", SkinSettingsAccess.ProductName);   // right side header help text 
                        break;

                    case HelpStatePages.SystemOrVhdPage:
                        mHelpMessage.Text = AppStrings.Help_1_InitPage2_SysOrVhd;        // right side detailed help text
                        mHelpMessageHeader.Text = AppStrings.Help_1_InitPage1.Replace("@", SkinSettingsAccess.ProductName);   // right side header help text 
                        break;

                    case HelpStatePages.TargetDevicePage:
                        mHelpMessage.Text = AppStrings.Help_2_TargetPage2.Replace("@", SkinSettingsAccess.ProductName);           // right side detailed help text
                        mHelpMessageHeader.Text = AppStrings.Help_2_TargetPage1;                                            // right side header help text
                        break;

                    case HelpStatePages.FlashDrivePage:
                        mHelpMessage.Text = AppStrings.Help_12_FlashDrivePage2;         // right side detailed help text
                        mHelpMessageHeader.Text = AppStrings.Help_12_FlashDrivePage1;     // right side header help text
                        break;

                    case HelpStatePages.FormatConfigPage:
                        mHelpMessage.Text = AppStrings.Help_3_ConfigPage2;      // right side detailed help text
                        mHelpMessageHeader.Text = AppStrings.Help_3_ConfigPage1;  // right side header help text
                        break;

                    case HelpStatePages.CloudResultsPage:
                        mHelpMessage.Text = "Congratulations, your system backup will fit\r\n" +
                                            "on the selected target drive!";
                        mHelpMessageHeader.Text = "Cloud Complementing Backup";
                        break;

                    case HelpStatePages.ConfirmationPage:
                        // The confirmation body fills its "@" with the lower-cased word for
                        // transfer in cloning mode and with the word for backup otherwise. For
                        // example, a cloning build gets the transfer word inserted in place of
                        // "@".
                        mHelpMessage.Text = mBackupConfig.ConfigCloningSoftware
                            ? AppStrings.Help_4_ConfirmPage2.Replace("@", AppStrings.App_Transfer.ToLower())      // right side detailed help text
                            : AppStrings.Help_4_ConfirmPage2.Replace("@", AppStrings.App_Backup.ToLower());
                        mHelpMessageHeader.Text = AppStrings.Help_4_ConfirmPage1;                                                           // right side header help text
                        break;

                    case HelpStatePages.EncryptionPage:
                        // The key-specific encryption message is used only when both conditions
                        // hold: Windows 7 and the AOS skin. Every other combination gets the
                        // general encryption text.
                        mHelpMessage.Text = (OSVersionInfo.IsWin7 && SkinSettingsAccess.IsAosUi)
                            ? AppStrings.Encrypt_Msg_Key
                            : AppStrings.Encrypt_ToolTipMain;
                        mHelpMessageHeader.Text = AppStrings.Encrypt_ToolTipMainHelp;
                        break;

                    case HelpStatePages.FormatInProcessPage:
                        mHelpMessage.Text = AppStrings.Help_5_FormatPage2;      // right side detailed help text
                        mHelpMessageHeader.Text = AppStrings.Help_5_FormatPage1;  // right side header help text
                        break;

                    case HelpStatePages.TransferInProgress:
                        mHelpMessage.Text = AppStrings.Help_6_TransferPage2.Replace("@", SkinSettingsAccess.ProductName);   // right side detailed help text
                        mHelpMessageHeader.Text = AppStrings.Help_6_TransferPage1;                                  // right side header help text
                        break;

                    case HelpStatePages.TransferComplete:
                        mHelpMessage.Text = AppStrings.Help_7_ResultsPage2.Replace("@", SkinSettingsAccess.ProductName);    // right side detailed help text
                        mHelpMessageHeader.Text = AppStrings.Help_7_ResultsPage1;           // right side header help text
                        break;

                    case HelpStatePages.LaunchOptionsPage:
                        mHelpMessage.Text = AppStrings.Help_8_OptionsPage2;     // right side detailed help text
                        mHelpMessageHeader.Text = AppStrings.Help_8_OptionsPage1; // right side header help text
                        break;

                    case HelpStatePages.ExtraDataDrivePage:
                        mHelpMessage.Text = "Creating a Data Vault will allow you to backup documents and\r\n" +
                                            "data in a separate drive on your backup device. You do this by\r\n" +
                                            "creating a data-only backup job and targeting the Data Vault\r\n" +
                                            "as the backup destination. You can also use this drive to store\r\n" +
                                            "other non-backup related data.\r\n\r\n" +

                                            "The contents of this drive will not get deleted when a full-system\r\nbackup launches.";
                        mHelpMessageHeader.Text = "Creating a Data Vault";
                        break;

                    case HelpStatePages.SchedulerPage:
                        mHelpMessage.Text = AppStrings.Help_9_SchedulerPage2;     // right side detailed help text
                        mHelpMessageHeader.Text = AppStrings.Help_9_SchedulerPage1; // right side header help text
                        break;

                    case HelpStatePages.FullSystemVhdPage:
                        mHelpMessage.Text = "These options allow you to launch full-system backups to VHDs\r\n" +
                                            "on a recurring schedule. \r\n\r\n" +
                                            "Use the slider to indicate how much of the VHD host drive\r\n" +
                                            "you would like to dedicate to backup. When the space dedicated \r\n" +
                                            "to backups runs out, the backup process will fail unless you select \r\n" +
                                            "to purge the oldest VHD.";
                        mHelpMessageHeader.Text = "Options for Scheduling Full-System VHD Backups";
                        break;

                    case HelpStatePages.ReduceTransferPage:
                        mHelpMessage.Text = AppStrings.Help_10_ReduceTransferPage2;     // right side detailed help text
                        mHelpMessageHeader.Text = AppStrings.Help_10_ReduceTransferPage1; // right side header help text
                        break;

                    case HelpStatePages.VhdManagerPage:
                        // Both the body and the header switch to their edit variants when a job is
                        // being edited in the job list or when the VHD manager was requested
                        // through the program arguments. Either condition alone is enough.
                        mHelpMessage.Text = (CtrlBackupJobList.mEdit || ArgsIsLoadVhdManager)       // right side detailed help text
                            ? AppStrings.Help_11_VhdManagerPage2_Edit
                            : AppStrings.Help_11_VhdManagerPage2;
                        mHelpMessageHeader.Text = (CtrlBackupJobList.mEdit || ArgsIsLoadVhdManager) // right side header help text
                            ? AppStrings.Help_11_VhdManagerPage1_Edit
                            : AppStrings.Help_11_VhdManagerPage1;
                        break;

                    case HelpStatePages.BackupJobManager:
                        // Builds a button legend line by line, and two lines depend on the
                        // product. The Add Job line is left out for professional software, and the
                        // Edit Schedule line is left out for survival software. For example, a
                        // professional build that is not survival software shows the intro, then
                        // Edit Job, Edit Schedule and Remove Job, then a blank line and Launch
                        // Backup.
                        mHelpMessage.Text = AppStrings.Help_13_JobManagerPage2 + "\r\n" +
                            ((mBackupConfig.ConfigProfessionalSoftware)
                            ? ""
                            : "\r\n" + AppStrings.Button_AddJob + " - " + AppStrings.Help_TT_JobManager_AddJob) +
                            "\r\n" + AppStrings.Button_EditJob + " - " + AppStrings.Help_TT_JobManager_EditJob +
                            (BackupConfig.Instance.ConfigSurvivalSoftware
                            ? ""
                            : "\r\n" + AppStrings.Button_EditSchedule + " - " + AppStrings.Help_TT_JobManager_EditSchedule) +
                            "\r\n" + AppStrings.Button_RemoveJob + " - " + AppStrings.Help_TT_JobManager_RemoveJob +
                            "\r\n\r\n" + AppStrings.Button_LaunchBackup + " - " + AppStrings.Help_TT_JobManager_LaunchBackup;
                        // The red note must be appended after Text is assigned, because setting
                        // Text replaces the TextBlock's inlines and would remove a Run added
                        // earlier.
                        if (!mBackupConfig.ConfigProfessionalSoftware)
                        {
                            Run run = new Run("\r\n\r\nNote: You can only create one system and one VHD backup job.");
                            run.Foreground = Brushes.Red;
                            mHelpMessage.Inlines.Add(run);
                        }
                        mHelpMessageHeader.Text = AppStrings.Help_13_JobManagerPage1; // right side header help text
                        break;

                }
            }
            catch (Exception) { }
        }
        #endregion

        #region DisplayUiPage
        /// <summary>
        /// The only purpose of this method is to allow all of the individual
        /// control classes to navigate to the next control without knowing anything
        /// about the others.
        /// 
        /// This allows me to add new controls to enable new features without 
        /// affecting or breaking the others.
        /// </summary>
        /// <param name="page">The page to display</param>
        public void DisplayUiPage(UiPage page)
        {
            // A UiPage value with no matching case falls through without any effect, so the
            // current page stays on screen.
            switch (page)
            {
                case UiPage.InstallPage:
                    DisplayInstallPage();
                    break;
                case UiPage.IntroductionPage:
                    DisplayIntroductionPage();
                    break;
                case UiPage.SystemOrVhdPage:
                    DisplaySystemOrVhdPage();
                    break;
                case UiPage.BootTargetPage:
                    DisplayBootTargetPage();
                    break;
                case UiPage.VhdManagerPage:
                    DisplayVhdManagerPage();
                    break;
                case UiPage.VhdRestorePage:
                    DisplayVhdRestorePage();
                    break;
                case UiPage.LaunchOptionsPage:
                    DisplayLaunchOptionsPage();
                    break;
                case UiPage.SchedulerPage:
                    DisplaySchedulerPage();
                    break;
                case UiPage.ReduceTransferPage:
                    DisplayReduceTransferPage();
                    break;
                case UiPage.FormatterPage:
                    DisplayFormatterPage();
                    break;
                case UiPage.CloudResultsPage:
                    DisplayCloudResultsPage();
                    break;
                case UiPage.ConfirmPage:
                    DisplayConfirmPage();
                    break;
                case UiPage.BackupInProgressPage:
                    DisplayBackupInProgressPage();
                    break;
                case UiPage.BackupResultsPage:
                    DisplayBackupResultsPage();
                    break;
                case UiPage.BackupJobListPage:
                    DisplayBackupJobListPage();
                    break;
                case UiPage.EncryptionPage:
                    DisplayEncryptionPage();
                    break;
                case UiPage.FullSystemSchedulerPage:
                    DisplayFullSystemSchedulerPage();
                    break;
                case UiPage.SysDataBackupPage:
                    DisplaySysDataBackupPage();
                    break;
                case UiPage.PeInstall:
                    DisplayPeInstallPage();
                    break;
            }
        }

        /// <summary>
        /// Shows the full-system VHD schedule page. On first creation, Next and Back are disabled
        /// and this method does not turn them back on. Later visits skip the block and leave the
        /// buttons' enabled state as it was.
        /// </summary>
        private void DisplayFullSystemSchedulerPage()
        {
            try
            {
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                GetHelpMessage(HelpStatePages.FullSystemVhdPage);
                TabItemFullSystem.IsSelected = true;

                if (mFullSystemSchedulerPage == null)
                {
                    btnNext.IsEnabled = false;
                    btnBack.IsEnabled = false;

                    mFullSystemSchedulerPage = new CtrlFullSystemScheduler();
                    // Row 1 of the host grid is where the page content is placed. Setting the row
                    // before adding the control means it never appears in the default row 0.
                    Grid.SetRow(mFullSystemSchedulerPage, 1);
                    FullSystemGrid.Children.Add(mFullSystemSchedulerPage);
                    mAppLog.LogText("DisplayFullSystemSchedulerPage: mFullSystemSchedulerPage initialized");
                }

                // When an existing job is being edited, the shared binding settings get
                // IsDoneButton = 3, the same value the encryption page sets in edit mode.
                if (CtrlBackupJobList.mEdit) MainWindowBindingSettings.Instance.IsDoneButton = 3;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayFullSystemSchedulerPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// On the first visit the new control sets itself up in its constructor. On each later
        /// visit Initialize is called instead, so the reused control refreshes its state rather
        /// than showing values from the previous visit.
        /// </summary>
        private void DisplayEncryptionPage()
        {
            try
            {
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                GetHelpMessage(HelpStatePages.EncryptionPage);
                TabItemEncryption.IsSelected = true;

                if (mEncryptionPage == null)
                {
                    mEncryptionPage = new CtrlEncryption();
                    Grid.SetRow(mEncryptionPage, 1);
                    EncryptionGrid.Children.Add(mEncryptionPage);
                    mAppLog.LogText("DisplayEncryptionPage: mEncryptionPage initialized");
                }
                else
                {
                    mEncryptionPage.Initialize();
                }

                if (CtrlBackupJobList.mEdit) MainWindowBindingSettings.Instance.IsDoneButton = 3;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayEncryptionPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// The WinPE install page shows the flash-drive help text, because there is no separate
        /// help entry for this page.
        /// </summary>
        private void DisplayPeInstallPage()
        {
            try
            {

                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                GetHelpMessage(HelpStatePages.FlashDrivePage);
                TabPeInstall.IsSelected = true;

                if (mPeInstallPage == null)
                {
                    mPeInstallPage = new CtrlPeInstall();
                    Grid.SetRow(mPeInstallPage, 1);
                    PeInstallGrid.Children.Add(mPeInstallPage);
                    mAppLog.LogText("DisplayPeInstallPage: mPeInstallPage initialized");
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayPeInstallPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Picks the start page from the product flags, and the order of the checks matters.
        /// Express goes to the job list. Professional, and cloning with WinPE, both create a system
        /// job and go to the boot-target page. Plain cloning, secure boot and the default backup
        /// product each get their own install page. The cloning-with-WinPE test has to come before
        /// plain cloning; otherwise a cloning WinPE build would match the plain cloning branch and
        /// never reach the boot target.
        /// </summary>
        private void DisplayInstallPage()
        {
            // load vhd for transfer usage here
            if (mBackupConfig.ConfigWinPE && mBackupConfig.ConfigCloningSoftware)
            {
                // VHDs are loaded only for a cloning build running under WinPE, before any page is
                // chosen, so the pages that follow can use the loaded list.
                VhdRepository.Instance.LoadVhds();
            }
            if (mBackupConfig.ConfigExpressSoftware)
            {
                DisplayBackupJobListPage();
            }
            else if (mBackupConfig.ConfigProfessionalSoftware)
            {
                // CreateSystemJob runs before the boot-target page is displayed, so the page finds
                // a system job even when none existed yet.
                mJobs.CreateSystemJob();        // don't bet on there being a system job
                DisplayUiPage(UiPage.BootTargetPage);
                // Back is disabled after the page has been displayed, so this is the last write to
                // the button. During an installation run, the user cannot return to the start page
                // from here.
                if (ArgsIsInstallation) btnBack.IsEnabled = false; // no going back to start page
            }
            else if (mBackupConfig.ConfigCloningSoftware && mBackupConfig.ConfigWinPE)
            {
                mJobs.CreateSystemJob();        // don't bet on there being a system job
                DisplayUiPage(UiPage.BootTargetPage);
                if (ArgsIsInstallation) btnBack.IsEnabled = false; // no going back to start page
            }
            else if (mBackupConfig.ConfigCloningSoftware)
            {
                DisplayInstallPageForCloningSoftware();
            }
            else if (mBackupConfig.ConfigSecureBootSoftware)
            {
                DisplayInstallPageForSecureSoftware();
            }
            else
            {
                DisplayInstallPageForBackupSoftware();
            }
            // After the start page has been chosen, the boot-target page's flash free-space timer
            // is disposed, but only if that page exists and was set to create a WinPE flash drive.
            if (mBootTargetPage != null && mBootTargetPage.CreateWinPeFlashDrive)
            {
                mBootTargetPage.mFlashFreeSpaceTimer.Dispose();
            }
        }

        /// <summary>
        /// Shows the introduction page. Back is disabled because this is the first page, and
        /// IsFormattingStarted and IsDoneButton are reset to 0 in the shared binding settings. The
        /// flashing title is set again with the product name on every visit, not only when the
        /// control is created.
        /// </summary>
        private void DisplayIntroductionPage()
        {
            try
            {
                GetHelpMessage(HelpStatePages.IntroductionPage);
                MainWindowBindingSettings.Instance.IsFormattingStarted = false;

                TabItemIntroduction.IsSelected = true;

                // The introduction control is added to its grid without a row being set, unlike
                // the pages placed in row 1.
                if (mIntroductionPage == null)
                {
                    mIntroductionPage = new CtrlIntroduction();
                    IntroductionGrid.Children.Add(mIntroductionPage);
                    mAppLog.LogText("DisplayInstallPage: mIntroductionPage initialized");
                }

                mIntroductionPage.mFlashingTextBinding.FlashingText = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                btnBack.IsEnabled = false;
                btnNext.IsEnabled = true;
                MainWindowBindingSettings.Instance.IsDoneButton = 0;
                TabItemIntroduction.IsSelected = true;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayIntroductionPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the cloud results page. Unlike the introduction, Back stays enabled here.
        /// UpdateDeviceInfo runs on every visit, including the first, so the device details reflect
        /// the current selection each time the page is shown.
        /// </summary>
        private void DisplayCloudResultsPage()
        {
            try
            {
                GetHelpMessage(HelpStatePages.CloudResultsPage);
                MainWindowBindingSettings.Instance.IsFormattingStarted = false;

                TabItemCloudResults.IsSelected = true;

                if (mCloudResultsPage == null)
                {
                    mCloudResultsPage = new CtrlCloudResults();
                    CloudResultsGrid.Children.Add(mCloudResultsPage);
                    mAppLog.LogText("DisplayInstallPage: mCloudResultsPage initialized");
                }

                mCloudResultsPage.UpdateDeviceInfo();

                mCloudResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                btnBack.IsEnabled = true;
                btnNext.IsEnabled = true;
                MainWindowBindingSettings.Instance.IsDoneButton = 0;
                TabItemCloudResults.IsSelected = true;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayCloudResultsPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the install start page for cloning software. Next and Back are hidden, and their
        /// enabled state is reset to true, so they can be used again once a later page makes them
        /// visible.
        /// </summary>
        private void DisplayInstallPageForCloningSoftware()
        {
            try
            {
                GetHelpMessage(HelpStatePages.StartPageClone);
                MainWindowBindingSettings.Instance.IsFormattingStarted = false;

                TabItem1Install.IsSelected = true;

                if (mInstallPage == null)
                {
                    mInstallPage = new CtrlInstall();
                    Tab1Grid.Children.Add(mInstallPage);
                    mAppLog.LogText("DisplayInstallPageForCloningSoftware: mInstallPage initialized");
                }

                // The flashing title takes the same "@" replacement with the product name as the
                // introduction and cloud results pages.
                mInstallPage.mFlashingTextBinding.FlashingText = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);
                btnNext.Visibility = Visibility.Hidden;
                btnBack.Visibility = Visibility.Hidden;
                btnBack.IsEnabled = true;
                btnNext.IsEnabled = true;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayInstallPageForCloningSoftware: Exception error=" + ex.Message);
            }
        }

        #endregion
    }
}
