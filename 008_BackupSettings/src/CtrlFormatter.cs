/*
 * Drives the target-device formatter page of a WPF control: it resets its progress bars and text,
 * shows the exclusion warning dialog, loads a saved partition plan from XML, and turns a
 * user-closed volume into free space. LoadPartitions fills the device capacity, partition count
 * and GPT fields from the saved plan file. ConvertVolumeToFreeSpace later reads those fields,
 * together with the grid column widths and pixel budgets, to recompute partition lengths. The
 * constructor must run first, because it stores the static mInstance that
 * DisplayExclusionWarningAndAdorner calls back into. Failures in every method are logged and
 * swallowed rather than rethrown.
 */
using Alphaleonis.Win32.Filesystem;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupSettings.Shared;
using BackupUtilities;
using Microsoft.Win32;
using Shared;
using System;
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Brushes = System.Drawing.Brushes;
using Color = System.Drawing.Color;
using Image = System.Windows.Controls.Image;

namespace BackupSettings
{
#pragma warning disable 436
    public partial class CtrlFormatter
    {
        #region Locals

        /// <summary>
        /// The constructor binds this to the caption's DataContext, and ResetFormatterPage writes
        /// the page title into its FlashingText.
        /// </summary>
        public FlashingCaption mFlashingTextBinding = new FlashingCaption();

#pragma warning restore 436

        /// <summary>
        /// Besides capping the partition count, this sizes the lookup arrays and serves as the
        /// radix in LoadPartitions, so changing it would change how the XML numbers are parsed as
        /// hexadecimal.
        /// </summary>
        private const int mMaxPartitions = 16;
        /// <summary>
        /// Static, so every instance of the control shares one source partition list.
        /// </summary>
        private static ObservableCollection<DevicePartitions> mSourcePartitions;
        private ObservableCollection<DevicePartitions> mTargetPartitions;
        private ObservableCollection<DevicePartitions> mTargetPartitionsOrig;
        private int mSplitterIndex;
        private int mSplitterCount;
        private ulong mAvailDisplayCapacity;
        private ulong mAvailDisplayPixels;
        private ulong mTotalDiskPixelSize;
        public bool mIsTargetDevTooSmall = false;
        /// <summary>
        /// Pixel width reserved in each grid column; ConvertVolumeToFreeSpace subtracts it from a
        /// column's ActualWidth before scaling the rest to capacity.
        /// </summary>
        private readonly ulong mMinimumGridSize = 35;

        /// <summary>
        /// An instance field initializer may only read static members, so mBackupConfig is static.
        /// This value is divided by 512 as the fallback length, giving 195312 (100 MB) or 204800
        /// (100 MiB).
        /// </summary>
        private readonly ulong mMinimumVolumeSize = mBackupConfig.ConfigHddCapacities
            ? 100000000UL // 100 MB in bytes
            : 104857600UL; // 100 MiB in bytes

        private ulong mMinimumPartitionCapacity;
        public bool mIsDefaultConfigChanged;
        public bool mUserChangesMade;
        private bool mUserLeftFreeSpace;
        private ProgressColumn mPc1, mPc2, mPc3, mPc4, mPc5, mPc6, mPc7, mPc8, mPc9, mPc10, mPc11, mPc12,
                               mPc13, mPc14, mPc15, mPc16, mPc17;
        /// <summary>
        /// mPartCountOrig keeps the itemcount read by LoadPartitions, while mPartCount drops as
        /// ConvertVolumeToFreeSpace removes entries.
        /// </summary>
        private uint mPartCount, mPartCountOrig;
        private ulong mDeviceCapacity, mExtendedBlock;
        private int mPrimaryCount;
        private int mClosedPartitionNumber = -1;
        /// <summary>
        /// Starts at ulong.MaxValue, which equals no partition number, so an early
        /// ConvertVolumeToFreeSpace only recomputes lengths and converts nothing.
        /// </summary>
        private ulong mCurrentCloseColumn = 0xFFFFFFFFFFFFFFFF;
        public int mBailRequired;
        private bool mIsGpt;
        private ulong mGptUsableLength;
        private uint mGptMaxPartCount;
        /// <summary>
        /// Sized mMaxPartitions + 2 (18 entries); the TextBlock lookup below is one shorter (17).
        /// </summary>
        private readonly int[] mColumnLookup = new int[mMaxPartitions + 2];
        private readonly string[] mFormatLookup = new string[mMaxPartitions + 2];
        private TextBlock[] mTextBlockLookup = new TextBlock[mMaxPartitions + 1];

        public System.Threading.Timer mDelayTimer;
        private TextBlock mCurrentPercent;
        private int mCurrentProgress;
        private int mNewProgress;
        private int mProgressType;
        /// <summary>
        /// Created signalled, so the first WaitOne passes at once; ResetFormatterPage replaces it
        /// with a non-signalled event.
        /// </summary>
        private EventWaitHandle mProgressLock = new AutoResetEvent(true);

        #endregion Locals

        #region Public Functions

        #region Class Constructor

        /// <summary>
        /// Builds the XAML tree, publishes this instance through mInstance, binds the flashing
        /// caption and applies the main window's text styles to the source and target header
        /// captions.
        /// </summary>
        public CtrlFormatter()
        {
            InitializeComponent();
            // DisplayExclusionWarningAndAdorner reaches RemoveSplitterBars through this static
            // reference, so it must be set before that dialog runs.
            mInstance = this;

            FormatterCaption.DataContext = mFlashingTextBinding;

            mMainWin.FormatText(ref FormatterCaption, MainWindow.UiType.SmallCaption);
            mMainWin.FormatText(ref outSrcModelCap, MainWindow.UiType.HeaderDark);
            mMainWin.FormatText(ref outSrcCapacityCap, MainWindow.UiType.HeaderDark);
            mMainWin.FormatText(ref outSrcInterfaceCap, MainWindow.UiType.HeaderDark);
            mMainWin.FormatText(ref outTrgModelCap, MainWindow.UiType.HeaderDark);
            mMainWin.FormatText(ref outTrgCapacityCap, MainWindow.UiType.HeaderDark);
            mMainWin.FormatText(ref outTrgInterfaceCap, MainWindow.UiType.HeaderDark);
        }

        #endregion Class Constructor

        #region Public Routines

        /// <summary>
        /// Returns the page to its pre-calculation state: progress state cleared, bars, splitters
        /// and volume texts hidden or emptied, bar colour reapplied from the skin, and the
        /// calculating label shown.
        /// </summary>
        public void ResetFormatterPage()
        {
            try
            {
                MainWindow.mAppLog.LogText("ResetFormatterPage: Entry");

                mFlashingTextBinding.FlashingText = AppStrings.Page4_tbTitle;

                tbTab5PartProgress.Visibility = Visibility.Collapsed;
                tbTab5PartProgress.Text = "0%";
                PartitionProgress.Value = 0;
                mCurrentBar = null;
                mTimer = null;
                mCurrentPercent = null;
                mCurrentProgress = 0;
                mNewProgress = 0;
                mProgressType = 0;
                // A fresh non-signalled event, so a WaitOne after a reset blocks until some code
                // calls Set.
                mProgressLock = new AutoResetEvent(false);
                FormatterSubCaption.Visibility = Visibility.Collapsed;
                stackDefaultParts.Visibility = Visibility.Collapsed;
                TargetGrid.Visibility = Visibility.Collapsed;

                pb1.Visibility = Visibility.Collapsed;
                pb2.Visibility = Visibility.Collapsed;
                pb3.Visibility = Visibility.Collapsed;
                pb4.Visibility = Visibility.Collapsed;
                pb5.Visibility = Visibility.Collapsed;
                pb6.Visibility = Visibility.Collapsed;
                pb7.Visibility = Visibility.Collapsed;
                pb8.Visibility = Visibility.Collapsed;
                pb9.Visibility = Visibility.Collapsed;
                pb10.Visibility = Visibility.Collapsed;
                pb11.Visibility = Visibility.Collapsed;
                pb12.Visibility = Visibility.Collapsed;
                pb13.Visibility = Visibility.Collapsed;
                pb14.Visibility = Visibility.Collapsed;
                pb15.Visibility = Visibility.Collapsed;
                pb16.Visibility = Visibility.Collapsed;

                // The pbs controls stop at 15, one fewer than the 16 bars.
                pbs1.Visibility = Visibility.Collapsed;
                pbs2.Visibility = Visibility.Collapsed;
                pbs3.Visibility = Visibility.Collapsed;
                pbs4.Visibility = Visibility.Collapsed;
                pbs5.Visibility = Visibility.Collapsed;
                pbs6.Visibility = Visibility.Collapsed;
                pbs7.Visibility = Visibility.Collapsed;
                pbs8.Visibility = Visibility.Collapsed;
                pbs9.Visibility = Visibility.Collapsed;
                pbs10.Visibility = Visibility.Collapsed;
                pbs11.Visibility = Visibility.Collapsed;
                pbs12.Visibility = Visibility.Collapsed;
                pbs13.Visibility = Visibility.Collapsed;
                pbs14.Visibility = Visibility.Collapsed;
                pbs15.Visibility = Visibility.Collapsed;

                pb1.Value = 0;
                pb2.Value = 0;
                pb3.Value = 0;
                pb4.Value = 0;
                pb5.Value = 0;
                pb6.Value = 0;
                pb7.Value = 0;
                pb8.Value = 0;
                pb9.Value = 0;
                pb10.Value = 0;
                pb11.Value = 0;
                pb12.Value = 0;
                pb13.Value = 0;
                pb14.Value = 0;
                pb15.Value = 0;
                pb16.Value = 0;

                tbSrcVol1.Text = "";
                tbVol1.Text = "";
                tbSrcVol2.Text = "";
                tbVol2.Text = "";
                tbSrcVol3.Text = "";
                tbVol3.Text = "";
                tbSrcVol4.Text = "";
                tbVol4.Text = "";
                tbSrcVol5.Text = "";
                tbVol5.Text = "";
                tbSrcVol6.Text = "";
                tbVol6.Text = "";
                tbSrcVol7.Text = "";
                tbVol7.Text = "";
                tbSrcVol8.Text = "";
                tbVol8.Text = "";
                tbSrcVol9.Text = "";
                tbVol9.Text = "";
                tbSrcVol10.Text = "";
                tbVol10.Text = "";
                tbSrcVol11.Text = "";
                tbVol11.Text = "";
                tbSrcVol12.Text = "";
                tbVol12.Text = "";
                tbSrcVol13.Text = "";
                tbVol13.Text = "";
                tbSrcVol14.Text = "";
                tbVol14.Text = "";
                tbSrcVol15.Text = "";
                tbVol15.Text = "";
                tbSrcVol16.Text = "";
                tbVol16.Text = "";

                // Capacity texts are cleared only for slots 1 to 15, while volume texts above
                // cover all 16.
                tbSrcCap1.Text = "";
                tbCap1.Text = "";
                tbSrcCap2.Text = "";
                tbCap2.Text = "";
                tbSrcCap3.Text = "";
                tbCap3.Text = "";
                tbSrcCap4.Text = "";
                tbCap4.Text = "";
                tbSrcCap5.Text = "";
                tbCap5.Text = "";
                tbSrcCap6.Text = "";
                tbCap6.Text = "";
                tbSrcCap7.Text = "";
                tbCap7.Text = "";
                tbSrcCap8.Text = "";
                tbCap8.Text = "";
                tbSrcCap9.Text = "";
                tbCap9.Text = "";
                tbSrcCap10.Text = "";
                tbCap10.Text = "";
                tbSrcCap11.Text = "";
                tbCap11.Text = "";
                tbSrcCap12.Text = "";
                tbCap12.Text = "";
                tbSrcCap13.Text = "";
                tbCap13.Text = "";
                tbSrcCap14.Text = "";
                tbCap14.Text = "";
                tbSrcCap15.Text = "";
                tbCap15.Text = "";

                // Change the progress bars to use the user or WIn8+ theme.
                string strProgBarColor = OSVersionInfo.IsWin8
                    ? SkinSettingsAccess.resourceMap["ColorFormatProgressWin8"]
                    : SkinSettingsAccess.resourceMap["ColorFormatProgress"];

                // BrushConverter parses the colour string from the skin map, and one brush
                // instance is assigned to all 16 bars. If parsing fails, the catch below runs,
                // leaving the bars uncoloured and the calculating label hidden.
                Brush progColor = (Brush) new BrushConverter().ConvertFromString(strProgBarColor);
                pb1.Foreground = progColor;
                pb2.Foreground = progColor;
                pb3.Foreground = progColor;
                pb4.Foreground = progColor;
                pb5.Foreground = progColor;
                pb6.Foreground = progColor;
                pb7.Foreground = progColor;
                pb8.Foreground = progColor;
                pb9.Foreground = progColor;
                pb10.Foreground = progColor;
                pb11.Foreground = progColor;
                pb12.Foreground = progColor;
                pb13.Foreground = progColor;
                pb14.Foreground = progColor;
                pb15.Foreground = progColor;
                pb16.Foreground = progColor;

                lblTab5SrcCalculating.Visibility = Visibility.Visible;
            }
            catch (Exception e) //Oops Log and bail
            {
                // Only logged, so the page may be left partly reset.
                MainWindow.mAppLog.LogError($"ResetFormatterPage: Exception error={e.Message}");
            }
        }

        /// <summary>
        /// A lighter reset: it drops the current bar and zeroes the 16 bar values, leaving
        /// visibility, texts and colours untouched.
        /// </summary>
        public void ResetTargetFormatter()
        {
            try
            {
                mCurrentBar = null;
                pb1.Value = 0;
                pb2.Value = 0;
                pb3.Value = 0;
                pb4.Value = 0;
                pb5.Value = 0;
                pb6.Value = 0;
                pb7.Value = 0;
                pb8.Value = 0;
                pb9.Value = 0;
                pb10.Value = 0;
                pb11.Value = 0;
                pb12.Value = 0;
                pb13.Value = 0;
                pb14.Value = 0;
                pb15.Value = 0;
                pb16.Value = 0;
            }
            catch (Exception e) //Oops Log and bail
            {
                MainWindow.mAppLog.LogError($"ResetFormatterPage: Exception error={e.Message}");
            }
        }

        /// <summary>
        /// Display the exclusion warning window and adjust the adorner when the window returns.
        /// </summary>
        /// <param name="prompt">True if the window should be displayed, False to only changes the adorner.</param>
        /// <returns>True User wants to format all partitions, remove exclusions.</returns>
        public bool DisplayExclusionWarningAndAdorner(bool prompt)
        {
            try
            {
                // The prompt flag is passed to the dialog, which decides whether it asks the user
                // or only adjusts the adorner.
                ExclusionScanning exclusion = new ExclusionScanning(prompt);

                exclusion.Owner = Application.Current.MainWindow;

                // The adorner is attached to the main dock's adorner layer before the modal dialog
                // opens, so it is in place while the dialog is up.
                mMainWin.mAdroner.ExcludeItemParent = mMainWin.MainDock;
                AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Add(mMainWin.mAdroner);
                exclusion.ConfigureScreen();

                bool? result = exclusion.ShowDialog();
                // Only an explicit false takes the cancel path; true or null proceeds and returns
                // true.
                if (result == false) // CANCEL button or X clicked.
                {
                    mMainWin.mBackDuringInstall = true;

                    mInstance.RemoveSplitterBars();

                    // Cancel sends VHD devices back to the VHD manager page and every other device
                    // to the boot target page.
                    if (mMainWin.mDevice != null && mMainWin.mDevice.IsVhdDevice)
                    {
                        mMainWin.DisplayUiPage(UiPage.VhdManagerPage);
                    }
                    else
                    {
                        MainWindow.GetHelpMessage(MainWindow.HelpStatePages.TargetDevicePage);
                        mMainWin.DisplayUiPage(UiPage.BootTargetPage);
                        if (mBackupConfig.IsCbsUi)
                        {
                            mMainWin.mBootTargetPage.mFlashingTextBinding.FlashingText = AppStrings.Page2_tbTitle;
                        }

                        if (mMainWin.mDevice != null)
                        {
                            // Marks only the device whose signature matches the current device as
                            // selected and clears the flag on all others.
                            foreach (Devices dev in mMainWin.devices._devices)
                            {
                                dev.IsDeviceSelected = dev.DeviceSignature == mMainWin.mDevice.DeviceSignature
                                    ? true
                                    : false;
                            }
                        }

                        mMainWin.mCurrentDevice = string.Empty; // Don't want focus change event to intervene.
                    }
                }
                else
                {
                    // With the minimal-boot-device site option set, the reduce-transfer totals are
                    // not refreshed.
                    if (!SiteLicenseConfig.Instance.OptionMinimalBootDevice)
                    {
                        mMainWin.mReduceTransferPage?.UpdateDisplayTotals();
                    }

                    mMainWin.btnBack.IsEnabled = true;
                    return true;
                }
            }
            catch (Exception e) //Oops Log and bail
            {
                MainWindow.mAppLog.LogError($"DisplayExclusionWarningAndAdorner: Exception error={e.Message}");
            }

            // Reached after a cancel and after any exception, so false covers both.
            return false;
        }

        /// <summary>
        /// Build partition plan based on the xml device configuration file contents and live drive statistics.
        /// </summary>
        /// <param name="devSig">Device signature to build partition plan for.</param>
        public ObservableCollection<DevicePartitions> LoadPartitions(string devSig)
        {
            // Reads the saved partition list for devSig and returns one DevicePartitions per item,
            // or null when the file is missing or any step throws. Capacity, GPT and count fields
            // are set as a side effect and keep their new values even if a later partition fails
            // to parse.
            ObservableCollection<DevicePartitions> part = null;
            {
                try
                {
                    string partitionListPath = Logging.GetPartitionListPath(devSig);
                    if (!File.Exists(partitionListPath))
                    {
                        // Returns null when no saved list exists, and also when parsing fails.
                        return null;
                    }

                    // With XmlResolver null, the reader fetches no external DTDs or entities named
                    // in the file.
                    using (XmlReader xmlTextReader = new XmlTextReader(partitionListPath) { XmlResolver = null })
                    {
                        part = new ObservableCollection<DevicePartitions>();

                        XmlDocument doc = new XmlDocument();
                        doc.Load(xmlTextReader);
                        XmlElement root = doc.DocumentElement;
                        // Only the exact text "1" counts as true.
                        mIsTargetDevTooSmall = (root["devicetoosmall"].InnerXml == "1") ? true : false;
                        // Base 16 parsing: "3A" gives 58. For VHD devices, 35 is then subtracted.
                        // A null mMainWin.mDevice throws here and makes the method return null.
                        mDeviceCapacity = Convert.ToUInt64(root["capacity"].InnerXml, mMaxPartitions) -
                                          (ulong) (mMainWin.mDevice.IsVhdDevice ? 35 : 0);
                        mGptUsableLength = Convert.ToUInt64(root["gptusablelength"].InnerXml, mMaxPartitions);
                        mGptMaxPartCount = Convert.ToUInt32(root["gptmaxpartcount"].InnerXml, mMaxPartitions);
                        // Parsed as decimal, unlike the surrounding hexadecimal fields, so "10"
                        // means ten here.
                        mPartCount = Convert.ToUInt32(root["itemcount"].InnerXml);
                        // Written into the shared ScanningForDataExclusion instance; WinPE
                        // configurations force it to 0 without reading the element.
                        ScanningForDataExclusion.Inst.mTrailingMaintSize = mBackupConfig.ConfigWinPE
                            ? 0
                            : Convert.ToUInt64(root["trailmaintsize"].InnerXml, mMaxPartitions);
                        mPartCountOrig = mPartCount;
                        // Any selected exclusion total marks the device as too small, even when
                        // the file says it is not.
                        if (!mIsTargetDevTooSmall && ScanningForDataExclusion.Inst.mSelectedTotal > 0)
                        {
                            mIsTargetDevTooSmall = true;
                        }

                        // Partitions are read by walking siblings from the first partition
                        // element. If there are fewer siblings than itemcount, el becomes null,
                        // the exception is caught below, and null is returned.
                        XmlNode el = root["partition"];

                        if (mPartCount > 0)
                        {
                            for (int i = 0; i < mPartCount; i++)
                            {
                                if (i != 0)
                                {
                                    el = el.NextSibling;
                                }

                                // A missing child element yields null, and reading its InnerText
                                // throws, which discards the whole list.
                                DevicePartitions item = DevicePartitions.CreatePartition(
                                    el["partionnumber"].InnerText,
                                    el["partiontablenumber"].InnerText, el["partitionletter"].InnerText,
                                    el["format"].InnerText, el["start"].InnerText,
                                    el["hidden"].InnerText, el["length"].InnerText, el["type"].InnerText,
                                    el["primary"].InnerText, el["active"].InnerText,
                                    el["maintenance"].InnerText, el["staticsize"].InnerText, el["label"].InnerText,
                                    el["gptname"].InnerText, el["gptattrib"].InnerText, el["gptid"].InnerText,
                                    el["gpttype"].InnerText);
                                part.Add(item);
                            }
                        }
                    }
                }
                catch (Exception e) //Oops Log and bail
                {
                    // Logged as text, and the partially built collection is dropped so callers
                    // only ever get a complete list or null.
                    MainWindow.mAppLog.LogText("LoadPartitions: Exception error=" + e.Message);
                    part = null;
                }
            }

            return part;
        }

        /// <summary>
        /// The user specified free space on the closed volume. Change this volume to free space and
        /// roll new free space into the other existing free space.
        /// </summary>
        public void ConvertVolumeToFreeSpace()
        {
            // Rebuilds partition lengths from the current column widths, then turns the closed
            // column into free space that absorbs the column to its right.
            mIsDefaultConfigChanged = true;
            mUserChangesMade = true;
            foreach (DevicePartitions item in mTargetPartitions)
            {
                // Partitions before the closed column are resized; the loop stops at the closed
                // one, so later partitions keep their lengths.
                if (item.PartitionNumber != mCurrentCloseColumn)
                {
                    if (!item.StaticSize)
                    {
                        // Columns are indexed by PartitionNumber - 1. Example: width 135, grid
                        // reserve 35, available pixels 1000, capacity minus minimum 2,000,000
                        // gives 100/1000 × 2,000,000 = 200,000. The double result is truncated by
                        // the cast.
                        ulong length = (ulong) ((grdTab5TrgParts.ColumnDefinitions[item.PartitionNumber - 1]
                                                     .ActualWidth - mMinimumGridSize) /
                                                mAvailDisplayPixels * (mDeviceCapacity - mMinimumPartitionCapacity));
                        if (length == 0)
                        {
                            // A column too narrow to yield at least 1 falls back to the minimum
                            // volume size in 512-byte units.
                            length = mMinimumVolumeSize / 512;
                        }

                        item.PartitionLength = length;
                    }
                }
                else
                {
                    // The closed column's own share, scaled the same way as the other partitions.
                    ulong addToTotal = (ulong) ((grdTab5TrgParts.ColumnDefinitions[(int) mCurrentCloseColumn - 1]
                                                     .ActualWidth - mMinimumGridSize) /
                                                mAvailDisplayPixels *
                                                (mDeviceCapacity - mMinimumPartitionCapacity));
                    // Index mCurrentCloseColumn is the next column to the right. Its full width is
                    // scaled against the whole device capacity, without subtracting the grid
                    // reserve or the minimum.
                    ulong lenLeft = (ulong) (grdTab5TrgParts.ColumnDefinitions[(int) mCurrentCloseColumn]
                                                 .ActualWidth /
                                             mAvailDisplayPixels * mDeviceCapacity);
                    // The closed partition takes both shares and is then relabelled as free space
                    // with no format, maintenance or static-size flag.
                    mTargetPartitions[(int) mCurrentCloseColumn - 1].PartitionLength = addToTotal + lenLeft; //U64
                    // The removed column's grid reserve is added back to the pixel totals, here
                    // and at mAvailDisplayPixels below.
                    mTotalDiskPixelSize += mMinimumGridSize;
                    mTargetPartitions[(int) mCurrentCloseColumn - 1].VolumeLabel = AppStrings.CreateVol_FreeSpace;
                    mTargetPartitions[(int) mCurrentCloseColumn - 1].Format = "";
                    mTargetPartitions[(int) mCurrentCloseColumn - 1].Maintenance = false;
                    mTargetPartitions[(int) mCurrentCloseColumn - 1].StaticSize = false;
                    // Example: with 4 partitions and column 3 closed, the last entry is removed,
                    // leaving 3. When the closed column is already the last, nothing is removed.
                    if (mCurrentCloseColumn < mPartCount)
                    {
                        mTargetPartitions.RemoveAt((int) mPartCount - 1);
                        mPartCount--;
                    }

                    // A single remaining partition gets the whole device capacity, overriding the
                    // computed sum.
                    if (mPartCount == 1)
                    {
                        mTargetPartitions[(int) mCurrentCloseColumn - 1].PartitionLength = mDeviceCapacity;
                    }

                    break;
                }
            }

            // The close button moves to the second-to-last column; with one partition it stays
            // where it was.
            if (mPartCount >= 2)
            {
                System.Windows.Controls.Grid.SetColumn(this.btnClose, (int) mPartCount - 2);
            }

            // With 3 partitions left, this becomes 2, the column the close button now sits on when
            // read as a 1-based partition number.
            mCurrentCloseColumn = mPartCount - 1;
            mAvailDisplayPixels += mMinimumGridSize;
            // Hands the updated collection and pixel totals to DisplayTargetPartitionStructure.
            DisplayTargetPartitionStructure(1);
        }

        #endregion Public Routines
    }

    #endregion Public Functions
}
