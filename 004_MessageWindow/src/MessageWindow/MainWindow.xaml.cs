/*
 * Builds the single message window for several unrelated situations: an antivirus-exclusion
 * notice, trial and upsell screens, boot notices, or a help wizard for booting from a backup
 * drive. The constructor reads switches from the process command line and skin settings, then
 * selects one tab, fixes the window size, and fills captions and button labels for that case. The
 * Next and Back buttons are shared by every tab, so their click handlers decide what to do by
 * comparing the button's current caption with the localized strings. The flags set in the
 * constructor stay in fields for the handlers to read. Most dismiss paths end the process by
 * killing it rather than closing the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.IO;
using System.Diagnostics;
using System.Threading;
using BackupUtilities;
using Shared;
using BackupOptions;

namespace MessageWindow
{
	public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared configuration singleton, read for the partner id, edition flags and trial
        /// settings, and written when the boot popup choice is saved.
        /// </summary>
        private static BackupConfig mBackupConfig = BackupConfig.Instance;

        /// <summary>
        /// Registered so XAML bindings can read it; its default is false and nothing shown here
        /// changes it.
        /// </summary>
        public static readonly DependencyProperty IsWindows8Property =
        DependencyProperty.Register("IsWindows8", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        public static readonly DependencyProperty IsTrialSoftwareProperty =
        DependencyProperty.Register("IsTrialSoftware", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        /// <summary>
        /// Registered without metadata, so it reads as 0 until the constructor copies the partner
        /// id into it.
        /// </summary>
        public static readonly DependencyProperty PublisherIdProperty =
        DependencyProperty.Register("PublisherId", typeof(uint), typeof(MainWindow));

        // Button Types
        public enum UiType
        { 
            /// <summary>
            /// Names the kinds of element whose style GetButtonStyle can choose; the caption and
            /// header kinds have no case there, so they always get null.
            /// </summary>
            None,
            Next,
            Back,
            Help,
            TrnMain,
            TrnFlyover,
            MainCaption,
            SmallCaption,
            Header,
            HeaderDark,
            Normal,
            NormalSmall,
            NormalVerySmall,
            NormalTiny,
            NormalLarge
        };

        /// <summary>
        /// Maps a UI kind to a style resource for the current skin. FindResource throws when the
        /// key is missing, and the "as Style" cast gives null if the resource is some other type.
        /// </summary>
        public Style GetButtonStyle(UiType type)
        {
            // In the AOS skin each supported kind has its own style key; the Next kind, for
            // example, gets "NormalButtonNext".
            if (SkinSettingsAccess.IsAosUi)
            {
                switch (type)
                {
                    case UiType.Next:
                        return FindResource("NormalButtonNext") as Style;
                    case UiType.Back:
                        return FindResource("NormalButtonBack") as Style;
                    case UiType.Help:
                        return FindResource("NormalHelp") as Style;
                    case UiType.TrnMain:
                        return FindResource("NormalMainTrn") as Style;
                    case UiType.TrnFlyover:
                        return FindResource("NormalMainTrnFlyover") as Style;
                    case UiType.Normal:
                        return FindResource("NormalButton") as Style;
                    case UiType.NormalSmall:
                        return FindResource("NormalButtonSmall") as Style;
                    case UiType.NormalVerySmall:
                        return FindResource("NormalButtonVerySmall") as Style;
                    case UiType.NormalTiny:
                        return FindResource("NormalButtonTiny") as Style;
                    case UiType.NormalLarge:
                        return FindResource("NormalButtonLarge") as Style;
                    default:
                        return null;
                }
            }

            // Other skins share two glass styles: Help and TrnFlyover get "GlassButton", and every
            // other button kind gets "GlassButton2".
            switch (type)
            {
                case UiType.Next:
                case UiType.Back:
                case UiType.TrnMain:
                case UiType.Normal:
                case UiType.NormalSmall:
                case UiType.NormalVerySmall:
                case UiType.NormalTiny:
                case UiType.NormalLarge:
                    return FindResource("GlassButton2") as Style;
                case UiType.Help:
                case UiType.TrnFlyover:
                    return FindResource("GlassButton") as Style;
                default:
                    return null;
            }
        }

        public bool IsWindows8
        {
            get { return (bool)GetValue(IsWindows8Property); }
            set { SetValue(IsWindows8Property, value); }
        }

        public bool IsTrialSoftware
        {
            get { return (bool)GetValue(IsTrialSoftwareProperty); }
            set { SetValue(IsTrialSoftwareProperty, value); }
        }

        public uint PublisherId
        {
            get { return (uint)GetValue(PublisherIdProperty); }
            set { SetValue(PublisherIdProperty, value); }
        }

        /// <summary>
        /// Set once from the command line in the constructor and read later by the click handlers.
        /// </summary>
        private bool isTrialBooted = false;
        private bool isSecureBooted = false;
        private bool isAntivirus = false;
        /// <summary>
        /// Created only in the secure-boot branch of the constructor; btnIntDrv_Click calls it, so
        /// that handler relies on the secure-boot page having been set up.
        /// </summary>
        private SecureInternalDrive mSid = null;

        /// <summary>
        /// Sets up the window from command-line switches. The antivirus switch is checked first,
        /// then the six trial and upsell switches in a fixed priority order, and if none is given
        /// the edition flags pick between the boot-process page and the USB boot help. Every fixed
        /// layout sets Width, MinWidth and MaxWidth (and the same for Height) to one value, which
        /// locks the window at that size.
        /// </summary>
        public MainWindow()
        {
            string cmdLine = Environment.CommandLine;

            // Each switch is a case-sensitive substring test on the whole command line, so its
            // position and any surrounding text do not matter.
            bool isTrialInstall = cmdLine.Contains("/TrialInstall");
            bool isTrialExpired = cmdLine.Contains("/TrialExpired");
            // A cancelled subscription only counts when the trial-expired switch is also present.
            bool isTrialCancelled = isTrialExpired && SoftwareTrial.IsSubscriptionCancelled;
            bool isProUpsell = cmdLine.Contains("/ProUpsell");
            bool isBackupUpsell = cmdLine.Contains("/BackupUpsell");
            isAntivirus = cmdLine.Contains("/AntiVirus");
            isTrialBooted = cmdLine.Contains("/TrialBoot");
            isSecureBooted = cmdLine.Contains("/SecureBoot");

            // A site license overrides the trial state, so IsTrialSoftware is false whenever the
            // site license is enabled.
            IsTrialSoftware = SoftwareTrial.IsTrial && !SiteLicenseConfig.Instance.SiteLicenseEnabled;
            PublisherId = mBackupConfig.PartnerId;

            // Skin settings are loaded before the XAML is built and before any skin value below is
            // read.
            SkinSettingsAccess.ReadSettings();

            InitializeComponent();

            LanguageTextBlockSetter hello = new LanguageTextBlockSetter();
            // The language setter becomes the DataContext of the whole window; later lines give
            // some elements this window as their DataContext instead, so they can bind to its
            // dependency properties.
            DataContext = hello;

            // Back starts disabled. The branches below enable it when they reuse it as a second
            // action button.
            btnBack.IsEnabled = false;

            // Antivirus mode locks the window at 675 by 700 and reuses Back as an "Open Link"
            // button for the selected list entry.
            if (isAntivirus)
            {
                Width = 675;
                MinWidth = 675;
                MaxWidth = 675;
                Height = 700;
                MinHeight = 700;
                MaxHeight = 700;
                tbAvTitle1.Text = String.Format("{0} can be blocked from running correctly by antivirus software.", SkinSettingsAccess.ProductAppName);
                tbAvAppPath.Text = Logging.GetAppPath(true);
                tbAvTitle2.Inlines.Add(new Run("Click "));
                tbAvTitle2.Inlines.Add(new Bold(new Italic(new Run("Open Link "))));
                string connectStr = String.Format("for more info on excluding {0} from your antivirus.", SkinSettingsAccess.ProductAppName);                    
                tbAvTitle2.Inlines.Add(new Run(connectStr));
                tbAvTitle3.Inlines.Add(new Run("If you have difficulty with this, please contact us for help:"));
                linkContact.Inlines.Add(new Run(SkinSettingsAccess.resourceMap["StringAppSupport"]));
                bool isAccept = BackupUtil.IsProcessRunning("LicenseAgreement");
                btnNext.Content = MessageWindow.Resources.MsgWinStrings.Button_OK;
                tabAntivirus.IsSelected = true;
                btnBack.IsEnabled = true;
                btnBack.Content = "Open Link";
                AntivirusCheck ac = new AntivirusCheck();
                // The count decides whether the window stays open; the list itself is read
                // afterwards from ac.mAvWords.
                int avCount = ac.GetAntivirusList(isAccept);
                if (isAccept && avCount == 0)
                {// license not accepted, just close and let the installer handle it
                    Process.GetCurrentProcess().Kill();
                    return;
                }
                
                // The first entry is selected, so the Open Link button acts on it straight away
                // and the selection handler sets its enabled state.
                lvAntivirus.DataContext = ac.mAvWords;
                lvAntivirus.SelectedIndex = 0;
                lvAntivirus.Focus();
            }
            else
            {
                // Fonts other than the original get smaller text sizes on the trial-install and
                // boot pages, so the text still fits those fixed window sizes.
                if (hello.FontType != LanguageTextBlockSetter.FONT_TYPE.ORIGINAL)
                {
                    if (isTrialInstall)
                    {
                        tbTrialInstallHeader.FontSize = 20;
                        tbTrialInstallCap1.FontSize = 17;
                        tbTrialInstallCap2.FontSize = 15;
                        tbTrialInstallFeatures.FontSize = 20;
                        tbTrialInstallFeatures1.FontSize = 18;
                        tbTrialInstallFeatures2.FontSize = 18;
                        tbTrialInstallFeatures3.FontSize = 18;
                        tbTrialInstallFeatures4.FontSize = 18;
                        tbTrialInstallRansom.FontSize = 18;
                        tbTrialInstallFooter.FontSize = 20;
                    }
                    else if (isTrialBooted || isSecureBooted)
                    {
                        tbTrialBootCap1.FontSize = 17;
                        tbTrialBootCap3.FontSize = 17;
                    }
                }

                // Any trial, boot or upsell switch gives a 720-wide layout with OK on Next and an
                // enabled Back; the branches below may change the size again.
                if (isTrialInstall || isTrialExpired || isTrialBooted || isSecureBooted || isProUpsell || isBackupUpsell)
                {
                    Width = 720;
                    MinWidth = 720;
                    MaxWidth = 720;
                    btnNext.Content = MessageWindow.Resources.MsgWinStrings.Button_OK;
                    btnBack.IsEnabled = true;

                    // Backup upsell takes priority over every other switch in this group.
                    if (isBackupUpsell)
                    {
                        Height = 700;
                        MinHeight = 700;
                        MaxHeight = 700;
                        // Overrides the 720 width set above; the height set a few lines up is
                        // replaced again by the discount test below.
                        Width = 735;
                        MinWidth = 735;
                        MaxWidth = 735;

                        imgBackupUpsell.DataContext = this;
                        btnBack.Content = MessageWindow.Resources.MsgWinStrings.Button_BuyNow;
                        tbBackupUpsellHeader.Text = MessageWindow.Resources.MsgWinStrings.Trial_Install_Header.Replace("@", SkinSettingsAccess.ProductName);
                        tbProUpsellHeader.Text = MessageWindow.Resources.MsgWinStrings.Upsell_Header.Replace("@", SkinSettingsAccess.ProductName);
                        // An empty discount string hides the discount panel and shrinks the window
                        // to 630; otherwise the window is 700 high and the "@" placeholders in the
                        // footer and coupon strings are filled in.
                        if (SkinSettingsAccess.TrialDiscount == String.Empty)
                        {
                            Height = 630;
                            MinHeight = 630;
                            MaxHeight = 630;
                            stackUpselDiscount.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            Height = 700;
                            MinHeight = 700;
                            MaxHeight = 700;
                            tbBackupUpsellFooter.Text = MessageWindow.Resources.MsgWinStrings.Upsell_Purchase_Footer.Replace("@", SkinSettingsAccess.TrialDiscount);
                            tbBackupUpsellCoupon.Text = MessageWindow.Resources.MsgWinStrings.Trial_Purchase_Coupon.Replace("@", SkinSettingsAccess.TrialCouponCode);
                        }
                        tbBackupUpsellFeatures.Text = MessageWindow.Resources.MsgWinStrings.Upgrade;
                        
                        // The cloning edition shows a fixed English caption and feature strings
                        // Upgrade1 to Upgrade5; other editions show the backup caption and
                        // Upgrade3 to Upgrade7.
                        if(mBackupConfig.ConfigCloningSoftware)
                        {                            
                            tbBackupUpsellCap1.Text = "The easiest hard drive upgrade solution available!";
                            tbBackupUpsellFeatures1.Text = MessageWindow.Resources.MsgWinStrings.Upgrade1;
                            tbBackupUpsellFeatures2.Text = MessageWindow.Resources.MsgWinStrings.Upgrade2;
                            tbBackupUpsellFeatures3.Text = MessageWindow.Resources.MsgWinStrings.Upgrade3;
                            tbBackupUpsellFeatures4.Text = MessageWindow.Resources.MsgWinStrings.Upgrade4;
                            tbBackupUpsellFeatures5.Text = MessageWindow.Resources.MsgWinStrings.Upgrade5;
                        }
                        else
                        {
                            tbBackupUpsellCap1.Text = MessageWindow.Resources.MsgWinStrings.Upsell_Backup_Caption1;
                            tbBackupUpsellFeatures1.Text = MessageWindow.Resources.MsgWinStrings.Upgrade3;
                            tbBackupUpsellFeatures2.Text = MessageWindow.Resources.MsgWinStrings.Upgrade4;
                            tbBackupUpsellFeatures3.Text = MessageWindow.Resources.MsgWinStrings.Upgrade5;
                            tbBackupUpsellFeatures4.Text = MessageWindow.Resources.MsgWinStrings.Upgrade6;
                            tbBackupUpsellFeatures5.Text = MessageWindow.Resources.MsgWinStrings.Upgrade7;
                        }

                        tabBackupUpsell.IsSelected = true;
                    }
                    else if(isProUpsell)
                    {
                        btnBack.Content = MessageWindow.Resources.MsgWinStrings.Button_BuyNow;
                        tbProUpsellHeader.Text = MessageWindow.Resources.MsgWinStrings.Trial_Install_Header.Replace("@", SkinSettingsAccess.ProductName);
                        // Non-English text gets smaller fonts on this page, separate from the
                        // font-type check above.
                        if (!BackupConfig.IsLangEnglish)
                        {
                            tbProUpsellCap2.FontSize = 16;
                            tbProUpsellFeatures1.FontSize = 17;
                            tbProUpsellFeatures2.FontSize = 17;
                            tbProUpsellFeatures3.FontSize = 17;
                            tbProUpsellFeatures4.FontSize = 17;
                        }
                        // Same discount rule as the backup upsell, but with heights of 625 and
                        // 700.
                        if (SkinSettingsAccess.TrialDiscount == String.Empty)
                        {
                            Height = 625;
                            MinHeight = 625;
                            MaxHeight = 625;
                            stackDiscount.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            Height = 700;
                            MinHeight = 700;
                            MaxHeight = 700;
                            tbProUpsellFooter.Text = MessageWindow.Resources.MsgWinStrings.Upsell_Purchase_Footer.Replace("@", SkinSettingsAccess.TrialDiscount);
                            tbProUpsellCoupon.Text = MessageWindow.Resources.MsgWinStrings.Trial_Purchase_Coupon.Replace("@", SkinSettingsAccess.TrialCouponCode);
                        }
                        tabProUpsell.IsSelected = true;
                    }
                    else if (isTrialInstall)
                    {
                        Height = 625;
                        MinHeight = 625;
                        MaxHeight = 625;
                        Width = 700;
                        MinWidth = 700;
                        MaxWidth = 700;
                        btnBack.Content = MessageWindow.Resources.MsgWinStrings.Button_Activate;
                        tbTrialInstallHeader.Text = MessageWindow.Resources.MsgWinStrings.Trial_Install_Header.Replace("@", SkinSettingsAccess.ProductName);
                        tbTrialInstallCoupon.Text = MessageWindow.Resources.MsgWinStrings.Trial_Purchase_Coupon.Replace("@", SkinSettingsAccess.TrialCouponCode);
                        // Every "15" in the XAML text is replaced with the trial length; with a
                        // 30-day trial, "15" becomes "30".
                        tbTrialInstallFeatures.Text = tbTrialInstallFeatures.Text.Replace("15", 
                            BackupUtilities.SoftwareTrial.TrialDays.ToString());
                        tabTrialInstall.IsSelected = true;
                    }
                    else if (isTrialExpired)
                    {
                        Height = 525;
                        MinHeight = 525;
                        MaxHeight = 525;
                        Width = 700;
                        MinWidth = 700;
                        MaxWidth = 700;

                        // Putting Next in column 1 across three columns and hiding Back gives this
                        // page a single button.
                        Grid.SetColumn(btnNext, 1);
                        Grid.SetColumnSpan(btnNext, 3);
                        btnBack.Visibility = Visibility.Hidden;
                        // The header and the activate button text both switch to the renewal
                        // wording when the subscription was cancelled.
                        tbTrialExpireHeader.Text = isTrialCancelled ? 
                            MessageWindow.Resources.MsgWinStrings.Subscription_Cancel_Header.Replace("@", SkinSettingsAccess.ProductAppName) :
                            MessageWindow.Resources.MsgWinStrings.Trial_Expire_Header.Replace("@", SkinSettingsAccess.ProductAppName);
                        btnExpireActivate.Content = isTrialCancelled ? MessageWindow.Resources.MsgWinStrings.Button_RenewSubscription : MessageWindow.Resources.MsgWinStrings.Button_Activate;
                        tabTrialExpired.IsSelected = true;
                    }
                    else if (isTrialBooted)
                    {
                        // Without a trial this page shows the panel for turning off the popup and
                        // keeps only the OK button.
                        if (!IsTrialSoftware)
                        {
                            Height = 520;
                            MinHeight = 520;
                            MaxHeight = 520;
                            Grid.SetColumn(btnNext, 1);
                            Grid.SetColumnSpan(btnNext, 3);
                            btnBack.Visibility = Visibility.Hidden;
                            stackDisable.Visibility = Visibility.Visible;
                        }
                        else
                        {                            
                            // The CMS skin or an empty discount gives the 500-high layout and
                            // pulls the footer up by 50; otherwise the window is 560 high with an
                            // Activate button and discount text.
                            if (SkinSettingsAccess.IsCmsUi || SkinSettingsAccess.TrialDiscount == String.Empty)
                            {
                                Height = 500;
                                MinHeight = 500;
                                MaxHeight = 500;
                                stackTrialBootFooter.Margin = new Thickness(0, -50, 0, 0);
                            }
                            else
                            {
                                Height = 560;
                                MinHeight = 560;
                                MaxHeight = 560;
                                btnBack.Content = MessageWindow.Resources.MsgWinStrings.Button_Activate;
                                tbTrialBootFooter.Text = MessageWindow.Resources.MsgWinStrings.Trial_Purchase_Footer.Replace("@", SkinSettingsAccess.TrialDiscount);
                                tbTrialBootCoupon.Text = MessageWindow.Resources.MsgWinStrings.Trial_Purchase_Coupon.Replace("@", SkinSettingsAccess.TrialCouponCode);
                            }
                            // Fills "@" in the header with the number of trial days left.
                            tbTrialBootDays.Text = MessageWindow.Resources.MsgWinStrings.Trial_Tooltip_Header.Replace("@", SoftwareTrial.TrialDaysRemaining.ToString());
                        }

                        // The caption string with the "Disable" suffix is used when the product IS
                        // a trial, and the plain one when it is not.
                        tbTrialBootCap1.Text = IsTrialSoftware ?
                            MessageWindow.Resources.MsgWinStrings.Trial_Boot_Cap1_Disable.Replace("@", SkinSettingsAccess.ProductName) :
                            MessageWindow.Resources.MsgWinStrings.Trial_Boot_Cap1.Replace("@", SkinSettingsAccess.ProductName);

                        // These elements bind to this window's dependency properties instead of
                        // the language setter.
                        tbTrialBootCap1.DataContext = this;
                        stackTrialBootFooter.DataContext = this;

                        tabTrialBooted.IsSelected = true;

                        // The checkbox starts checked; Button_Next stores its state when the
                        // window is dismissed.
                        chkDisablePopup.IsChecked = true;


                        // Show boot time stack if that info is available
                        try
                        {
                            // The boot-time row and the window both grow by 115 before the stored
                            // time is read; a 500-high layout becomes 615. These size changes stay
                            // in place even when the parsing below fails.
                            double newDefHeight = rowBootTime.Height.Value + 115;
                            double newMainHeight = Height + 115;
                            rowBootTime.Height = new GridLength(newDefHeight);
                            Height = newMainHeight;
                            MinHeight = newMainHeight;
                            MaxHeight = newMainHeight;
                            
                            stackBootTime.Visibility = Visibility.Visible;

                            string bootTime = BackupUtilities.BackupConfig.Instance.ConfigStartupBootTime;
                            // With no stored time the panel is still shown, but the fields and
                            // gauge are left as the XAML sets them.
                            if (!String.IsNullOrEmpty(bootTime))
                            {
                                // format is xx-xx
                                int dividorIndex = bootTime.IndexOf('-');
                                // The text is split at the first '-' into minutes and seconds.
                                // With no '-' or non-numeric parts an exception is thrown, and the
                                // empty catch below skips the rest.
                                string min = bootTime.Substring(0, dividorIndex);
                                string sec = bootTime.Substring(dividorIndex + 1, bootTime.Length - dividorIndex - 1);
                                // Total seconds choose the gauge: "02-05" gives 2*60+5 = 125,
                                // which is above 90 and at most 180, so BootGauge2 is shown.
                                int secTotal = int.Parse(min)*60 + int.Parse(sec);

                                tbMin.Text = min;
                                tbSec.Text = sec;

                                // The thresholds are 90, 180 and 270 seconds. Anything above 270
                                // gets the fourth image.
                                if (secTotal <= 90)
                                {
                                    imgBootGauge.Source = new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/BootGauge1.png"));
                                }
                                else if (secTotal <= 180)
                                {
                                    imgBootGauge.Source = new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/BootGauge2.png"));
                                }
                                else if (secTotal <= 270)
                                {
                                    imgBootGauge.Source = new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/BootGauge3.png"));
                                }
                                else
                                {
                                    imgBootGauge.Source = new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/BootGauge4.png"));
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                    else if (isSecureBooted)
                    {
                        // Created here so that btnIntDrv_Click can toggle internal drive access
                        // from this page.
                        mSid = new SecureInternalDrive();

                        if (!IsTrialSoftware)
                        {
                            Height = 510;
                            MinHeight = 510;
                            MaxHeight = 510;
                            Grid.SetColumn(btnNext, 1);
                            Grid.SetColumnSpan(btnNext, 3);
                            btnBack.Visibility = Visibility.Hidden;
                            stackSecureVpn.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            Height = 560;
                            MinHeight = 560;
                            MaxHeight = 560;
                            btnBack.Content = MessageWindow.Resources.MsgWinStrings.Button_Activate;
                        }

                        // The button is labelled with the action it will take, the opposite of the
                        // current setting.
                        btnIntDrv.Content = BackupUtilities.BackupConfig.Instance.SecureInternalEnable ? "Disable" : "Enable";
                        tabSecureBooted.IsSelected = true;
                    }
                }
                else if (mBackupConfig.ConfigSecureBootSoftware)
                {
                    // Secure-boot editions start on the boot-process page when no switch is given.
                    tabBootProcess.IsSelected = true;
                }
                else
                {
                    // The default text is set first, so it stays in place if the OEM lookup finds
                    // nothing or throws.
                    tbBootDesc2.Text = MessageWindow.Resources.MsgWinStrings.UsbBootDescription2;
					// see if we know the OEM
					string sourcePcBootKey;
					// Returns the OEM name and passes that OEM's boot-menu hotkey back through the
					// out parameter.
					string sourcePcOem = BackupUtilities.BackupUtil.GetSourcePcOem(out sourcePcBootKey);
					try
					{						
						if (sourcePcOem != BackupUtilities.BackupUtil.Oem_None)
						{
							// Clearing Text first removes the default description before the
							// inline runs are added.
							tbBootDesc2.Text = string.Empty;
							tbBootDesc2.Inlines.Add(new Run("For "));
							tbBootDesc2.Inlines.Add(new Run(sourcePcOem) { Foreground = Brushes.Red });
							tbBootDesc2.Inlines.Add(new Run(" computers, you can also use the "));
							tbBootDesc2.Inlines.Add(new Italic(new Run(sourcePcBootKey) { Foreground = Brushes.Red }));
							tbBootDesc2.Inlines.Add(new Run(" hotkey at system startup to access the system boot menu. This is an alternate way to start your PC from your backup drive."));
						}
					}
					catch (Exception)
					{ }
				}

                // Runs after every non-antivirus branch, including the switch pages. Express and
                // secure-boot editions end up with a single OK button and Back hidden.
                if (BackupConfig.Instance.ConfigExpressSoftware || mBackupConfig.ConfigSecureBootSoftware)
                {
                    btnNext.Content = MessageWindow.Resources.MsgWinStrings.Button_OK;
                    Grid.SetColumn(btnNext, 1);
                    Grid.SetColumnSpan(btnNext, 3);
                    btnBack.Visibility = Visibility.Hidden;
                }
            }            
        }

        /// <summary>
        /// Lets the user drag the window by any area that does not handle the mouse press itself;
        /// DragMove only works while the left button is held down.
        /// </summary>
        void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        /// <summary>
        /// Also called from Click_Back with null arguments, so it must use only the list's
        /// selection. Like the selection handler, it tests the lowercased name for containment.
        /// </summary>
        protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The cast throws when nothing is selected, and the empty catch ignores that;
                // Windows Defender entries are never opened.
                AntivirusCheck.AntivirusEntry ave = (AntivirusCheck.AntivirusEntry)(lvAntivirus.SelectedItem);
                if (!ave.Name.ToLower().Contains(AntivirusCheck.DEFENDER)) 
                {
                    System.Diagnostics.Process.Start(ave.Link);
                }
            }
            catch (Exception) {}
        }

		/// <summary>
		/// Next moves the boot wizard forward while it shows the localized Next caption. With any
		/// other caption (OK) it dismisses the window.
		/// </summary>
		private void Button_Next(object sender, RoutedEventArgs e)
		{
			// Compared by string content, so the caption alone tells a wizard page from a final
			// page.
			if ((string)btnNext.Content == MessageWindow.Resources.MsgWinStrings.Button_Next)
			{
				// When IsLicensedToZentevik is set, the boot menu page is skipped and Next goes
				// straight to the boot process page.
				if (!tabBootMenu.IsSelected && !BackupUtilities.SiteLicenseConfig.Instance.IsLicensedToZentevik)
				{
					tabBootMenu.IsSelected = true;
					btnBack.IsEnabled = true;
					btnBack.Content = MessageWindow.Resources.MsgWinStrings.Button_Back;
				}
				else
				{
					tabBootProcess.IsSelected = true;
					btnNext.Content = MessageWindow.Resources.MsgWinStrings.Button_OK;
					btnBack.IsEnabled = true;
					btnBack.Content = MessageWindow.Resources.MsgWinStrings.Button_Back;
				}
			}
			else
			{
				// save if user wants to disable popup
				if (isTrialBooted)
				{
					// Only the trial-boot page shows this checkbox, so only that case writes the
					// setting.
					BackupUtilities.BackupConfig.Instance.ShowBootingFromBackupDriveMsg = chkDisablePopup.IsChecked.GetValueOrDefault();
				}
				// Ends the process at once without running the window's normal closing.
				Process.GetCurrentProcess().Kill();
			}
		}

		private void Click_Back(object sender, RoutedEventArgs e)
        {
            // In antivirus mode Back is the Open Link button, so it reuses the double-click logic
            // on the current selection.
            if (isAntivirus)
            {
                HandleDoubleClick(null, null);
            }
            else if ((string)btnBack.Content == MessageWindow.Resources.MsgWinStrings.Button_Activate || (string)btnBack.Content == MessageWindow.Resources.MsgWinStrings.Button_BuyNow)
            {
                // trial, process activation or URL
                if (BackupUtilities.SoftwareTrial.IsTrial)
                {
                    // Starts the license program in activation mode and blocks this window until
                    // it exits.
                    Process p2 = new Process
                    {
                        StartInfo =
                        {
                            FileName = "LicenseAgreement",
                            WindowStyle = ProcessWindowStyle.Normal,
                            Arguments = "/ACTIVATETRIAL"
                        }
                    };
                    p2.Start();
                    p2.WaitForExit();
                    // The trial code is refreshed from storage after the license program ends, so
                    // the IsTrial test below sees the new activation.
                    SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
                    if (!SoftwareTrial.IsTrial)
                    {
                        MessageBox.Show("Your software is now activated!", SkinSettingsAccess.ProductName, MessageBoxButton.OK);
                    }
                }
                else
                {
                    // Without a trial, Buy Now opens the products page under the configured web
                    // link.
                    System.Diagnostics.Process.Start(SkinSettingsAccess.resourceMap["StringAboutBoxWebLink"] + "/products/");
                }
            }
            else
            {
                // Steps back from the boot-process page to the boot-menu page unless the site
                // license skips that page, in which case it returns to the first page.
                if (tabBootProcess.IsSelected && !BackupUtilities.SiteLicenseConfig.Instance.IsLicensedToZentevik)
                {
                    tabBootMenu.IsSelected = true;
                    btnNext.Content = MessageWindow.Resources.MsgWinStrings.Button_Next;
                    btnBack.IsEnabled = true;
                    btnBack.Content = MessageWindow.Resources.MsgWinStrings.Button_Back;
                }
                else
                {
                    // The first page has nothing before it, so Back is disabled there.
                    btnBack.IsEnabled = false;
                    tabBackupMonitor.IsSelected = true;
                    btnNext.Content = MessageWindow.Resources.MsgWinStrings.Button_Next;
                }
            }
        }

        /// <summary>
        /// Handles the separate activate button on the expired-trial page; it uses the same steps
        /// as Click_Back but reports success in the product's own popup dialog.
        /// </summary>
        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            Process p2 = new Process
            {
                StartInfo =
                {
                    FileName = "LicenseAgreement",
                    WindowStyle = ProcessWindowStyle.Normal,
                    Arguments = "/ACTIVATETRIAL"
                }
            };
            p2.Start();
            p2.WaitForExit();
            SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
            if (!SoftwareTrial.IsTrial)
            {
                PopupDialog pd = new PopupDialog(SkinSettingsAccess.ProductName, "Your software is now activated!", false);
                pd.ShowDialog();
            }
        }

        /// <summary>
        /// The first click only installs the VPN client or records that it is already installed; a
        /// later click starts the launcher. Any exception is ignored.
        /// </summary>
        private void btnVpn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!BackupUtilities.BackupConfig.Instance.SecureVpnInstalled)
                {
                    // Looks for the client in the 32-bit Program Files folder before running the
                    // bundled installer from the application folder.
                    if (!Alphaleonis.Win32.Filesystem.File.Exists(BackupUtilities.Shared.GetSpecialFolderPath.GetProgramFilesX86Folder() + "\\Windscribe\\Windscribe.exe"))
                    {
                        // Install it, wait
                        var process = Process.Start(new ProcessStartInfo(Logging.GetAppPath(true) + "\\Windscribe.exe"));
                        process.WaitForExit();

                        // Didnt cancel
                        if (process.ExitCode != 2)
                        {
                            // Exit code 2 is taken as a cancelled install, so the installed flag
                            // is left unset for that code.
                            BackupUtilities.BackupConfig.Instance.SecureVpnInstalled = true;
                        }
                    }
                    else
                    {
                        BackupUtilities.BackupConfig.Instance.SecureVpnInstalled = true;
                    }
                }
                else
                {
                    // Starts the launcher and, without waiting, shows a hint about turning the VPN
                    // on.
                    Process vpn = Process.Start(new ProcessStartInfo(BackupUtilities.Shared.GetSpecialFolderPath.GetProgramFilesX86Folder() + "\\Windscribe\\WindscribeLauncher"));

                    // Open popup that says click power button
                    PopupDialog pd = new PopupDialog(SkinSettingsAccess.ProductName, "Click the power button to 'ON' to turn on your VPN.", false);
                    pd.ShowDialog();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Toggles access to the internal drive and keeps the button disabled under a wait cursor
        /// for about three seconds before updating its label.
        /// </summary>
        private void btnIntDrv_Click(object sender, RoutedEventArgs e)
        {
            // The current enabled state is passed as the disable argument: when access is enabled,
            // it is disabled.
            bool disable = BackupUtilities.BackupConfig.Instance.SecureInternalEnable;

            mSid.EnableDriveAccess(disable, BackupUtilities.BackupConfig.Instance.SecureInternalId);

            Mouse.OverrideCursor = Cursors.Wait;
            btnIntDrv.IsEnabled = false;

            // The callback runs on the dispatcher thread once the UI is idle, so the controls can
            // be updated directly inside it.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new ThreadStart(() =>
            {
                // Waits three seconds before re-enabling the button, the time allowed for the
                // setting to take effect.
                Thread.Sleep(3000); // give the setting some time to take effect

                btnIntDrv.IsEnabled = true;
                btnIntDrv.Content = disable ? "Enable" : "Disable";
                Mouse.OverrideCursor = null;
            }));
        }

        /// <summary>
        /// Keeps the Open Link button in step with the list; it is disabled for Windows Defender
        /// entries.
        /// </summary>
        private void lvAntivirus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AntivirusCheck.AntivirusEntry ae = (AntivirusCheck.AntivirusEntry)lvAntivirus.SelectedItem;
            btnBack.IsEnabled = !ae.Name.ToLower().Contains("windows defender");
        }

        /// <summary>
        /// Always opens the support address from the skin resources, whatever link was clicked.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(SkinSettingsAccess.resourceMap["StringAppSupport"]));
            // Marking the event handled stops the hyperlink's own navigation from also running.
            e.Handled = true;
        }
    }
}
