/*
 * Checks a web server for a newer build of the product, downloads its release notes and installer,
 * and offers to run the installer. All network work runs synchronously in the MainWindow
 * constructor. It fetches the update descriptor, and ReadUpdateXml compares its version with the
 * running assembly's. When the version is newer, the release notes and installer are saved under
 * the publisher folder from Logging. With /NoUI, or when nothing newer was found, the constructor
 * exits the process, so the window is built only when an update is shown. btnInstall_Click then
 * closes the product's other processes if the user allows it, starts the saved installer and
 * exits.
 */
using Shared;
using BackupOptions;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml;
using Process = System.Diagnostics.Process;
using Resources = Updater.Properties.Resources;
using BackupUtilities;
using Updater.Resources;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace Updater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A static logger shared by every method here, writing to the log selected by
        /// Logging.LogFile.Updater.
        /// </summary>
        public static Logging mLog = new Logging(Logging.LogFile.Updater);

        /// <summary>
        /// Returns true only if the network is reported available, any old file at destinationPath
        /// was removed, and the response body was written to a newly created file. Every failure,
        /// including HTTP error statuses thrown by GetStreamAsync, is logged and returned as false,
        /// never thrown. The bytes are saved exactly as received; nothing is unpacked here.
        /// </summary>
        public async Task<bool> Download(string requestUri, string destinationPath)
        {
            try
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    if (RemoveFile(destinationPath))
                    {
                        HttpClient httpClient = new HttpClient();
                        // ConfigureAwait(false) lets the continuation run on a pool thread. The
                        // constructor blocks the UI thread with GetResult, so resuming on that
                        // thread would deadlock.
                        using (Stream stream = await httpClient.GetStreamAsync(requestUri).ConfigureAwait(false))
                        {
                            // CreateNew throws if the file already exists, which RemoveFile has
                            // just ruled out. Such an exception would land in the catch below and
                            // yield false.
                            using (FileStream fileStream = new FileStream(destinationPath, FileMode.CreateNew))
                                await stream.CopyToAsync(fileStream);
                        }
                        return File.Exists(destinationPath);
                    }
                    return false;
                }
                else
                {
                    mLog.LogError("Download: " + destinationPath + " -> No internet connection!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("Download: Error=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// These are base names without an extension. The server copies end in .zip, the local XML
        /// and release notes use .xml and .rtf, and the local installer is named after the version
        /// instead.
        /// </summary>
        public readonly string UPDATE_XML_FILENAME = "Update";
        public readonly string INSTALLER_FILENAME = "install";
        public readonly string RELEASE_NOTES_FILENAME = "ReleaseNotes";

        /// <summary>
        /// mVersion holds the version text from the descriptor. It names both the installer's URL
        /// folder and the local installer file, and it stays empty until ReadUpdateXml reads a
        /// version element.
        /// </summary>
        private string mVersion = string.Empty;
        private string mCurrentVersion = string.Empty;
        /// <summary>
        /// Set by /NoUI, and also forced on when no update was found, which sends the constructor
        /// into its early exit.
        /// </summary>
        private bool mNoUi = false;
        private bool mUpdateNeeded = false;

        public MainWindow()
        {
            // Clears leftovers of an earlier run before any new file is fetched.
            DeleteDownloads();
            mCurrentVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                // Matching is exact and case-sensitive, so "/noui" is not recognised. The first
                // argument is the executable path and never matches.
                if (arg == "/NoUI")
                {
                    mNoUi = true;
                }
            }

            // Loaded here, ahead of the first use of SkinSettingsAccess values below.
            SkinSettingsAccess.ReadSettings();

            string updatedDate = string.Empty;
            // Example: with the professional flag off, a ProductAppName of "Data Guard" and a
            // ProductLevel of "Home Plus" give the folder "DataGuard/HomePlus/". With the flag on,
            // the level part is always "Standard".
            string subFolder = BackupConfig.Instance.ConfigProfessionalSoftware ? "Standard" : SkinSettingsAccess.ProductLevel.Replace(" ", "");
            string ftpPath = SkinSettingsAccess.ProductAppName.Replace(" ", "") + "/" + subFolder + "/";
            string baseUri = "https://updates.example/wp-content/uploads/SoftwareUpdate/";
            string targetUri = baseUri + ftpPath + UPDATE_XML_FILENAME + ".zip";
            mLog.LogText("MainWindow: Update XML file path = " + targetUri);
            // Blocks on the async download. A failure here leaves mUpdateNeeded false, so the
            // no-update path below runs.
            if (Download(targetUri, Logging.GetPublisherPath() + "\\" + Logging.mUpdateXmlName).GetAwaiter().GetResult())
            {
                // Only a successful read can set mUpdateNeeded. The ref arguments also fill
                // mVersion and updatedDate for the URLs and labels.
                if (ReadUpdateXml(ref mVersion, ref updatedDate, ref mUpdateNeeded))
                {
                    if (mUpdateNeeded)
                    {
                        targetUri = baseUri + ftpPath + mVersion + "/" + RELEASE_NOTES_FILENAME + ".zip";
                        mLog.LogText("MainWindow: Release notes file path = " + targetUri);
                        // A failed release-notes download is reported but does not stop the
                        // installer step; ReadReleaseNotes later simply finds no file.
                        if (!Download(targetUri, Logging.GetPublisherPath() + "\\" + RELEASE_NOTES_FILENAME + ".rtf").GetAwaiter().GetResult())
                        {
                            mLog.LogText("MainWindow: " + UpdaterStrings.Error_DownloadFailed + " -> " + targetUri);
                            PopupDialog popupDialog = new PopupDialog(SkinSettingsAccess.ProductName, UpdaterStrings.Error_DownloadFailed, false);
                            popupDialog.ShowDialog();
                        }
                        targetUri = baseUri + ftpPath + mVersion + "/" + INSTALLER_FILENAME + ".zip";
                        mLog.LogText("MainWindow: Installer file path = " + targetUri);
                        // The && short-circuits, so an installer already saved under this
                        // version's name is reused without downloading. A failed download still
                        // leaves mUpdateNeeded true, and btnInstall_Click later reports the
                        // missing file.
                        if (!File.Exists(Logging.GetPublisherPath() + "\\" + mVersion + ".exe") && !Download(targetUri, Logging.GetPublisherPath() + "\\" + mVersion + ".exe").GetAwaiter().GetResult())
                        {
                            mLog.LogText("MainWindow: " + UpdaterStrings.Error_DownloadFailed + " -> " + targetUri);
                            PopupDialog popupDialog = new PopupDialog(SkinSettingsAccess.ProductName, UpdaterStrings.Error_DownloadFailed, false);
                            popupDialog.ShowDialog();
                        }
                    }
                }
            }

            // In UI mode, a negative result is reported as no updates, including a failed
            // descriptor download or parse. mNoUi is then forced on so the next block exits.
            if (!mNoUi && !mUpdateNeeded)
            {
                PopupDialog popupDialog = new PopupDialog(SkinSettingsAccess.ProductName, "No updates were found.", false);
                popupDialog.ShowDialog();
                mNoUi = true;
            }

            if (mNoUi)
            {
                DeleteDownloads();
                // The exit code tells a caller the outcome: 1 when a newer version was found, 0
                // otherwise.
                Environment.Exit(mUpdateNeeded ? 1 : 0);
                return;
            }

            // XAML controls exist only from here on, so every access to tb*, btn* and rtb*
            // controls must stay after this call.
            InitializeComponent();

            tbProduct.Text = SkinSettingsAccess.ProductName;
            if (mUpdateNeeded)
            {
                // The "@" in the localized text is a placeholder replaced by the application name.
                tbAvailable.Text = UpdaterStrings.Updater_NewVersion.Replace("@", SkinSettingsAccess.ProductAppName);
                tbNewVersion.Text = mVersion + " (" + updatedDate + ")";
                tbOldVersion.Text = mCurrentVersion;
                mLog.LogText("MainWindow: Update Version=" + tbAvailable.Text);
                mLog.LogText("MainWindow: Current Verion=" + mCurrentVersion);
                ReadReleaseNotes();
            }
            else
            {
                mLog.LogText("MainWindow: " + UpdaterStrings.Msg_NoUpdatesAvailable);
                btnInstall.Visibility = Visibility.Collapsed;
                tbAvailable.Text = UpdaterStrings.Msg_NoUpdatesAvailable;
                tbAvailable.HorizontalAlignment = HorizontalAlignment.Center;
                tbVersion1.Visibility = Visibility.Hidden;
                tbVersion2.Visibility = Visibility.Hidden;
                tbVersion3.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Removes the local update XML, the release notes and the installer named after mVersion.
        /// File.Delete ignores missing files, and all three deletes share one try, so the first one
        /// that throws skips the rest and is only logged.
        /// </summary>
        private void DeleteDownloads()
        {
            try
            {
                File.Delete(Logging.GetPublisherPath() + "\\" + UPDATE_XML_FILENAME + ".xml");
                File.Delete(Logging.GetPublisherPath() + "\\" + RELEASE_NOTES_FILENAME + ".rtf");
                File.Delete(Logging.GetPublisherPath() + "\\" + mVersion + ".exe");
                mLog.LogText("MainWindow: Old update files were removed");
            }
            catch (Exception ex)
            {
                mLog.LogError("DeleteDownloads: Error=" + ex.Message);
            }
        }

        /// <summary>
        /// Lets the user drag the window by pressing the left button anywhere on it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        /// <summary>
        /// Returns true if the file was absent or was deleted, and false only when deleting an
        /// existing file threw.
        /// </summary>
        private bool RemoveFile(string filePath)
        {
            bool bOk = true;
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                    mLog.LogText("RemoveFile: File removed=" + filePath);
                }
                catch (Exception ex)
                {
                    bOk = false;
                    mLog.LogError("RemoveFile: Error removing update XML=" + ex.Message);
                }
            }
            return bOk;
        }

        /// <summary>
        /// Reads the &lt;version&gt; and &lt;date&gt; children of the root in the file at
        /// Logging.GetUpdateXmlPath(). Sets downloadNeeded when that version is newer than the
        /// running one. Returns false if the file is missing or on any error, and on an error also
        /// deletes the file.
        /// </summary>
        private bool ReadUpdateXml(ref string version, ref string date, ref bool downloadNeeded)
        {
            try
            {
                if (!File.Exists(Logging.GetUpdateXmlPath()))
                {
                    return false;
                }

                XmlTextReader textReader = null;

                //Read the XML file
                using (textReader = new XmlTextReader(Logging.GetUpdateXmlPath()))
                {
                    // Ignore whitespace and do not resolve external entities.
                    textReader.WhitespaceHandling = WhitespaceHandling.None;
                    // DTDs are ignored, and neither the reader nor the document has a resolver, so
                    // nothing outside the file is fetched during parsing.
                    textReader.DtdProcessing = DtdProcessing.Ignore;
                    textReader.XmlResolver = null;
                    //Read off the first few syntax nodes until you get XML
                    textReader.MoveToContent();

                    //Create an XML document object
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.XmlResolver = null;

                    //Load the XML document from the specified file
                    xmldoc.Load(textReader);

                    //Get the root element of the document
                    XmlElement root = xmldoc.DocumentElement;
                    if (root != null)
                    {
                        // If a <version> or <date> child is missing, the indexer returns null and
                        // InnerXml throws, which the catch below handles.
                        version = root["version"].InnerXml.ToString();
                        date = root["date"].InnerXml.ToString();
                    }
                }
                Version newVersion = new Version(version);
                Version currentVersion = new Version(mCurrentVersion);
                mLog.LogText("ReadUpdateXml: Current version = " + currentVersion.ToString());
                mLog.LogText("ReadUpdateXml: New version     = " + newVersion.ToString());
                // Equal or older versions give false, so reinstalling the same build is never
                // offered.
                bool updateNeeded = newVersion > currentVersion;
                downloadNeeded = updateNeeded;
                return true;
            }
            catch (Exception)
            {
                File.Delete(Logging.GetUpdateXmlPath());
            }
            return false;
        }

        /// <summary>
        /// Loads the saved RTF into rtbReleaseNotes, then applies Segoe UI to the whole document,
        /// replacing any fonts the RTF set. A missing file leaves the box empty, and load errors
        /// are only logged.
        /// </summary>
        private void ReadReleaseNotes()
        {
            string releaseNotesPath = Logging.GetPublisherPath() + "\\" + RELEASE_NOTES_FILENAME + ".rtf";
            mLog.LogText("ReadReleaseNotes: Release notes path=" + releaseNotesPath);
            if (File.Exists(releaseNotesPath))
            {
                try
                {
                    TextRange TR = new TextRange(rtbReleaseNotes.Document.ContentStart, rtbReleaseNotes.Document.ContentEnd);
                    FileStream FS = new FileStream(releaseNotesPath, FileMode.Open, FileAccess.Read);
                    TR.Load(FS, DataFormats.Rtf);
                    FS.Close();
                    TextRange tr = new TextRange(rtbReleaseNotes.Document.ContentStart, rtbReleaseNotes.Document.ContentEnd);
                    tr.ApplyPropertyValue(TextElement.FontFamilyProperty, "Segoe UI");
                }
                catch (Exception ex)
                {
                    mLog.LogError("ReadReleaseNotes: Error=" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Checks nine companion processes by name before installing. If any is running, the user
        /// must agree to close them; declining returns and leaves the window open.
        /// </summary>
        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            bool backupServerRunning = BackupUtil.IsProcessRunning("BackupServer");
            bool backupSettingsRunning = BackupUtil.IsProcessRunning("BackupSettings");
            bool backupMonitorRunning = BackupUtil.IsProcessRunning("BackupMonitor");
            bool backupStatisticsRunning = BackupUtil.IsProcessRunning("BackupStatistics");
            bool aboutBoxRunning = BackupUtil.IsProcessRunning("AboutBox");
            bool messageWindowRunning = BackupUtil.IsProcessRunning("MessageWindow");
            bool passwordPromptRunning = BackupUtil.IsProcessRunning("PasswordPrompt");
            bool restoreDataRunning = BackupUtil.IsProcessRunning("RestoreData");
            bool scheduleLauncherRunning = BackupUtil.IsProcessRunning("ScheduleLauncher");

            if (backupServerRunning || backupSettingsRunning || backupMonitorRunning || backupStatisticsRunning ||
                aboutBoxRunning || messageWindowRunning || passwordPromptRunning || restoreDataRunning || scheduleLauncherRunning)
            {
                PopupDialog popupDialog = new PopupDialog(SkinSettingsAccess.ProductName, UpdaterStrings.Msg_AppsRunning.Replace("@", SkinSettingsAccess.ProductAppName), true);
                // ShowDialog returns bool?, and only true counts as consent; false or null
                // cancels.
                if (popupDialog.ShowDialog() == true)
                {
                    mLog.LogText("btnInstall_Click: User chose to close open apps");
                    // Only processes found running a moment ago are killed; one started in between
                    // is not checked again.
                    if (backupServerRunning) BackupUtil.KillProcessIfRunning("BackupServer", false);
                    if (backupSettingsRunning) BackupUtil.KillProcessIfRunning("BackupSettings", false);
                    if (backupMonitorRunning) BackupUtil.KillProcessIfRunning("BackupMonitor", false);
                    if (backupStatisticsRunning) BackupUtil.KillProcessIfRunning("BackupStatistics", false);
                    if (aboutBoxRunning) BackupUtil.KillProcessIfRunning("AboutBox", false);
                    if (messageWindowRunning) BackupUtil.KillProcessIfRunning("MessageWindow", false);
                    if (passwordPromptRunning) BackupUtil.KillProcessIfRunning("PasswordPrompt", false);
                    if (restoreDataRunning) BackupUtil.KillProcessIfRunning("RestoreData", false);
                    if (scheduleLauncherRunning) BackupUtil.KillProcessIfRunning("ScheduleLauncher", false);
                }
                else
                {
                    return;
                }
            }

            string installerPath = string.Empty;
            // Picks the first enumerated .exe in the publisher folder whose full path contains
            // mVersion. If none matches, installerPath stays empty and File.Exists fails.
            foreach (string file in Directory.EnumerateFiles(Logging.GetPublisherPath(), "*.exe"))
            {
                if (file.Contains(mVersion))
                {
                    installerPath = file;
                    break;
                }
            }

            if (File.Exists(installerPath))
            {
                this.Hide();
                mLog.LogText("btnInstall_Click: Update launched -> " + installerPath);
                // The installer is started without waiting, and the updater exits right after,
                // whether or not the installer was found.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo() { FileName = installerPath, WorkingDirectory = Logging.GetPublisherPath() });
            }
            else
            {
                mLog.LogError("btnInstall_Click: Error: Update file not found!");
                PopupDialog popupDialog = new PopupDialog(SkinSettingsAccess.ProductName, UpdaterStrings.Msg_MissingUpdate, false);
                popupDialog.ShowDialog();
            }
            
            Environment.Exit(0);
        }

        /// <summary>
        /// Unlike install, Exit removes the downloaded files, now including the installer named
        /// after mVersion.
        /// </summary>
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
            DeleteDownloads();
            Environment.Exit(0);
        }
    }
}
