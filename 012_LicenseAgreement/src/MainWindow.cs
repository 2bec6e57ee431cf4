/*
 * Runs a setup license-agreement window that shows the EULA, takes a five-part activation code or
 * a trial choice, checks the code against the activation service picked by the UI skin, then
 * starts the backup server, monitor and settings programs and ends the process. The constructor
 * reads skin settings, the shared BackupConfig and the slash-prefixed command-line arguments, then
 * lays out the window and loads the EULA file. Next disables itself and starts a one-second timer
 * into btnEulaNext_Click2, which activates and calls EulaNext. EulaNext starts a 100 ms timer into
 * EulaNextInternal, which hides the window, launches the programs and exits. State shared across
 * these steps lives in the static config singleton, mArgumentList and the mActivateTrial and
 * mUserSelTrial flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Windows.Threading;
using IxviTix;
using System.ServiceProcess;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using LicenseAgreement.Resources;
using LicenseAgreement.CMSLicenseActivationService;
using LicenseAgreement.Dialogs;
using System.Windows.Markup;
using Newtonsoft.Json;
using BackupUtilities;
using APIAccess;
using Shared;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities.Shared;

namespace LicenseAgreement
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Button kinds that GetButtonStyle maps to style resources; None, MainCaption,
        /// SmallCaption, Header and HeaderDark have no case there, so they get a null style.
        /// </summary>
        public enum UiType
        {
            None = 0,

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
            NormalLarge,
        }

        /// <summary>
        /// Process-wide config singleton whose Config* flags (WinPE, cloning, flash installer,
        /// transfer-preactivated, secure boot) choose nearly every branch below; GetLicenseCode and
        /// EulaNext also write back to it.
        /// </summary>
        static BackupConfig mBackupConfig = BackupConfig.Instance;

        /// <summary>
        /// Pixels taken off every window height this class sets; 0 by default and 33 only for the
        /// cloning build under the AOS skin, so the radio handlers then use 447 and 370 instead of
        /// 480 and 403.
        /// </summary>
        int mAosAdjust = 0;
        /// <summary>
        /// When true, both activation branches in btnEulaNext_Click2 and the status-text branch in
        /// btnEulaNext_Click are skipped; isValidActivationCode resets it to false whenever it
        /// leaves Next enabled.
        /// </summary>
        bool mUserSelTrial = false;
        /// <summary>
        /// Set only when the app was launched with /ACTIVATETRIAL and the user agreed to go to the
        /// purchase site; it hides the trial button, blocks the preactivated fill-in and makes
        /// EulaNext do nothing past setting the entered flag.
        /// </summary>
        bool mActivateTrial = false;

        /// <summary>
        /// One-shot timer that defers the activation work in btnEulaNext_Click2 by one second; it
        /// is stopped on its first tick.
        /// </summary>
        DispatcherTimer timer2;
        /// <summary>
        /// Timer that runs EulaNextInternal 100 ms after EulaNext; it is not stopped because
        /// EulaNextInternal always ends the process on its first tick.
        /// </summary>
        DispatcherTimer timer;

        static Logging mSetupLog = new Logging(Logging.LogFile.Setup);

        /// <summary>
        /// Static handle to the window, set in the constructor before InitializeComponent runs.
        /// </summary>
        public static MainWindow Inst = null;
        public bool mCodeEntered = false;

        // the arguments we are passed on launch
        public static string mArgumentList = string.Empty;

        /// <summary>
        /// Returns the style for a button kind: under the AOS skin each kind has its own Normal*
        /// resource, otherwise all kinds share one of two glass styles. FindResource throws when
        /// the key is missing, and a resource that is not a Style becomes null through the as cast.
        /// </summary>
        public Style GetButtonStyle(UiType type)
        {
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
                }
            }
            else
            {
                // Non-AOS skins use GlassButton for Help and TrnFlyover and GlassButton2 for every
                // other handled kind.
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
                }
            }

            // Reached for kinds with no case in the active switch, such as None or Header.
            return null;
        }

        /// <summary>
        /// Builds the window: reads skin settings, handles /ACTIVATETRIAL, loads the XAML, adjusts
        /// the layout for the configuration and fills the rich text box with the EULA file.
        /// </summary>
        public MainWindow()
        {
            // Must run first because every SkinSettingsAccess property read below (product name,
            // skin flags, links) depends on the loaded settings.
            Shared.SkinSettingsAccess.ReadSettings();

            //
            // Notify the shell of association changes so that the shell extension gets initialized
            //
            if (mBackupConfig.ConfigCloningSoftware == false)
                NativeMethods.SHChangeNotify(0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero);

            //
            // Handle activate trial command line parameter
            //
            string[] cmdln_args = Environment.GetCommandLineArgs();
            // Element 0 is the program path; only arguments that start with '/' are kept, each
            // followed by a space, so "/ACTIVATETRIAL /X" becomes "/ACTIVATETRIAL /X " and is
            // later forwarded to the settings app.
            if (cmdln_args.Length > 1)
            {
                foreach (string arg in cmdln_args)
                {
                    if (arg[0] == '/')
                        mArgumentList += arg + " ";
                }
            }

            //
            // If we are coming from within the app, and the trial has expired, launch the purchase site
            //
            if (mArgumentList.Contains("/ACTIVATETRIAL"))
            {
                // The renew text is chosen when SoftwareTrial reports a cancelled subscription;
                // its "@" is replaced by the product app name, while the activate text has no "@"
                // and the Replace leaves it as it is.
                string msg = SoftwareTrial.IsSubscriptionCancelled ? "To renew your subscription, you will need to\r\nvisit the @ website.\r\n\r\nDo you wish to continue?".Replace("@", SkinSettingsAccess.ProductAppName) :
                                                                     "To activate your trial, you will need to\r\npurchase an activation code for this software.\r\n\r\nDo you wish to continue?".Replace("@", SkinSettingsAccess.ProductAppName);
                // ShowDialog returns a nullable bool, so only an explicit "no" (false) ends the
                // process; a null result continues as if the user agreed.
                bool? user_response = new PopupDialog(SkinSettingsAccess.ProductName, msg, true).ShowDialog();
                if (user_response == false)
                {
                    // Environment.Exit ends the process at once, so the return after it is never
                    // reached.
                    Environment.Exit(1);
                    return;
                }

                // Opens the trial-activation link through the shell, which hands a web address to
                // the default browser.
                Process.Start(new ProcessStartInfo(SkinSettingsAccess.TrialActivateLink));
                mActivateTrial = true;
            }

            // Inst is set before InitializeComponent, so it is already assigned when any handler
            // fires while the XAML is loading.
            Inst = this;
            InitializeComponent();

            Title = SkinSettingsAccess.ProductName;
            tbCompany.Text = SkinSettingsAccess.ProductPublisher;

            // For AOS, we will need to setup the custom buttons on this dialog allow the user to open the browser to purchase
            if (mBackupConfig.ConfigCloningSoftware && SkinSettingsAccess.IsAosUi)
            {
                // Cloning build under the AOS skin: both buttons switch to the AOS style, row 5
                // shrinks to 3 pixels and the logo, company text and EULA captions move upward.
                btnTrial.Style = FindResource("AOSButtonStyle") as Style;
                btnNext.Style = FindResource("AOSButtonStyle") as Style;
                Row5.Height = new GridLength(3);

                //
                // Move eula to the top 
                //
                mAosAdjust = 33;
                // Window shrinks by the 33-pixel AOS offset, and the radio handlers later subtract
                // the same offset from their heights.
                Height -= mAosAdjust;
                // EULA caption font is 12 in WinPE and 14 otherwise.
                tbEula2.FontSize = (mBackupConfig.ConfigWinPE == true) ? 12 : 14;

                imgLogo.Margin = new Thickness(-4, 10, 0, 0);
                tbCompany.Margin = new Thickness(-28, 48, 0, 0);

                tbEula1.Margin = new Thickness(0, 10, 0, 0);
                tbEula2.Margin = new Thickness(0, 10, 55, 0);
                tbEula1.FontSize = 20;
            }

            // If we have received a request to transfer pre-activated licenses, we need to pre-activate the dialog
            if ((mBackupConfig.ConfigTransferPreactivated == true) && (mActivateTrial == false))
            {
                // Transfer-preactivated mode: the five boxes get fixed values and are disabled so
                // the user cannot change them; this is skipped when mActivateTrial is set, leaving
                // the boxes empty.
                tbActivation.Visibility = Visibility.Visible;
                autoActivationCode1.Text = "JNLRS";
                autoActivationCode2.Text = "TSLEA";
                autoActivationCode3.Text = "WHWRN";
                autoActivationCode4.Text = "705E8";
                autoActivationCode5.Text = "00001";
                autoActivationCode1.IsEnabled = false;
                autoActivationCode2.IsEnabled = false;
                autoActivationCode3.IsEnabled = false;
                autoActivationCode4.IsEnabled = false;
                autoActivationCode5.IsEnabled = false;
                tbActivateText.Text = LicStrings.PreactivateCaption;
            }

            // Binding source for the window's localized text.
            LanguageTextBlockSetter textSetter = new LanguageTextBlockSetter();
            DataContext = textSetter;

            //
            // Read in the Eula
            //
            string file_extension = (mBackupConfig.ConfigWinPE == true) ? ".txt" : ".rtf";
            // The extension matches the load format below: plain text (.txt) under WinPE, RTF
            // (.rtf) otherwise.
            string OemPath = String.Empty;
            // The AOS skin reads the EULA from the ja-JP subfolder of the app path; other skins
            // read it from the app path itself.
            if (SkinSettingsAccess.IsAosUi)
            {
                OemPath = Logging.GetAppPath(true) + "\\ja-JP\\Eula" + file_extension;
            }
            else
            {
                OemPath = Logging.GetAppPath(true) + "\\Eula" + file_extension;
            }

            // The trial button is hidden in any of these modes: trial activation launch, cloning,
            // WinPE, transfer-preactivated, the CMS skin, or the site-license flag.
            if (mActivateTrial == true || mBackupConfig.ConfigCloningSoftware || mBackupConfig.ConfigWinPE || mBackupConfig.ConfigTransferPreactivated || SkinSettingsAccess.IsCmsUi || BackupUtilities.SiteLicenseConfig.Instance.IsLicensedToZentevik)
                btnTrial.Visibility = Visibility.Collapsed;

            mSetupLog.LogText("MainWindow: Eula file path=" + OemPath);
            // A missing EULA file only leaves the text box empty; the path is logged just above.
            if (Alphaleonis.Win32.Filesystem.File.Exists(OemPath) == true)
            {
                try
                {
                    mSetupLog.LogText("MainWindow: Eula file size=" + new Alphaleonis.Win32.Filesystem.FileInfo(OemPath).Length.ToString("n0"));
                    // The range covers the whole document, so Load replaces any existing content
                    // instead of inserting into it.
                    TextRange range = new TextRange(richTextBox1.Document.ContentStart, richTextBox1.Document.ContentEnd);
                    FileStream fStream = new FileStream(OemPath, FileMode.Open, FileAccess.Read);
                    // The format passed to Load must match the file type chosen by file_extension,
                    // since RTF markup read as text would appear as raw tags.
                    if (mBackupConfig.ConfigWinPE)
                        range.Load(fStream, DataFormats.Text);
                    else
                        range.Load(fStream, DataFormats.Rtf);
                    fStream.Close();

                    // A second range over the freshly loaded content sets a single font family on
                    // the whole EULA after loading.
                    TextRange textRange = new TextRange(this.richTextBox1.Document.ContentStart, this.richTextBox1.Document.ContentEnd);
                    textRange.ApplyPropertyValue(Inline.FontFamilyProperty, "Segoe UI");
                }
                catch (Exception exc)
                {
                    // Load or read errors are only logged; the window still opens with whatever
                    // text the box holds.
                    mSetupLog.LogError("MainWindow: Exception error=" + exc.Message);
                }
            }

            // Only the first box gets the paste handler, so a full dashed code has to be pasted
            // there to spread across all five boxes.
            DataObject.AddPastingHandler(autoActivationCode1, OnPaste);
        }

        //
        // If we are pasting the activation code, fill in the 5 boxes
        //
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                // Takes the clipboard's Unicode text and, if it splits on '-' into exactly five
                // parts, writes one part into each box, e.g. "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE"; the
                // parts are neither trimmed nor length-checked here.
                string text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
                if (String.IsNullOrEmpty(text))
                    return;

                string[] codes = text.Split('-');
                // Any other count of parts, or empty or non-text data, returns without touching
                // the boxes and lets the normal paste run.
                if (codes.Length != 5)
                    return;

                autoActivationCode1.Text = codes[0];
                autoActivationCode2.Text = codes[1];
                autoActivationCode3.Text = codes[2];
                autoActivationCode4.Text = codes[3];
                autoActivationCode5.Text = codes[4];
                // Moves focus to Next once all five boxes have been filled from the paste.
                btnNext.Focus();
            }
            catch (Exception)
            {
            }
        }

        //
        // Cancel button was pressed - hide and exit
        //
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Hides the window first, then ends the process with exit code 0, unlike the 1 used by
            // the other exits in this class.
            Hide();

            // Cancel and exit
            mSetupLog.LogText("Close_Click: Installation cancelled");
            Environment.Exit(0);
        }

        /// <summary>
        /// Next handler: disables Next so it cannot be clicked twice, shows a wait cursor, and
        /// defers the real work by one second to a timer.
        /// </summary>
        void btnEulaNext_Click(object sender, RoutedEventArgs e)
        {
            btnNext.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            // This condition matches the one that guards the subscription check in
            // btnEulaNext_Click2, so the waiting text appears only when that check will actually
            // run.
            if ((SkinSettingsAccess.IsCbsUi == true) && (BackupUtilities.SiteLicenseConfig.Instance.IsLicensedToZentevik == false) && (mBackupConfig.ConfigWinPE == false) && (mBackupConfig.ConfigFlashInstallerSoftware == false) && (mBackupConfig.ConfigTransferPreactivated == false) && (mUserSelTrial == false))
            {
                gbActivate.Visibility = Visibility.Hidden;
                tbAntivirus.Text = "Activating license... please wait";
            }
            // A new timer is made on each click; Next is already disabled, so normally only one is
            // pending at a time.
            timer2 = new DispatcherTimer();
            timer2.Interval = TimeSpan.FromSeconds(1);
            timer2.Tick += btnEulaNext_Click2;
            timer2.Start();

            mSetupLog.LogText("btnEulaNext_Click: btnEulaNext_Click2 launched");
        }

        //
        // Activate any licenses - if any fail activation, display the error and exit
        //
        void btnEulaNext_Click2(Object sender, EventArgs e)
        {
            // Activates the entered code for the current skin, removes the stored trial on
            // success, optionally copies the app folder, then moves on through EulaNext. The
            // finally block always clears the wait cursor.
            try
            {
                // Stopping at once makes this handler run only once per click.
                timer2.Stop();
                // The CBS, CYB and WLF skins use the subscription check and return from here, so
                // they never reach the CMS activation or the secure-boot folder copy below.
                if ((SkinSettingsAccess.IsCbsUi) || (SkinSettingsAccess.IsCybUi) || (SkinSettingsAccess.IsWlfUi))
                {
                    // CBS/CYB/WLF ACTIVATION
                    if ((BackupUtilities.SiteLicenseConfig.Instance.IsLicensedToZentevik == false) && (mBackupConfig.ConfigWinPE == false) && (mBackupConfig.ConfigFlashInstallerSoftware == false) && (mBackupConfig.ConfigTransferPreactivated == false) && (mUserSelTrial == false))
                    {
                        // Check subscription
                        string code = autoActivationCode1.Text + "-" + autoActivationCode2.Text + "-" + autoActivationCode3.Text + "-" + autoActivationCode4.Text + "-" + autoActivationCode5.Text;
                        // The five boxes are joined with dashes, e.g.
                        // "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", before the subscription lookup.
                        CheckSubscription cs = new CheckSubscription();
                        InstallStatus iStatus = cs.IsValidSubscription(code);
                        tbAntivirus.Text = "";
                        // Three statuses count as success: OK, added, and count incremented; every
                        // other status shows an error.
                        if ((iStatus != InstallStatus.INSTALL_STATUS_OK) && (iStatus != InstallStatus.INSTALL_STATUS_ADDED_SUCCESSFULLY) && (iStatus != InstallStatus.INSTALL_STATUS_COUNT_INCREMENTED_SUCCESSFULLY))
                        {
                            // Didnt activate
                            Mouse.OverrideCursor = null;
                            String sError = String.Empty;
                            // Only count-exceeded and key-verify errors get their own message; any
                            // other failing status gets the generic order-number message.
                            if (iStatus == InstallStatus.INSTALL_STATUS_COUNT_EXCEEDED)
                                sError = "Subscription installation count exceeded.\r\n\r\nIf you think this is incorrect, please contact support.";
                            else if (iStatus == InstallStatus.INSTALL_STATUS_KEY_VERIFY_ERROR)
                                sError = "Subscription verification failed.\r\n\r\nError occurred validating your license key.\r\nPlease try again.";
                            else
                                sError = "Subscription verification failed.\r\n\r\nPlease check your order number and re-enter it. If you are entering the number\r\ncorrectly and still recieving this error, please contact support.";

                            new PopupDialog(SkinSettingsAccess.ProductName, sError, false, true).ShowDialog();
                            // An exceeded install count hides the window and exits with code 1;
                            // any other failure shows the code group again and re-enables Next so
                            // the user can retry.
                            if (iStatus == InstallStatus.INSTALL_STATUS_COUNT_EXCEEDED)
                            {
                                Hide();
                                Environment.Exit(1);
                                return;
                            }
                            else
                            {
                                gbActivate.Visibility = Visibility.Visible;
                                btnNext.IsEnabled = true;
                                return;
                            }
                        }
                        else
                        {
                            // Remove any trial string on disk
                            SoftwareTrial.RemoveTrial();
                        }
                    }
                    else if (mBackupConfig.ConfigTransferPreactivated == true)
                    {
                        // Remove any trial string on disk
                        SoftwareTrial.RemoveTrial();
                    }

                    // Move next
                    EulaNext();
                    // Returning here keeps these skins out of the normal activation path below.
                    return;
                }

                //
                // Normal license activation
                //
                if ((BackupUtilities.SiteLicenseConfig.Instance.SiteLicenseEnabled == false) && (mBackupConfig.IsAosUi == false) && (mBackupConfig.ConfigWinPE == false) && (mBackupConfig.ConfigFlashInstallerSoftware == false) && (mBackupConfig.ConfigTransferPreactivated == false) && (Logging.IsDebuggingActive == false) && (mUserSelTrial == false))
                {
                    // The CMS activation runs only when no site license, no AOS, WinPE, flash
                    // installer, transfer-preactivated, debug logging or trial selection applies.
                    // GetLicenseCode fills mPublisherCode.Code on the shared config before
                    // ActivateCms sends the code with mPublisherCode's MacAddress and LicenseCode.
                    string code = autoActivationCode1.Text + "-" + autoActivationCode2.Text + "-" + autoActivationCode3.Text + "-" + autoActivationCode4.Text + "-" + autoActivationCode5.Text;
                    GetLicenseCode();

                    // On failure ActivateCms has already shown its message, so this returns and
                    // the finally block clears the cursor.
                    if (ActivateCms(code) == false)
                        return;

                    // Remove any trial string on disk
                    SoftwareTrial.RemoveTrial();
                }
                else if (mBackupConfig.ConfigTransferPreactivated == true)
                {
                    // Remove any trial string on disk
                    SoftwareTrial.RemoveTrial();
                }

                // Copy the application folder over
                if (mBackupConfig.ConfigSecureBootSoftware)
                {
                    // Secure-boot build: copies the running app folder into Program Files under
                    // the company and product names from the assembly attributes, taking the first
                    // attribute of each kind.
                    object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                    string publisher = ((AssemblyCompanyAttribute)attributes[0]).Company;

                    attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                    string product = ((AssemblyProductAttribute)attributes[0]).Product;

                    string tempPath = BackupUtilities.Shared.GetSpecialFolderPath.GetProgramFilesFolder() + "\\" + publisher + "\\" + product;
                    string opath = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // A folder ending in x64 is trimmed back to its parent, e.g. "C:\Setup\x64"
                    // becomes "C:\Setup", so the whole tree including the x64 subfolder is copied.
                    opath = (opath.EndsWith("x64") == true) ? opath.Replace("\\x64", "") : opath;

                    // An existing target is deleted first so files from an earlier copy do not
                    // remain mixed with the new ones.
                    if (Alphaleonis.Win32.Filesystem.Directory.Exists(tempPath))
                        BackupUtilities.BackupUtil.DelTree(tempPath);
                    BackupUtilities.BackupUtil.CopyDirectoryTree(opath + "\\", tempPath + "\\");
                }

                // Move next
                EulaNext();
                mSetupLog.LogText("btnEulaNext_Click2: EulaNext launched");
            }
            catch (Exception exc)
            {
                // Any exception from activation, copying or EulaNext is logged and the window
                // stays open.
                mSetupLog.LogError("btnEulaNext_Click2: Exception error=" + exc.Message);
            }
            finally
            {
                // Runs on every path, including the early returns after a failed activation.
                Mouse.OverrideCursor = null;
            }
        }

        //
        // Activate the code at the web license service. Return false if the activation failed
        //
        bool ActivateCbs(string code)
        {
            // Sends an HTTP GET to the activation endpoint with the code appended to the URL and a
            // Basic Authorization header. It returns true whenever the request and the JSON parse
            // finish without throwing; any exception, including the WebException that GetResponse
            // raises for error status codes, shows the failure popup and returns false.
            try
            {
                // Parse the code
                WebRequest request = WebRequest.Create("https://activation.example/wp-json/lmfwc/v2/licenses/activate/" + code);
                String usernpass = "YOUR_CONSUMER_KEY" + ":" + "YOUR_CONSUMER_SECRET";
                // Basic authentication sends "user:password" as base64; the bytes come from
                // Encoding.Default, the system's ANSI code page.
                String encodedusernpass = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(usernpass));
                request.Headers["Authorization"] = "Basic " + encodedusernpass;
                var response = request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string fromServer = reader.ReadToEnd();

                // Response from the server
                ActivateResponse activate_response = JsonConvert.DeserializeObject<ActivateResponse>(fromServer);
            }
            catch (Exception)
            {
                Mouse.OverrideCursor = null;
                string sError = "Activation failed.\r\n\r\nPlease check your code and re-enter it. If you are entering the code\r\ncorrectly and still receiving this error, please contact support at:";
                new PopupDialog(SkinSettingsAccess.ProductName, sError, false, true).ShowDialog();
                return false;
            }

            return true;
        }

        //
        // Activate CMS. Return false if the activation failed
        //
        bool ActivateCms(string code)
        {
            // Calls the SOAP activation service with an auth entity, the dashed code and the
            // publisher MAC address and license code. Exceptions from the client are not caught
            // here and reach the catch in btnEulaNext_Click2.
            ActivationSoapClient client = new ActivationSoapClient();

            AuthEntity entity = new AuthEntity();
            entity.EntityID = "YOUR_ENTITY_ID";
            entity.EntityKey = "YOUR_ENTITY_KEY";
            ActivationResponse response = client.Activate(entity, code, mBackupConfig.mPublisherCode.MacAddress, mBackupConfig.mPublisherCode.LicenseCode);
            // A false result with message "FAILED" shows the retry text and returns false; any
            // other message is taken as an exceeded activation count and exits with code 1.
            if (response.Result == false)
            {
                String sError = String.Empty;
                Mouse.OverrideCursor = null;
                if (response.Message == "FAILED")
                {
                    sError = "Activation failed.\r\n\r\nPlease check your code and re-enter it. If you are entering the code\r\ncorrectly and still recieving this error, please contact support at:";
                    new PopupDialog(SkinSettingsAccess.ProductName, sError, false, true).ShowDialog();
                }
                else
                {
                    sError = "Activation count exceeds limit for this PC.";
                    new PopupDialog(SkinSettingsAccess.ProductName, sError).ShowDialog();

                    // Exit
                    Environment.Exit(1);
                }
                return false;
            }

            return true;
        }

        //
        // Compute the license code (mPublisherCode.Code) from the oem code, feature set and build version
        //
        void GetLicenseCode()
        {
            Mouse.OverrideCursor = null;

            //
            // Fill in oem code
            //
            if (SkinSettingsAccess.IsCbsUi)
                mBackupConfig.mPublisherCode.Code = 1;
            else if (SkinSettingsAccess.IsCmsUi)
                mBackupConfig.mPublisherCode.Code = 2;
            else if (SkinSettingsAccess.IsAosUi)
                mBackupConfig.mPublisherCode.Code = 3;
            else
                mBackupConfig.mPublisherCode.Code = 0;

            //
            // Fill in feature set
            //
            if (mBackupConfig.ConfigExpressSoftware)
                mBackupConfig.mPublisherCode.Code |= 0x00010000;
            else if (mBackupConfig.ConfigCloningSoftware)
                mBackupConfig.mPublisherCode.Code |= 0x00020000;
            else if (mBackupConfig.ConfigProfessionalSoftware)
                mBackupConfig.mPublisherCode.Code |= 0x00030000;
            else if (mBackupConfig.ConfigExecutiveSoftware)
                mBackupConfig.mPublisherCode.Code |= 0x00040000;
            else if (mBackupConfig.ConfigSurvivalSoftware)
                mBackupConfig.mPublisherCode.Code |= 0x00050000;

            //
            // Get build version and pack it
            //
            string version = ((AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute), false)).Version;
            mSetupLog.LogError("GetLicenseCode: Assembly file version=" + version);

            ulong major = Convert.ToUInt64(version.Substring(0, version.IndexOf('.')));
            version = version.Substring(version.IndexOf('.') + 1);

            ulong minor = Convert.ToUInt64(version.Substring(0, version.IndexOf('.')));
            version = version.Substring(version.IndexOf('.') + 1);

            ulong revision = Convert.ToUInt64(version.Substring(0, version.IndexOf('.')));
            version = version.Substring(version.IndexOf('.') + 1);

            ulong build = Convert.ToUInt64(version);

            // The fields stay separate only while build is below 256 and revision and minor are
            // below 4096; larger values overlap the next field.
            mBackupConfig.mPublisherCode.Code |= (build << 24); // Build number
            mBackupConfig.mPublisherCode.Code |= (revision << 32); // Revision number
            mBackupConfig.mPublisherCode.Code |= (minor << 44); // minor number
            mBackupConfig.mPublisherCode.Code |= (major << 56); // Major number
        }

        /// <summary>
        /// Marks the activation code as entered on the shared config. Unless this is a
        /// trial-activation launch, it hides the code group, shows the antivirus text outside WinPE
        /// and starts a 100 ms timer into EulaNextInternal.
        /// </summary>
        void EulaNext()
        {
            mBackupConfig.IsActivationCodeEntered = true;

            if (mActivateTrial == false)
            {
                gbActivate.Visibility = Visibility.Hidden;
                if (mBackupConfig.ConfigWinPE == false)
                    tbAntivirus.Text = LicStrings.Text_Defender;
                timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(100);
                timer.Tick += EulaNextInternal;
                timer.Start();
                mSetupLog.LogText("EulaNext: Thread launched");
            }
        }

        /// <summary>
        /// Hides the window, sets antivirus exclusions, copies the VHD list, starts the backup
        /// server and monitor, waits for the device list, starts the settings or flash-installer
        /// app and then always exits the process with code 1, on success or after a logged
        /// exception.
        /// </summary>
        void EulaNextInternal(Object sender, EventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // Get application folder path
                string entryAssemblyFolder = Assembly.GetEntryAssembly().Location;
                // The folder gets a trailing backslash; on a 64-bit OS, when it has no "x64" in it
                // and an x64 subfolder exists, that subfolder is used, e.g. "C:\App\" becomes
                // "C:\App\x64\".
                entryAssemblyFolder = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(entryAssemblyFolder) + "\\";
                if (Environment.Is64BitOperatingSystem && !entryAssemblyFolder.Contains("\\x64\\") && entryAssemblyFolder.IndexOf("x64") == -1 && System.IO.Directory.Exists(entryAssemblyFolder + "x64"))
                    entryAssemblyFolder += "x64\\";
                mSetupLog.LogText("EulaNextInternal: Application folder=" + entryAssemblyFolder);

                if (mBackupConfig.ConfigWinPE == false)
                {
                    // Exclusions are added outside WinPE unless the licenses are being transferred
                    // preactivated.
                    if (mBackupConfig.ConfigTransferPreactivated == false)
                        BackupUtilities.BackupUtil.UpdateAntivirusExclusions(true);

                    try
                    {
                        // Copies the VHD list from the root of the first drive that has one into
                        // the executing assembly's folder and stops after the first match; errors
                        // are logged and setup goes on.
                        foreach (Alphaleonis.Win32.Filesystem.DriveInfo info in Alphaleonis.Win32.Filesystem.DriveInfo.GetDrives())
                        {
                            if (Alphaleonis.Win32.Filesystem.File.Exists(info.Name + Logging.mVhdListName))
                            {
                                Alphaleonis.Win32.Filesystem.File.Copy(info.Name + Logging.mVhdListName, Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + Logging.mVhdListName);
                                break;
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        mSetupLog.LogError("EulaNextInternal: Load VHD list exception error=" + exc.Message);
                    }
                }

                // Hide License Agreement dialog
                mSetupLog.LogText("EulaNextInternal: Hide License Agreement app");
                this.Hide();

                string backupServerPath = entryAssemblyFolder + "BackupServer.exe";
                string deviceListPath = GetDevListPath();
                // The flash-installer build launches FlashDriveInstaller.exe instead of
                // BackupSettings.exe from the same folder.
                string backupSettingsPath = entryAssemblyFolder + ((mBackupConfig.ConfigFlashInstallerSoftware == true) ? "FlashDriveInstaller.exe" : "BackupSettings.exe");
                mSetupLog.LogText("EulaNextInternal: BackupServer path=" + backupServerPath);
                mSetupLog.LogText("EulaNextInternal: Device list path=" + deviceListPath);
                mSetupLog.LogText("EulaNextInternal: BackupSettings path=" + backupSettingsPath);

                //
                // Start the server - it generates the drive device list file on startup
                //
                if (mBackupConfig.ConfigWinPE == false)
                {
                    // Show wait message while we add exclusions
                    ProcessStartInfo info = new ProcessStartInfo();
                    // Shows the message window with /AntiVirus and blocks this dispatcher thread
                    // until it exits.
                    info.FileName = "MessageWindow.exe";
                    info.Arguments = "/AntiVirus";
                    Process app = Process.Start(info);
                    app.WaitForExit();

                    // Kill server if already running
                    if (BackupUtilities.BackupUtil.KillProcessIfRunning("BackupServer", false) == true)
                        mSetupLog.LogText("EulaNextInternal: Server instance was killed prior to new server launch");

                    // Delete any existing dev list from a previous install
                    if (Alphaleonis.Win32.Filesystem.File.Exists(deviceListPath))
                        Alphaleonis.Win32.Filesystem.File.Delete(deviceListPath);
                }

                // The server is started hidden in every configuration, including WinPE.
                Process serverProcess = new Process();
                serverProcess.StartInfo.FileName = backupServerPath;
                serverProcess.StartInfo.WorkingDirectory = entryAssemblyFolder;
                serverProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                serverProcess.Start();
                mSetupLog.LogText("EulaNextInternal: BackupServer launched");

                //
                // Start the monitor
                //
                if ((mBackupConfig.ConfigCloningSoftware == false) && (mBackupConfig.ConfigWinPE == false))
                {
                    // The monitor is skipped for the cloning build and in WinPE, and it is started
                    // from GetAppPath(false) rather than from entryAssemblyFolder.
                    Process monitorProcess = new Process();
                    monitorProcess.StartInfo.FileName = Logging.GetAppPath(false) + "\\BackupMonitor.exe";
                    monitorProcess.StartInfo.WorkingDirectory = entryAssemblyFolder;
                    monitorProcess.Start();
                    mSetupLog.LogText("EulaNextInternal: BackupMonitor launched");
                }

                //
                // Wait three seconds for the device list file to show up
                // 
                int count = 12;
                // Polls at most 12 times at 250 ms, about 3 seconds, and stops early once the file
                // exists; the relative device-list path resolves against the current directory.
                // Setup continues even if the file never appears.
                while ((Alphaleonis.Win32.Filesystem.File.Exists(deviceListPath) == false) && (count-- != 0))
                    System.Threading.Thread.Sleep(250);
                Thread.Sleep(100);

                Process processTask = null;

                // Start settings app
                processTask = new Process();
                processTask.StartInfo.FileName = backupSettingsPath;
                processTask.StartInfo.WorkingDirectory = entryAssemblyFolder;
                processTask.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                // "/LicenseOK" is appended only if it is not already present and is passed along
                // with the slash arguments collected at startup.
                if (mArgumentList.LastIndexOf("/LicenseOK") == -1)
                    mArgumentList += " /LicenseOK";
                processTask.StartInfo.Arguments = mArgumentList;
                processTask.Start();
                mSetupLog.LogText("EulaNextInternal: BackupSettings launched");

                // Delete clone shortcut since it does not work
                if ((mBackupConfig.ConfigCloningSoftware == true) && (mBackupConfig.ConfigWinPE == false))
                    Alphaleonis.Win32.Filesystem.File.Delete((System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) + "\\" + SkinSettingsAccess.ProductName + ".lnk"));

                mSetupLog.LogText("EulaNextInternal: Application launch path=" + backupSettingsPath);

                Mouse.OverrideCursor = Cursors.Wait;
                // In WinPE and the cloning build this process waits for the settings app to close
                // before it deletes the temp file and exits.
                if ((mBackupConfig.ConfigWinPE == true) || (mBackupConfig.ConfigCloningSoftware == true))
                    processTask.WaitForExit();

                // Delete temp file
                if (mBackupConfig.ConfigWinPE == false)
                    Alphaleonis.Win32.Filesystem.File.Delete(entryAssemblyFolder + "\\TransferNetwork.exe", true);
            }
            catch (Exception exc)
            {
                mSetupLog.LogError("EulaNextInternal: Exception error=" + exc.Message);
            }

            // Exit code 1 is returned whether or not the launches succeeded.
            Environment.Exit(1);
        }

        /// <summary>
        /// Accept-option handler: re-enables trial, re-validates the code, and shows the code group
        /// with a taller window (480 minus the AOS offset) and a 75-pixel row 6.
        /// </summary>
        void radioButton1_Checked(object sender, RoutedEventArgs e)
        {
            btnTrial.IsEnabled = true;
            isValidActivationCode();

            // The null check skips the layout changes if this handler fires before the gbActivate
            // field has been set.
            if (gbActivate != null)
            {
                // For an existing trial or a preactivated transfer Next is enabled with no code,
                // except on a trial-activation launch.
                if ((SoftwareTrial.IsTrial == true) || (mBackupConfig.ConfigTransferPreactivated == true))
                {
                    if (mActivateTrial == false)
                        btnNext.IsEnabled = true;
                }
                this.Height = 480 - mAosAdjust;
                gridLicense.RowDefinitions[6].Height = new GridLength(75);
                gbActivate.Visibility = Visibility.Visible;
                autoActivationCode1.Focus();
            }
        }

        /// <summary>
        /// Decline-option handler: disables Next and trial, and shrinks the window to 403 minus the
        /// AOS offset with the code row collapsed to 0.
        /// </summary>
        void radioButton2_Checked(object sender, RoutedEventArgs e)
        {
            btnNext.IsEnabled = false;
            btnTrial.IsEnabled = false;

            if (gbActivate != null)
            {
                this.Height = 403 - mAosAdjust;
                gridLicense.RowDefinitions[6].Height = new GridLength(0);
                gbActivate.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Trial button: if the user chooses to buy, it opens the about-box web link and leaves the
        /// window open; otherwise it stores a trial code when none exists, hides the window and
        /// continues through EulaNext.
        /// </summary>
        void btnTrial_Click(object sender, RoutedEventArgs e)
        {
            mSetupLog.LogText("btnTrial_Click: Trial clicked");

            // WARN USER
            if (new PopupDialog(SkinSettingsAccess.ProductName, "A number of features are disabled when running in trial mode.\r\n\r\nWould you like to purchase a license key now?", true).ShowDialog() == true)
            {
                // Start browser
                string redirect = SkinSettingsAccess.resourceMap["StringAboutBoxWebLink"];
                Process.Start(redirect);
                return;
            }

            try
            {
                // Only set the trial code if none has been written yet
                if ((long)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "Privacy", -1L) == -1)
                {
                    // Pack today's date
                    ulong trial_code = 0;
                    DateTime todayStartDt = DateTime.Now;

                    // Layout: year offset in bits 0-3, month in bits 4-7 and day in bits 8-12;
                    // adding the value shifted left by 13 stores a second copy in bits 13-25,
                    // trial days go in from bit 26, and bits 31 and 32 hold the booted and
                    // limited-trial flags.
                    trial_code += Convert.ToUInt64(todayStartDt.Year) - 2020;
                    trial_code += (Convert.ToUInt64(todayStartDt.Month) << 4);
                    trial_code += (Convert.ToUInt64(todayStartDt.Day) << 8);
                    trial_code = (((trial_code << 13)) + trial_code);

                    trial_code += (SkinSettingsAccess.TrialDays << 26);
                    if (SoftwareTrial.HasBackupBootedDuringTrial == true)
                        trial_code |= 0x80000000;
                    if (SoftwareTrial.IsLimitedTrial == true)
                        trial_code |= 0x100000000;

                    // Write trial code to registry        
                    Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "Privacy", trial_code, Microsoft.Win32.RegistryValueKind.QWord);
                    // Refreshes the in-memory trial code from its stored source after the write.
                    SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
                }
            }
            catch (Exception exc)
            {
                mSetupLog.LogError("btnTrial_Click: Regisry exception error=" + exc.Message);
            }

            Hide();
            // mActivateTrial is always false here because the trial button is hidden when it is
            // set, so EulaNext goes on to launch the programs.
            EulaNext();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link's absolute URI through the shell and marks the event handled so the
            // window itself does not navigate.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        //
        // Enable auto logging if user opens up log
        //
        private void imgLicenseMouseDown(object sender, MouseEventArgs e)
        {
            // Turns on verbose logging in the shared config only if the user confirms the prompt.
            if (new PopupDialog(SkinSettingsAccess.ProductName, LicStrings.Eula_Logging, true).ShowDialog() == true)
            {
                BackupConfig.Instance.ConfigVerbosity = true;
                return;
            }
        }

        /// <summary>
        /// Enables Next only when all five boxes are filled to MaxLength and the skin or code
        /// prefix and suffix match the accepted set. It returns early, leaving Next as it is, for
        /// an existing trial or a preactivated transfer that is not a trial-activation launch.
        /// </summary>
        internal void isValidActivationCode()
        {
            try
            {
                if ((SoftwareTrial.IsTrial == true) || (mBackupConfig.ConfigTransferPreactivated == true))
                {
                    if (mActivateTrial == false)
                        return;
                }
            }
            catch (Exception exc)
            {
                mSetupLog.LogError("isValidActivationCode: Exception error=" + exc.Message);
            }

            // The middle three boxes are checked only for length; for AOS and ResDr only the first
            // and fifth parts are compared.
            if (autoActivationCode1.Text.Length == autoActivationCode1.MaxLength && autoActivationCode2.Text.Length == autoActivationCode2.MaxLength &&
                autoActivationCode3.Text.Length == autoActivationCode3.MaxLength && autoActivationCode4.Text.Length == autoActivationCode4.MaxLength &&
                autoActivationCode5.Text.Length == autoActivationCode5.MaxLength)
            {
                // Get build version and pack it
                string version = Assembly.GetEntryAssembly().GetName().Version.ToString();

                if (version.IndexOf('.') == 2)
                {
                    ulong major1 = Convert.ToUInt32(version.Substring(0, 1));
                    version = version.Remove(0, 1);
                }
                ulong major = Convert.ToUInt32(version.Substring(0, 1));
                version = version.Remove(0, 2);

                if (version.IndexOf('.') == 2)
                {
                    version = version.Remove(0, 1);
                }
                ulong minor = Convert.ToUInt32(version.Substring(0, 1));
                version = version.Remove(0, 2);

                if (version.IndexOf('.') == 2)
                {
                    ulong rev1 = Convert.ToUInt32(version.Substring(0, 1));
                    version = version.Remove(0, 1);
                }
                ulong rev = Convert.ToUInt32(version.Substring(0, 1));

                // The AOS skin accepts only two fixed pairs of first and fifth parts.
                if (SkinSettingsAccess.IsAosUi)
                {
                    string s1part1 = "AOS13";
                    string s1part5 = "02051";
                    string s2part1 = "BUF15";
                    string s2part5 = "15138";

                    if ((autoActivationCode1.Text.Equals(s1part1) && (autoActivationCode5.Text.Equals(s1part5))) ||
                        (autoActivationCode1.Text.Equals(s2part1) && (autoActivationCode5.Text.Equals(s2part5))))
                        btnNext.IsEnabled = true;
                }
                else
                {
                    // CMS, MyRs, CYB and WLF accept any full-length code; ResDr needs a fixed
                    // first and fifth part; any other skin keeps Next disabled.
                    bool IsCmsUi = (SkinSettingsAccess.IsCmsUi == true) ? true : false;
                    bool IsResDr = ((SkinSettingsAccess.IsResDrUi == true) && ((autoActivationCode1.Text.Equals("RESPR")) && (autoActivationCode5.Text.Equals("31043")))) ? true : false;
                    bool IsMyRS = (SkinSettingsAccess.IsMyRsUi == true) ? true : false;
                    bool IsCYB = (SkinSettingsAccess.IsCybUi == true) ? true : false;
                    bool IsWLF = (SkinSettingsAccess.IsWlfUi == true) ? true : false;

                    if (IsCmsUi || IsResDr || IsMyRS || IsCYB || IsWLF)
                        btnNext.IsEnabled = true;
                    else
                        btnNext.IsEnabled = false;
                }
            }
            else
            {
                btnNext.IsEnabled = false;
            }

            // We enabled this button, this is not a wrong code attempt
            if (btnNext.IsEnabled == true)
                mUserSelTrial = false;
        }

        /// <summary>
        /// Returns a device-list path relative to the current directory, under .\x64 on a 64-bit OS
        /// when that folder exists, otherwise directly under the current directory.
        /// </summary>
        public static string GetDevListPath()
        {
            string deviceListPath = ".\\" + Logging.mDeviceListName;
            if (Environment.Is64BitOperatingSystem && System.IO.Directory.Exists(".\\x64"))
                deviceListPath = ".\\x64\\" + Logging.mDeviceListName;
            return deviceListPath;
        }

        private void autoOrderNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Order-number entry enables Next at four or more characters, with no other check
            // here.
            btnNext.IsEnabled = (autoOrderNumber.Text.Length >= 4);
        }
    }
}
