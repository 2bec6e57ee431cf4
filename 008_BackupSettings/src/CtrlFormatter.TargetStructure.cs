using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Serialization;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupSettings.Shared;
using BackupUtilities;
using BackupUtilities.Shared;
using File = Alphaleonis.Win32.Filesystem.File;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlFormatter.xaml
    /// </summary>
    public partial class CtrlFormatter : UserControl
    {
        /// <summary>
        /// Rebuilds the target-partition grid: one column, progress bar and optional splitter per
        /// partition, then a close button and a trailing free-space column. Status 0 reloads
        /// devices and partitions. Status 1 and 2 redraw the mTargetPartitions already in memory,
        /// and they change how mPartCount is applied while sizing.
        /// </summary>
        public void DisplayTargetPartitionStructure(int addRemoveStatus)
        {
            // The grid is rebuilt from scratch on each call. Old splitters and columns are cleared
            // first so column indices start at 0.
            this.RemoveSplitterBars();
            this.grdTab5TrgParts.ColumnDefinitions.Clear();
            this.grdTab5TrgParts.Visibility = Visibility.Visible;
            ulong num;
            ulong num3;
            if (addRemoveStatus == 0)
            {
                try
                {
                    // IsDefaultPartitionsChanged is polled on a thread-pool thread, first after 5
                    // seconds and then every 2 seconds. The timer outlives this call because
                    // mDefaultConfigTimer holds it.
                    mDefaultConfigTimer = new System.Threading.Timer(new CheckConfigChangeThread().IsDefaultPartitionsChanged, null, 5000, 2000);
                    if (!mMainWin.mDevice.IsVhdDevice)
                    {
                    	int selectedIndex = mMainWin.mBootTargetPage.listView1.SelectedIndex;
                        // Clearing DataContext before binding the reloaded list resets the
                        // selection. The index is captured first and put back afterwards, except
                        // during a restore or when nothing was selected.
                        mMainWin.mBootTargetPage.listView1.DataContext = null;
                        mMainWin.devices._devices = mMainWin.devices.LoadDevices(mMainWin.mBootTargetPage.mIsFlashDriveList, false, false);
                        // mDevice is swapped for the freshly loaded target, so the signature used
                        // below is the current one.
                        mMainWin.mDevice = mMainWin.devices.mTargetDevicePtr;
                        mMainWin.mBootTargetPage.listView1.DataContext = mMainWin.devices._devices;
                    	if (!MainWindow.ArgsIsRestoreProcess && selectedIndex != -1) {
                    		mMainWin.mBootTargetPage.listView1.SelectedIndex = selectedIndex;
                    	}
                    }
                    // A null result means no layout exists for this signature, or it could not be
                    // read. In that case both the working and the original layout are loaded under
                    // the fixed "0x00000000" signature.
                    this.mTargetPartitions = this.LoadPartitions(mMainWin.mDevice.DeviceSignature);
                    bool flag = this.mTargetPartitions == null;
                    if (flag)
                    {
                        this.mTargetPartitions = this.LoadPartitions("0x00000000");
                        this.mTargetPartitionsOrig = this.LoadPartitions("0x00000000");
                    }
                    else
                    {
                        this.mTargetPartitionsOrig = this.LoadPartitions(mMainWin.mDevice.DeviceSignature);
                    }
                    bool flag2 = this.mTargetPartitions == null;
                    if (flag2)
                    {
                        // Still null means the target is treated as too small. The warning appears
                        // only from the second consecutive failure on, and any successful load
                        // below clears the count.
                        this.mIsTargetDevTooSmall = true;
                        this.mBailRequired++;
                        if (this.mBailRequired > 1)
                        {
                            PopupDialog popupDialog = new PopupDialog(global::Shared.SkinSettingsAccess.ProductName, AppStrings.Ssd_MsgTargetWontFit, false);
                            popupDialog.ShowDialog();
                        }
                        return;
                    }
                    this.mBailRequired = 0;
                    this.mClosedPartitionNumber = this.GetClosedPartitionNumber();
                    // Each partition keeps mMinimumGridSize pixels as a reserve, and only the rest
                    // is shared in proportion to size. Example: 800 total, 5 partitions and a
                    // minimum of 20 leaves 700.
                    this.mTotalDiskPixelSize = mTotalGridSize - this.mPartCount * this.mMinimumGridSize; 
                    // GPT mode is taken from the source device, not the target.
                    this.mIsGpt = mMainWin.devices.mSourceDevicePtr.IsGptDevice;
                }
                catch (Exception ex)
                {
                    // A failure here is only logged. Drawing continues with whatever
                    // mTargetPartitions already holds.
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Load partitions section exception error=" + ex.Message);
                }
            }
            this.lblTab5Calculating.Visibility = Visibility.Hidden;
            MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Entry -> Partition Count=" + this.mPartCount.ToString());
            num = 0;
            num3 = mTotalGridSize;
            ulong num4 = 0UL;
            ulong num5 = 0UL;
            this.pb1.Visibility = Visibility.Hidden;
            this.pb2.Visibility = Visibility.Hidden;
            this.pb3.Visibility = Visibility.Hidden;
            this.pb4.Visibility = Visibility.Hidden;
            this.pb5.Visibility = Visibility.Hidden;
            this.pb6.Visibility = Visibility.Hidden;
            this.pb7.Visibility = Visibility.Hidden;
            this.pb8.Visibility = Visibility.Hidden;
            this.pb9.Visibility = Visibility.Hidden;
            this.pb10.Visibility = Visibility.Hidden;
            this.pb11.Visibility = Visibility.Hidden;
            this.pb12.Visibility = Visibility.Hidden;
            this.pb13.Visibility = Visibility.Hidden;
            this.pb14.Visibility = Visibility.Hidden;
            this.pb15.Visibility = Visibility.Hidden;
            this.pb16.Visibility = Visibility.Hidden;
            this.pb17.Visibility = Visibility.Hidden;
            this.tbVol1.Visibility = Visibility.Hidden;
            this.tbVol2.Visibility = Visibility.Hidden;
            this.tbVol3.Visibility = Visibility.Hidden;
            this.tbVol4.Visibility = Visibility.Hidden;
            this.tbVol5.Visibility = Visibility.Hidden;
            this.tbVol6.Visibility = Visibility.Hidden;
            this.tbVol7.Visibility = Visibility.Hidden;
            this.tbVol8.Visibility = Visibility.Hidden;
            this.tbVol9.Visibility = Visibility.Hidden;
            this.tbVol10.Visibility = Visibility.Hidden;
            this.tbVol11.Visibility = Visibility.Hidden;
            this.tbVol12.Visibility = Visibility.Hidden;
            this.tbVol13.Visibility = Visibility.Hidden;
            this.tbVol14.Visibility = Visibility.Hidden;
            this.tbVol15.Visibility = Visibility.Hidden;
            this.tbVol16.Visibility = Visibility.Hidden;
            this.tbVol17.Visibility = Visibility.Hidden;
            this.tbCap1.Visibility = Visibility.Hidden;
            this.tbCap2.Visibility = Visibility.Hidden;
            this.tbCap3.Visibility = Visibility.Hidden;
            this.tbCap4.Visibility = Visibility.Hidden;
            this.tbCap5.Visibility = Visibility.Hidden;
            this.tbCap6.Visibility = Visibility.Hidden;
            this.tbCap7.Visibility = Visibility.Hidden;
            this.tbCap8.Visibility = Visibility.Hidden;
            this.tbCap9.Visibility = Visibility.Hidden;
            this.tbCap10.Visibility = Visibility.Hidden;
            this.tbCap11.Visibility = Visibility.Hidden;
            this.tbCap12.Visibility = Visibility.Hidden;
            this.tbCap13.Visibility = Visibility.Hidden;
            this.tbCap14.Visibility = Visibility.Hidden;
            this.tbCap15.Visibility = Visibility.Hidden;
            this.tbCap16.Visibility = Visibility.Hidden;
            this.tbCap17.Visibility = Visibility.Hidden;
            // Each lookup has one entry per partition slot, and the seventeenth slot lives at
            // index mMaxPartitions. All of them are reset before the loop fills them.
            this.mColumnLookup[0] = 0;
            this.mColumnLookup[1] = 0;
            this.mColumnLookup[2] = 0;
            this.mColumnLookup[3] = 0;
            this.mColumnLookup[4] = 0;
            this.mColumnLookup[5] = 0;
            this.mColumnLookup[6] = 0;
            this.mColumnLookup[7] = 0;
            this.mColumnLookup[8] = 0;
            this.mColumnLookup[9] = 0;
            this.mColumnLookup[10] = 0;
            this.mColumnLookup[11] = 0;
            this.mColumnLookup[12] = 0;
            this.mColumnLookup[13] = 0;
            this.mColumnLookup[14] = 0;
            this.mColumnLookup[15] = 0;
            this.mColumnLookup[(int)mMaxPartitions] = 0;
            this.mFormatLookup[0] = "";
            this.mFormatLookup[1] = "";
            this.mFormatLookup[2] = "";
            this.mFormatLookup[3] = "";
            this.mFormatLookup[4] = "";
            this.mFormatLookup[5] = "";
            this.mFormatLookup[6] = "";
            this.mFormatLookup[7] = "";
            this.mFormatLookup[8] = "";
            this.mFormatLookup[9] = "";
            this.mFormatLookup[10] = "";
            this.mFormatLookup[11] = "";
            this.mFormatLookup[12] = "";
            this.mFormatLookup[13] = "";
            this.mFormatLookup[14] = "";
            this.mFormatLookup[15] = "";
            this.mFormatLookup[(int)mMaxPartitions] = "";
            this.mTextBlockLookup[0] = this.tbCap1;
            this.mTextBlockLookup[1] = this.tbCap2;
            this.mTextBlockLookup[2] = this.tbCap3;
            this.mTextBlockLookup[3] = this.tbCap4;
            this.mTextBlockLookup[4] = this.tbCap5;
            this.mTextBlockLookup[5] = this.tbCap6;
            this.mTextBlockLookup[6] = this.tbCap7;
            this.mTextBlockLookup[7] = this.tbCap8;
            this.mTextBlockLookup[8] = this.tbCap9;
            this.mTextBlockLookup[9] = this.tbCap10;
            this.mTextBlockLookup[10] = this.tbCap11;
            this.mTextBlockLookup[11] = this.tbCap12;
            this.mTextBlockLookup[12] = this.tbCap13;
            this.mTextBlockLookup[13] = this.tbCap14;
            this.mTextBlockLookup[14] = this.tbCap15;
            this.mTextBlockLookup[15] = this.tbCap16;
            this.mTextBlockLookup[(int)mMaxPartitions] = this.tbCap17;
            // Column 0 of mMinPartSizeLookup holds a partition's minimum size, and column 1 its
            // free space plus excluded data. Column 0 starts at mMinimumVolumeSize for every slot.
            mMinPartSizeLookup[0, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[1, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[2, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[3, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[4, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[5, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[6, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[7, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[8, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[9, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[10, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[11, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[12, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[13, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[14, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[15, 0] = this.mMinimumVolumeSize;
            mMinPartSizeLookup[(int)mMaxPartitions, 0] = this.mMinimumVolumeSize;
            num3 = mTotalGridSize;
            // This sums the capacity of partitions too small to earn a column pixel. It is rebuilt
            // on every call and subtracted from device capacity when widths are turned back into
            // lengths.
            this.mMinimumPartitionCapacity = 0UL;
            foreach (DevicePartitions devicePartitions in this.mTargetPartitions)
            {
                string empty = string.Empty;
                DriveInfo driveInfo = null;
                ulong num6 = 0UL;
                try
                {
                    // Partition numbers are 1-based, and mSourcePartitions is indexed by number
                    // minus one. The count check stops extra target partitions from indexing past
                    // the source list. driveInfo stays null when there is no drive letter, and it
                    // is read again only under the same test.
                    bool flag4 = (int)devicePartitions.PartitionNumber <= mSourcePartitions.Count && mSourcePartitions[(int)((long)devicePartitions.PartitionNumber - 1L)].DriveLetter != string.Empty;
                    if (flag4)
                    {
                        empty = mSourcePartitions[(int)((long)devicePartitions.PartitionNumber - 1L)].DriveLetter.ToUpper() + ":\\";
                        driveInfo = new DriveInfo(empty);
                        // Excluded data only shrinks the size when the target was found too small;
                        // otherwise num6 stays 0.
                        bool flag5 = (int)devicePartitions.PartitionNumber <= mSourcePartitions.Count && this.mIsTargetDevTooSmall && ScanningForDataExclusion.Inst.mFolderBuckets.Contains(empty);
                        if (flag5)
                        {
                            this.mUserChangesMade = true;
                            num6 = (ScanningForDataExclusion.Inst.mFolderBuckets[ empty ] as ScanningForDataExclusion.DictFolderBucket).SizeSelected;
                            // Only the drive holding the Windows folder, matched by its first
                            // letter, also subtracts the library bucket. It subtracts temp folders
                            // and the recycle bin too when their boxes are ticked.
                            bool flag6 = empty[0] == GetSpecialFolderPath.GetWindowsFolder()[0];
                            if (flag6)
                            {
                                num6 += (ulong)(ScanningForDataExclusion.Inst.mFolderBuckets[ ScanningForDataExclusion.Inst.LIBRARY_ICON + "\\" ] as ScanningForDataExclusion.DictFolderBucket).SizeSelected;
                                bool flag7 = mMainWin.mReduceTransferPage.chkRemoveTemp != null;
                                if (flag7)
                                {
                                    // An unset IsChecked counts as unchecked, and a null checkbox
                                    // is skipped.
                                    bool valueOrDefault = mMainWin.mReduceTransferPage.chkRemoveTemp.IsChecked.GetValueOrDefault();
                                    if (valueOrDefault)
                                    {
                                        num6 += ScanningForDataExclusion.Inst.mTempFolderTotal;
                                    }
                                }
                                bool flag8 = mMainWin.mReduceTransferPage.chkEmptyRecycleBin != null;
                                if (flag8)
                                {
                                    bool valueOrDefault2 = mMainWin.mReduceTransferPage.chkEmptyRecycleBin.IsChecked.GetValueOrDefault();
                                    if (valueOrDefault2)
                                    {
                                        num6 += ScanningForDataExclusion.Inst.mRecycleBinTotal;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex2)
                {
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Exception error in DriveInfo section=" + ex2.Message);
                    bool flag9 = ex2.InnerException != null;
                    if (flag9)
                    {
                        MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: InnerException error in DriveInfo section=" + ex2.InnerException.Message);
                    }
                    // A DriveInfo failure ends the whole redraw. Columns and splitters added for
                    // earlier partitions stay in the grid, and mIsSourceDiskReady is not set.
                    return;
                }
                MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> Excluded size=" + num6.ToString("n0"));
                ProgressColumn progressColumn = null;
                // This binds partition number N to control set N. A number outside 1 to 17 leaves
                // progressColumn null, so CreateProgressColumn below throws and is only logged.
                switch (devicePartitions.PartitionNumber)
                {
                case 1:
                    this.mPc1 = new ProgressColumn(this.pb1, this.tbVol1, this.tbCap1, this.tbTab5FormatProgress1, this.tbUsed1, this.rectUsed1);
                    progressColumn = this.mPc1;
                    break;
                case 2:
                    this.mPc2 = new ProgressColumn(this.pb2, this.tbVol2, this.tbCap2, this.tbTab5FormatProgress2, this.tbUsed2, this.rectUsed2);
                    progressColumn = this.mPc2;
                    break;
                case 3:
                    this.mPc3 = new ProgressColumn(this.pb3, this.tbVol3, this.tbCap3, this.tbTab5FormatProgress3, this.tbUsed3, this.rectUsed3);
                    progressColumn = this.mPc3;
                    break;
                case 4:
                    this.mPc4 = new ProgressColumn(this.pb4, this.tbVol4, this.tbCap4, this.tbTab5FormatProgress4, this.tbUsed4, this.rectUsed4);
                    progressColumn = this.mPc4;
                    break;
                case 5:
                    this.mPc5 = new ProgressColumn(this.pb5, this.tbVol5, this.tbCap5, this.tbTab5FormatProgress5, this.tbUsed5, this.rectUsed5);
                    progressColumn = this.mPc5;
                    break;
                case 6:
                    this.mPc6 = new ProgressColumn(this.pb6, this.tbVol6, this.tbCap6, this.tbTab5FormatProgress6, this.tbUsed6, this.rectUsed6);
                    progressColumn = this.mPc6;
                    break;
                case 7:
                    this.mPc7 = new ProgressColumn(this.pb7, this.tbVol7, this.tbCap7, this.tbTab5FormatProgress7, this.tbUsed7, this.rectUsed7);
                    progressColumn = this.mPc7;
                    break;
                case 8:
                    this.mPc8 = new ProgressColumn(this.pb8, this.tbVol8, this.tbCap8, this.tbTab5FormatProgress8, this.tbUsed8, this.rectUsed8);
                    progressColumn = this.mPc8;
                    break;
                case 9:
                    this.mPc9 = new ProgressColumn(this.pb9, this.tbVol9, this.tbCap9, this.tbTab5FormatProgress9, this.tbUsed9, this.rectUsed9);
                    progressColumn = this.mPc9;
                    break;
                case 10:
                    this.mPc10 = new ProgressColumn(this.pb10, this.tbVol10, this.tbCap10, this.tbTab5FormatProgress10, this.tbUsed10, this.rectUsed10);
                    progressColumn = this.mPc10;
                    break;
                case 11:
                    this.mPc11 = new ProgressColumn(this.pb11, this.tbVol11, this.tbCap11, this.tbTab5FormatProgress11, this.tbUsed11, this.rectUsed11);
                    progressColumn = this.mPc11;
                    break;
                case 12:
                    this.mPc12 = new ProgressColumn(this.pb12, this.tbVol12, this.tbCap12, this.tbTab5FormatProgress12, this.tbUsed12, this.rectUsed12);
                    progressColumn = this.mPc12;
                    break;
                case 13:
                    this.mPc13 = new ProgressColumn(this.pb13, this.tbVol13, this.tbCap13, this.tbTab5FormatProgress13, this.tbUsed13, this.rectUsed13);
                    progressColumn = this.mPc13;
                    break;
                case 14:
                    this.mPc14 = new ProgressColumn(this.pb14, this.tbVol14, this.tbCap14, this.tbTab5FormatProgress14, this.tbUsed14, this.rectUsed14);
                    progressColumn = this.mPc14;
                    break;
                case 15:
                    this.mPc15 = new ProgressColumn(this.pb15, this.tbVol15, this.tbCap15, this.tbTab5FormatProgress15, this.tbUsed15, this.rectUsed15);
                    progressColumn = this.mPc15;
                    break;
                case 16:
                    // Sets 16 and 17 have no used-space text or rectangle.
                    this.mPc16 = new ProgressColumn(this.pb16, this.tbVol16, this.tbCap16, this.tbTab5FormatProgress16, null, null);
                    progressColumn = this.mPc16;
                    break;
                case 17:
                    this.mPc17 = new ProgressColumn(this.pb17, this.tbVol17, this.tbCap17, this.tbTab5FormatProgress17, null, null);
                    progressColumn = this.mPc17;
                    break;
                }
                ulong num7 = 0UL;
                try
                {
                    uint num8 = this.mPartCount;
                    // For status 2, when the list ends in a non-empty free-space entry, the last
                    // partition is numbered one past mPartCount.
                    bool flag10 = addRemoveStatus == 2 && this.mTargetPartitions[this.mTargetPartitions.Count - 1].VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace) && this.mTargetPartitions[this.mTargetPartitions.Count - 1].PartitionLength > 0UL;
                    if (flag10)
                    {
                        num8 += 1U;
                    }
                    // For partitions without a drive letter, this is called with an empty path.
                    num7 = ScanningForDataExclusion.Inst.GetDriveSizeAdjustment(empty);
                    // Using <= keeps the unsigned subtraction below from wrapping. When exclusions
                    // reach or exceed the adjusted size, the fixed 209,715,200 is used instead.
                    bool flag11 = num7 <= num6;
                    if (flag11)
                    {
                        num7 = 209715200UL;
                        MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Nagative partition size adjusted to 500MB");
                    }
                    else
                    {
                        num7 -= num6;
                    }
                    // The last partition takes every pixel still left, so rounding losses from the
                    // earlier proportional columns land on it. A partition of length 4294967296
                    // with an empty GptName is sized proportionally even when it is last.
                    bool flag12 = devicePartitions.PartitionNumber == num8 && (devicePartitions.GptName != string.Empty || devicePartitions.PartitionLength != 4294967296UL);
                    if (flag12)
                    {
                        num5 = num3;
                    }
                    else
                    {
                        // Example: a length of 100,000,000 on a capacity of 500,000,000 with 700
                        // shareable pixels gives 140 pixels. PartitionLength counts 512-byte
                        // sectors, so mDeviceCapacity must be in the same unit.
                        num5 = Convert.ToUInt64(Convert.ToDouble(devicePartitions.PartitionLength) / Convert.ToDouble(this.mDeviceCapacity) * Convert.ToDouble(this.mTotalDiskPixelSize));
                    }
                    // A partition too small to earn a pixel still counts toward
                    // mMinimumPartitionCapacity. It adds its full length when nothing is excluded,
                    // and otherwise its adjusted size less the exclusions.
                    bool flag13 = num5 == 0UL;
                    if (flag13)
                    {
                        bool flag14 = num6 == 0UL;
                        if (flag14)
                        {
                            this.mMinimumPartitionCapacity += devicePartitions.PartitionLength;
                        }
                        else
                        {
                            bool flag15 = num7 > num6;
                            if (flag15)
                            {
                                this.mMinimumPartitionCapacity += ScanningForDataExclusion.Inst.GetDriveSizeAdjustment(empty) - num6;
                            }
                        }
                    }
                    // Every column except the last gets its reserved minimum width back. The last
                    // already took all remaining pixels, and those include its reserve.
                    bool flag16 = devicePartitions.PartitionNumber != num8 && num3 != 0UL;
                    if (flag16)
                    {
                        num5 += this.mMinimumGridSize;
                    }
                    num3 -= num5;
                }
                catch (Exception ex3)
                {
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Exception error in partition sizing section=" + ex3.Message);
                    bool flag17 = ex3.InnerException != null;
                    if (flag17)
                    {
                        MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: InnerException error in partition sizing section=" + ex3.InnerException.Message);
                    }
                    // As above, a sizing failure abandons the rest of the redraw.
                    return;
                }
                MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> Column pixel size=" + num5.ToString("n0"));
                MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> Remaining grid pixels=" + num3.ToString("n0"));
                ulong num9 = this.mMinimumGridSize;
                ulong num10 = 0UL;
                try
                {
                    if ((int)devicePartitions.PartitionNumber <= mSourcePartitions.Count)
                    {
                        if (mSourcePartitions[(int)((long)devicePartitions.PartitionNumber - 1L)].DriveLetter != string.Empty)
                        {
                            mMinPartSizeLookup[(int)((long)devicePartitions.PartitionNumber - 1L), 0] = num7;
                            // When the drive is not ready, its free space is taken as 2000.
                            mMinPartSizeLookup[(int)((long)devicePartitions.PartitionNumber - 1L), 1] = (driveInfo.IsReady ? ((ulong)driveInfo.TotalFreeSpace) : (ulong)2000L) + num6;
                            // The byte minimum is divided by 512 with integer division, putting it
                            // in the same units as PartitionLength. It is then scaled like the
                            // column width and gets the reserved minimum added. Example:
                            // 51,200,000,000 bytes is 100,000,000 sectors. With 500,000,000
                            // sectors, 700 pixels and a minimum of 20, that is 160 pixels.
                            num9 = Convert.ToUInt64(Convert.ToDouble(mMinPartSizeLookup[(int)((long)devicePartitions.PartitionNumber - 1L), 0] / 512UL) / Convert.ToDouble(this.mDeviceCapacity) * Convert.ToDouble(this.mTotalDiskPixelSize) + (double)this.mMinimumGridSize);
                            num10 = mMinPartSizeLookup[(int)((long)devicePartitions.PartitionNumber - 1L), 0];
                            // The minimum width is capped at one pixel more than the column width.
                            bool flag18 = num9 > num5;
                            if (flag18)
                            {
                                num9 = num5 + 1UL;
                            }
                        }
                        else
                        {
                            // Without a drive letter, the minimum stays at mMinimumVolumeSize
                            // unless the source partition is smaller. The source length is in
                            // sectors, so it is multiplied by 512 for this byte comparison.
                            bool flag19 = mSourcePartitions[(int)((long)devicePartitions.PartitionNumber - 1L)].PartitionLength * 512UL < mMinPartSizeLookup[(int)((long)devicePartitions.PartitionNumber - 1L), 0];
                            if (flag19)
                            {
                                mMinPartSizeLookup[(int)((long)devicePartitions.PartitionNumber - 1L), 0] = mSourcePartitions[(int)((long)devicePartitions.PartitionNumber - 1L)].PartitionLength * 512UL;
                            }
                        }
                    }
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> GridColumns=" + num5.ToString());
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> minSize    =" + num9.ToString("n0"));
                    // A partition of length 4294967296 with no GPT name gets a pixel column. It
                    // may shrink to its minimum but never grow past its computed width.
                    bool flag20 = devicePartitions.PartitionLength == 4294967296UL && devicePartitions.GptName == string.Empty;
                    if (flag20)
                    {
                        this.grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = new GridLength(num5, GridUnitType.Pixel),
                            MinWidth = (double)num9, MaxWidth = (double)num5
                        });
                    }
                    else
                    {
                        bool staticSize = devicePartitions.StaticSize;
                        if (staticSize)
                        {
                            // Static partitions get a locked pixel width.
                            this.grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition
                            {
                                Width = new GridLength(num5, GridUnitType.Pixel),
                                MinWidth = num5, MaxWidth = num5
                            });
                        }
                        else
                        {
                            bool flag21 = devicePartitions.VolumeLabel == AppStrings.CreateVol_FreeSpace;
                            if (flag21)
                            {
                                // Free space may be dragged down to nothing.
                                this.grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition
                                {
                                    Width = new GridLength(num5, GridUnitType.Star),
                                    MinWidth = 0.0
                                });
                            }
                            else
                            {
                                // Star columns share space in proportion to num5, so the pixel
                                // counts act as weights.
                                this.grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition
                                {
                                    Width = new GridLength(num5, GridUnitType.Star),
                                    MinWidth = (double)num9
                                });
                            }
                        }
                    }
                    num4 += num5;
                }
                catch (Exception ex4)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Free space section exception error=" + ex4.Message);
                }
                // For resizable partitions the column width is converted back into a length and
                // stored on the partition. The caption drawn below then shows that value.
                bool flag22 = !devicePartitions.StaticSize;
                if (flag22)
                {
                    try
                    {
                        // Status 1 lowers mPartCount by one for this conversion only; it is raised
                        // back after the write.
                        bool flag23 = addRemoveStatus == 1;
                        if (flag23)
                        {
                            this.mPartCount -= 1U;
                        }
                        ulong num11 = 0UL;
                        // The MinWidth of the column just added picks the formula. Nonzero scales
                        // only the pixels above the reserved minimum, and zero scales the full
                        // width.
                        double minWidth = this.grdTab5TrgParts.ColumnDefinitions[ (int)num ].MinWidth;
                        double num13;
                        if (minWidth != 0.0)
                        {
                            double num12 = (double)mTotalGridSize;
                            num13 = (double)this.mPartCount * (double)this.mMinimumGridSize;
                            double num14 = num12 - num13;
                            // Pixels above the reserved minimum, as a share of all shareable
                            // pixels, are applied to the capacity not already claimed by
                            // zero-pixel partitions. Example: 160 pixels, minimum 20, 800 total
                            // and 5 partitions gives 140 / 700, which is 0.2 of that capacity.
                            num11 = (ulong)((double)(num5 - this.mMinimumGridSize) / num14 * (double)(this.mDeviceCapacity - this.mMinimumPartitionCapacity));
                        }
                        else
                        {
                            // A column filling exactly all shareable pixels is given the whole
                            // device capacity.
                            bool flag24 = num5 == mTotalGridSize - this.mPartCount * this.mMinimumGridSize;
                            if (flag24)
                            {
                                num11 = this.mDeviceCapacity;
                            }
                            else
                            {
                                double num12 = (double)num5;
                                num13 = (double)mTotalGridSize - (double)this.mPartCount * (double)this.mMinimumGridSize;
                                double num14 = num12 / num13;
                                num11 = (ulong)(num14 * (double)(this.mDeviceCapacity - this.mMinimumPartitionCapacity));
                            }
                            // Status 2 raises mPartCount only in this zero-MinWidth branch, and
                            // nothing in this method lowers it again.
                            bool flag25 = addRemoveStatus == 2;
                            if (flag25)
                            {
                                this.mPartCount += 1U;
                            }
                        }
                        // This is the same equality as the full-width test above, so a column
                        // spanning every shareable pixel keeps its loaded length. A zero result
                        // also leaves the length untouched.
                        bool flag26 = num11 != 0UL && mTotalGridSize - num5 != this.mPartCount * this.mMinimumGridSize;
                        if (flag26)
                        {
                            devicePartitions.PartitionLength = num11;
                        }
                        bool flag27 = addRemoveStatus == 1;
                        if (flag27)
                        {
                            this.mPartCount += 1U;
                        }
                    }
                    catch (Exception ex5)
                    {
                        MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Grid column sextion exception error=" + ex5.Message);
                    }
                }
                try
                {
                    // This finds the first resizable partition at or after this column, and falls
                    // back to mPartCount when all the remaining ones are static. A static column
                    // therefore reports through the caption of the next resizable partition.
                    int num15 = (int)this.mPartCount;
                    int num16 = (int)num;
                    while ((long)num16 < (long)((ulong)(this.mPartCount + 1U)))
                    {
                        bool flag28 = (long)num16 >= (long)((ulong)this.mPartCount);
                        if (flag28)
                        {
                            break;
                        }
                        bool staticSize2 = this.mTargetPartitions[ num16 ].StaticSize;
                        if (!staticSize2)
                        {
                            num15 = num16;
                            break;
                        }
                        num16++;
                    }
                    // mColumnLookup maps the grid column to that partition index, and
                    // mTextBlockLookup maps it to that partition's caption block.
                    this.mColumnLookup[(int)num] = num15;
                    // Format comes from the partition's own entry, indexed by number minus one.
                    this.mFormatLookup[(int)num] = this.mTargetPartitions[(int)((long)devicePartitions.PartitionNumber - 1L)].Format;
                    switch (num15)
                    {
                    case 0:
                        this.mTextBlockLookup[(int)num] = this.tbCap1;
                        break;
                    case 1:
                        this.mTextBlockLookup[(int)num] = this.tbCap2;
                        break;
                    case 2:
                        this.mTextBlockLookup[(int)num] = this.tbCap3;
                        break;
                    case 3:
                        this.mTextBlockLookup[(int)num] = this.tbCap4;
                        break;
                    case 4:
                        this.mTextBlockLookup[(int)num] = this.tbCap5;
                        break;
                    case 5:
                        this.mTextBlockLookup[(int)num] = this.tbCap6;
                        break;
                    case 6:
                        this.mTextBlockLookup[(int)num] = this.tbCap7;
                        break;
                    case 7:
                        this.mTextBlockLookup[(int)num] = this.tbCap8;
                        break;
                    case 8:
                        this.mTextBlockLookup[(int)num] = this.tbCap9;
                        break;
                    case 9:
                        this.mTextBlockLookup[(int)num] = this.tbCap10;
                        break;
                    case 10:
                        this.mTextBlockLookup[(int)num] = this.tbCap11;
                        break;
                    case 11:
                        this.mTextBlockLookup[(int)num] = this.tbCap12;
                        break;
                    case 12:
                        this.mTextBlockLookup[(int)num] = this.tbCap13;
                        break;
                    case 13:
                        this.mTextBlockLookup[(int)num] = this.tbCap14;
                        break;
                    case 14:
                        this.mTextBlockLookup[(int)num] = this.tbCap15;
                        break;
                    case 15:
                        this.mTextBlockLookup[(int)num] = this.tbCap16;
                        break;
                    case 16:
                        this.mTextBlockLookup[(int)num] = this.tbCap17;
                        break;
                    }
                    bool flag29 = devicePartitions.VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace);
                    if (flag29)
                    {
                        // The seventeenth partition and the one numbered mClosedPartitionNumber
                        // use the Max style.
                        bool flag30 = devicePartitions.PartitionNumber == 17 || (int)devicePartitions.PartitionNumber == this.mClosedPartitionNumber;
                        if (flag30)
                        {
                            // PartitionLength counts 512-byte sectors, and multiplying by 512
                            // gives bytes for ToFileSize.
                            progressColumn.CreateProgressColumn((Style)this.FindResource("MaxFreeSpaceProgressStyle"), AppStrings.CreateVol_FreeSpace, BackupUtilities.ExtensionMethods.ToFileSize(devicePartitions.PartitionLength * 512UL), (int)num);
                        }
                        else
                        {
                            progressColumn.CreateProgressColumn((Style)this.FindResource("FreeSpaceProgressStyle"), AppStrings.CreateVol_FreeSpace, BackupUtilities.ExtensionMethods.ToFileSize(devicePartitions.PartitionLength * 512UL), (int)num);
                        }
                    }
                    else
                    {
                        // Maintenance partitions are passed no minimum width or minimum size.
                        bool maintenance = devicePartitions.Maintenance;
                        if (maintenance)
                        {
                            progressColumn.CreateProgressColumn((Style)this.FindResource("NormalProgressStyle"), devicePartitions.VolumeLabel, BackupUtilities.ExtensionMethods.ToFileSize(devicePartitions.PartitionLength * 512UL) + " " + devicePartitions.Format, (int)num);
                        }
                        else
                        {
                            progressColumn.CreateProgressColumn((Style)this.FindResource("NormalProgressStyle"), devicePartitions.VolumeLabel, BackupUtilities.ExtensionMethods.ToFileSize(devicePartitions.PartitionLength * 512UL) + " " + devicePartitions.Format, (int)num, num9, num10);
                        }
                    }
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> Set ProgressBar -> OK");
                }
                catch (Exception ex6)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Column length section exception error=" + ex6.Message);
                }
                try
                {
                    bool flag31 = false;
                    // The first and last partitions get a splitter when they are resizable and not
                    // free space. A middle resizable partition gets one when the next partition is
                    // resizable or is the last, or when the partition after it is resizable.
                    bool flag32 = (devicePartitions.PartitionNumber == 1 || devicePartitions.PartitionNumber == this.mPartCount) && !this.mTargetPartitions[ (int)(devicePartitions.PartitionNumber - 1) ].StaticSize;
                    if (flag32)
                    {
                        if (!devicePartitions.VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace))
                        {
                            flag31 = true;
                        }
                    }
                    else if (!this.mTargetPartitions[(int)(devicePartitions.PartitionNumber - 1)].StaticSize && (!this.mTargetPartitions[ (int)devicePartitions.PartitionNumber ].StaticSize || (int)(devicePartitions.PartitionNumber + 1) == (int)this.mPartCount || !this.mTargetPartitions[(int)(devicePartitions.PartitionNumber + 1)].StaticSize))
                    {
                        flag31 = true;
                    }
                    bool flag33 = flag31;
                    if (flag33)
                    {
                        GridSplitter gridSplitter = new GridSplitter();
                        gridSplitter.Background = Brushes.Transparent;
                        // The -1 left margin pulls the splitter one pixel left over the column
                        // boundary. The -28 bottom margin stretches it 28 pixels below the grid.
                        gridSplitter.Margin = new Thickness(-1.0, 0.0, 1.0, -28.0);
                        gridSplitter.HorizontalAlignment = HorizontalAlignment.Left;
                        gridSplitter.VerticalAlignment = VerticalAlignment.Stretch;
                        gridSplitter.MouseMove += this.ProgressSplitter_MouseMove;
                        gridSplitter.PreviewMouseLeftButtonDown += this.ProgressSplitter_LeftButtonDown;
                        gridSplitter.PreviewMouseLeftButtonUp += this.ProgressSplitter_LeftButtonUp;
                        bool flag34 = devicePartitions.PartitionNumber == this.mPartCount;
                        if (flag34)
                        {
                            // The last partition's splitter works against the trailing free-space
                            // column.
                            gridSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndCurrent;
                        }
                        else
                        {
                            bool flag35 = devicePartitions.PartitionNumber < this.mPartCount && this.mTargetPartitions[ (int)devicePartitions.PartitionNumber ].StaticSize;
                            if (flag35)
                            {
                                gridSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
                            }
                            else
                            {
                                gridSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndCurrent;
                            }
                        }
                        gridSplitter.ShowsPreview = false;
                        gridSplitter.Style = (Style)this.FindResource("gridSplitterVerticalStyle");
                        // The splitter sits at the left edge of the next column.
                        // PreviousAndCurrent resizes this column against that one. PreviousAndNext
                        // skips a static next column and resizes this column against the one after
                        // it.
                        Grid.SetColumn(gridSplitter, (int)num + 1);
                        // mSplitterIndex keeps the child index of the newest splitter, and
                        // mSplitterCount keeps the running total.
                        this.mSplitterIndex = this.grdTab5TrgParts.Children.Add(gridSplitter);
                        this.mSplitterCount++;
                    }
                    // num is the grid column for the next partition and advances only here, after
                    // the splitter step.
                    num++;
                }
                catch (Exception ex7)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Splitter section exception error=" + ex7.Message);
                }
            }
            // The close button and the trailing free-space column are skipped for status 1 and
            // when no column was drawn.
            bool flag36 = addRemoveStatus != 1 && num != 0UL;
            if (flag36)
            {
                try
                {
                    // The close button goes on the last drawn column, or one column earlier for
                    // status 2.
                    bool flag37 = addRemoveStatus != 2;
                    if (flag37)
                    {
                        Grid.SetColumn(this.btnClose, (int)num - 1);
                        this.mCurrentCloseColumn = num;
                    }
                    else
                    {
                        Grid.SetColumn(this.btnClose, (int)num - 2);
                        this.mCurrentCloseColumn = num - 1UL;
                    }
                    // When the layout does not already end in free space, a zero-width star column
                    // is appended at index num. That is the column the last partition's splitter
                    // was placed in, so it has something to push into. MinWidth 0 lets it stay
                    // collapsed.
                    bool flag38 = !this.mTargetPartitions[this.mTargetPartitions.Count - 1].VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace);
                    if (flag38)
                    {
                        this.grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = new GridLength(0.0, GridUnitType.Star),
                            MinWidth = 0.0
                        });
                        this.mColumnLookup[ num ] = (int)num;
                        string key = "FreeSpaceProgressStyle";
                        // Column 16 is the seventeenth slot, so it gets the Max style, as does
                        // mClosedPartitionNumber.
                        bool flag39 = num == 16 || (int)num == this.mClosedPartitionNumber;
                        if (flag39)
                        {
                            key = "MaxFreeSpaceProgressStyle";
                        }
                        ulong num17 = num + 1UL;
                        // num17 - 1 equals num, so column index k uses control set k + 1. Sets 16
                        // and 17 always use the Max style.
                        switch (num17 - 1UL)
                        {
                        case 0UL:
                            this.mPc1 = new ProgressColumn(this.pb1, this.tbVol1, this.tbCap1, this.tbTab5FormatProgress1, null, null);
                            this.mPc1.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 1UL:
                            this.mPc2 = new ProgressColumn(this.pb2, this.tbVol2, this.tbCap2, this.tbTab5FormatProgress2, null, null);
                            this.mPc2.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 2UL:
                            this.mPc3 = new ProgressColumn(this.pb3, this.tbVol3, this.tbCap3, this.tbTab5FormatProgress3, null, null);
                            this.mPc3.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 3UL:
                            this.mPc4 = new ProgressColumn(this.pb4, this.tbVol4, this.tbCap4, this.tbTab5FormatProgress4, null, null);
                            this.mPc4.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 4UL:
                            this.mPc5 = new ProgressColumn(this.pb5, this.tbVol5, this.tbCap5, this.tbTab5FormatProgress5, null, null);
                            this.mPc5.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 5UL:
                            this.mPc6 = new ProgressColumn(this.pb6, this.tbVol6, this.tbCap6, this.tbTab5FormatProgress6, null, null);
                            this.mPc6.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 6UL:
                            this.mPc7 = new ProgressColumn(this.pb7, this.tbVol7, this.tbCap7, this.tbTab5FormatProgress7, null, null);
                            this.mPc7.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 7UL:
                            this.mPc8 = new ProgressColumn(this.pb8, this.tbVol8, this.tbCap8, this.tbTab5FormatProgress8, null, null);
                            this.mPc8.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 8UL:
                            this.mPc9 = new ProgressColumn(this.pb9, this.tbVol9, this.tbCap9, this.tbTab5FormatProgress9, null, null);
                            this.mPc9.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 9UL:
                            this.mPc10 = new ProgressColumn(this.pb10, this.tbVol10, this.tbCap10, this.tbTab5FormatProgress10, null, null);
                            this.mPc10.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 10UL:
                            this.mPc11 = new ProgressColumn(this.pb11, this.tbVol11, this.tbCap11, this.tbTab5FormatProgress11, null, null);
                            this.mPc11.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 11UL:
                            this.mPc12 = new ProgressColumn(this.pb12, this.tbVol12, this.tbCap12, this.tbTab5FormatProgress12, null, null);
                            this.mPc12.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 12UL:
                            this.mPc13 = new ProgressColumn(this.pb13, this.tbVol13, this.tbCap13, this.tbTab5FormatProgress13, null, null);
                            this.mPc13.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 13UL:
                            this.mPc14 = new ProgressColumn(this.pb14, this.tbVol14, this.tbCap14, this.tbTab5FormatProgress14, null, null);
                            this.mPc14.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 14UL:
                            this.mPc15 = new ProgressColumn(this.pb15, this.tbVol15, this.tbCap15, this.tbTab5FormatProgress15, null, null);
                            this.mPc15.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 15UL:
                            this.mPc16 = new ProgressColumn(this.pb16, this.tbVol16, this.tbCap16, this.tbTab5FormatProgress16, null, null);
                            this.mPc16.CreateProgressColumn((Style)this.FindResource("MaxFreeSpaceProgressStyle"), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        case 16UL:
                            this.mPc17 = new ProgressColumn(this.pb17, this.tbVol17, this.tbCap17, this.tbTab5FormatProgress17, null, null);
                            this.mPc17.CreateProgressColumn((Style)this.FindResource("MaxFreeSpaceProgressStyle"), AppStrings.CreateVol_FreeSpace, null, (int)num);
                            break;
                        }
                    }
                }
                catch (Exception ex8)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Free space column section exception error=" + ex8.Message);
                }
            }
            bool flag40 = addRemoveStatus == 0;
            if (flag40)
            {
                // The capacity and pixel budgets are captured only on a fresh load. Status 1 and 2
                // keep the values from that load.
                this.mAvailDisplayCapacity = this.mDeviceCapacity - this.mMinimumPartitionCapacity;
                this.mAvailDisplayPixels = mTotalGridSize - this.mPartCount * this.mMinimumGridSize;
            }
            this.lblTab5Calculating.Visibility = Visibility.Hidden;
            this.stackDefaultParts.Visibility = Visibility.Visible;
            // This is set after any redraw that reaches this point, including ones where later
            // sections only logged exceptions.
            mIsSourceDiskReady = true;
        }
    }
}
