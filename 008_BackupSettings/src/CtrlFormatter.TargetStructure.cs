/*
 * Draws the target disk as a row of grid columns, one per partition, and turns column widths back
 * into partition lengths. When addRemoveStatus is 0 it first reloads the device list and the
 * target layout, and it bails out if no layout loads. Each partition then gets a column width in
 * proportion to its sector length, a column definition, a ProgressColumn and, where the rules
 * allow, a GridSplitter. A trailing free-space column and the close button come last. The lookup
 * arrays (mColumnLookup, mFormatLookup, mTextBlockLookup, mMinPartSizeLookup) are filled here so
 * that the splitter mouse handlers can use them.
 */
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
        /// addRemoveStatus 0 is the full load: only that value reloads devices and partitions and
        /// recomputes mTotalDiskPixelSize, mAvailDisplayCapacity and mAvailDisplayPixels. Value 1
        /// lowers mPartCount for the length calculation only and skips placing the close button.
        /// Value 2 can treat a trailing free-space entry as the last partition, raises mPartCount
        /// for free-space columns, and puts the close button one column earlier. Other values
        /// redraw from the state already loaded.
        /// </summary>
        public void DisplayTargetPartitionStructure(int addRemoveStatus)
        {
            // Old splitters and column definitions are removed first, because the loop below adds
            // one column per partition and places splitters by column index. Anything left over
            // would shift every index.
            this.RemoveSplitterBars();
            this.grdTab5TrgParts.ColumnDefinitions.Clear();
            this.grdTab5TrgParts.Visibility = Visibility.Visible;
            // partitionPosition is the grid column index of the partition being drawn.
            // subGridWidthTotal is the number of grid pixels not yet handed out to a column.
            ulong partitionPosition;
            ulong subGridWidthTotal;
            if (addRemoveStatus == 0)
            {
                try
                {
                    // The config-change check first runs after 5000 ms and then every 2000 ms.
                    // Each status-0 call assigns a new timer to the field.
                    mDefaultConfigTimer = new System.Threading.Timer(new CheckConfigChangeThread().IsDefaultPartitionsChanged, null, 5000, 2000);
                    if (!mMainWin.mDevice.IsVhdDevice)
                    {
                    	// The selection is saved because clearing DataContext and binding the
                    	// reloaded list resets it. It is put back unless this is a restore run or
                    	// nothing was selected (-1).
                    	int selectedIndex = mMainWin.mBootTargetPage.listView1.SelectedIndex;
                        mMainWin.mBootTargetPage.listView1.DataContext = null;
                        // Reloading refreshes mDevice from the device list's target pointer, so
                        // the DeviceSignature read just below belongs to the fresh list.
                        mMainWin.devices._devices = mMainWin.devices.LoadDevices(mMainWin.mBootTargetPage.mIsFlashDriveList, false, false);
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
                    if (this.mTargetPartitions == null)
                    {
                        this.mTargetPartitions = this.LoadPartitions("0x00000000");
                        this.mTargetPartitionsOrig = this.LoadPartitions("0x00000000");
                    }
                    else
                    {
                        this.mTargetPartitionsOrig = this.LoadPartitions(mMainWin.mDevice.DeviceSignature);
                    }
                    // This is still null only when the fixed-signature load failed as well.
                    if (this.mTargetPartitions == null)
                    {
                        // mIsTargetDevTooSmall stays true after this return. On a later call that
                        // loads, it switches on the excluded-data reductions in the loop. The
                        // first failure returns with no message. For example: call 1 fails (count
                        // 1, silent), call 2 fails (count 2, popup), and a success resets the
                        // count to 0.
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
                    // mClosedPartitionNumber picks which free-space column gets the
                    // "MaxFreeSpaceProgressStyle" style, both in the loop and for the trailing
                    // column.
                    this.mClosedPartitionNumber = this.GetClosedPartitionNumber();
                    // Each partition reserves mMinimumGridSize pixels, and the rest is shared in
                    // proportion to length. Example: a 1000-pixel grid, 4 partitions and a
                    // 10-pixel minimum give 960 pixels to share.
                    this.mTotalDiskPixelSize = mTotalGridSize - this.mPartCount * this.mMinimumGridSize; 
                    // The GPT flag is taken from the source device, not the target.
                    this.mIsGpt = mMainWin.devices.mSourceDevicePtr.IsGptDevice;
                }
                catch (Exception ex)
                {
                    // A failure here is only logged. Drawing continues with whatever the partition
                    // fields held before.
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Load partitions section exception error=" + ex.Message);
                }
            }
            this.lblTab5Calculating.Visibility = Visibility.Hidden;
            MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Entry -> Partition Count=" + this.mPartCount.ToString());
            // Each redraw starts at column 0 with the full grid width unclaimed.
            partitionPosition = 0;
            subGridWidthTotal = mTotalGridSize;
            // sumLargestSizes adds up the column widths that were added. columnWidth carries each
            // partition's pixel width through the sizing, min-width and length sections.
            ulong sumLargestSizes = 0UL;
            ulong columnWidth = 0UL;
            // All 17 control sets are hidden first. Only the sets for the partitions in
            // mTargetPartitions, plus the trailing free-space set, are set up again through
            // ProgressColumn below.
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
            // Every column-to-partition mapping is reset to 0. The loop and the trailing column
            // step fill in the slots that are in use.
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
            this.mColumnLookup[mMaxPartitions] = 0;
            // The format strings are cleared. Each drawn column then gets the format of its
            // partition at the same slot.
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
            this.mFormatLookup[mMaxPartitions] = "";
            // Defaults: slot k points to caption tbCap(k+1), and slot mMaxPartitions points to
            // tbCap17. The loop may point a slot to a later partition's caption instead.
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
            this.mTextBlockLookup[mMaxPartitions] = this.tbCap17;
            // Only column 0 (the minimum size) of each row is reset to mMinimumVolumeSize. Column
            // 1 keeps its old value until the loop overwrites it.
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
            mMinPartSizeLookup[mMaxPartitions, 0] = this.mMinimumVolumeSize;
            subGridWidthTotal = mTotalGridSize;
            // mMinimumPartitionCapacity gathers the capacity of partitions too small to get any
            // proportional pixels. Those amounts are later taken out of mDeviceCapacity before
            // widths become lengths.
            this.mMinimumPartitionCapacity = 0UL;
            // PartitionNumber - 1 is used as an index into both mSourcePartitions and
            // mTargetPartitions. The loop therefore relies on entries being numbered from 1 in
            // list order.
            foreach (DevicePartitions devicePartitions in this.mTargetPartitions)
            {
                // A partition with no matching lettered source partition keeps an empty path, a
                // null DriveInfo and zero exclusion.
                string drivePath = string.Empty;
                DriveInfo driveInfo = null;
                ulong excludedSize = 0UL;
                try
                {
                    // The Count check comes before the index, so target partitions numbered past
                    // the source list never index it.
                    if ((int)devicePartitions.PartitionNumber <= mSourcePartitions.Count && mSourcePartitions[(int)devicePartitions.PartitionNumber - 1].DriveLetter != string.Empty)
                    {
                        // The path is built as an upper-cased letter plus ":\", which is the form
                        // used as a key in mFolderBuckets.
                        drivePath = mSourcePartitions[(int)devicePartitions.PartitionNumber - 1].DriveLetter.ToUpper() + ":\\";
                        driveInfo = new DriveInfo(drivePath);
                        // Excluded data only shrinks the size when the target was found too small;
                        // otherwise excludedSize stays 0.
                        if ((int)devicePartitions.PartitionNumber <= mSourcePartitions.Count && this.mIsTargetDevTooSmall && ScanningForDataExclusion.Inst.mFolderBuckets.Contains(drivePath))
                        {
                            // Applying exclusions counts as a user change.
                            this.mUserChangesMade = true;
                            excludedSize = (ScanningForDataExclusion.Inst.mFolderBuckets[ drivePath ] as ScanningForDataExclusion.DictFolderBucket).SizeSelected;
                            // The drive is treated as the system drive when its letter equals the
                            // first character of the Windows folder path. Only that drive also
                            // subtracts the library bucket and, when their checkboxes exist and
                            // are checked, the temp and recycle-bin totals.
                            if (drivePath[0] == GetSpecialFolderPath.GetWindowsFolder()[0])
                            {
                                excludedSize += (ScanningForDataExclusion.Inst.mFolderBuckets[ ScanningForDataExclusion.Inst.LIBRARY_ICON + "\\" ] as ScanningForDataExclusion.DictFolderBucket).SizeSelected;
                                if (mMainWin.mReduceTransferPage.chkRemoveTemp != null)
                                {
                                    if (mMainWin.mReduceTransferPage.chkRemoveTemp.IsChecked.GetValueOrDefault())
                                    {
                                        excludedSize += ScanningForDataExclusion.Inst.mTempFolderTotal;
                                    }
                                }
                                if (mMainWin.mReduceTransferPage.chkEmptyRecycleBin != null)
                                {
                                    if (mMainWin.mReduceTransferPage.chkEmptyRecycleBin.IsChecked.GetValueOrDefault())
                                    {
                                        excludedSize += ScanningForDataExclusion.Inst.mRecycleBinTotal;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Exception error in DriveInfo section=" + ex.Message);
                    if (ex.InnerException != null)
                    {
                        MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: InnerException error in DriveInfo section=" + ex.InnerException.Message);
                    }
                    // Any failure while reading drive data stops the whole redraw. Columns added
                    // so far stay, and the final steps (close button, availability totals,
                    // mIsSourceDiskReady) are skipped.
                    return;
                }
                MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> Excluded size=" + excludedSize.ToString("n0"));
                ProgressColumn progressColumn = null;
                // Partitions 1 to 17 each bind their own numbered control set. Sets 16 and 17 are
                // built without the used-size text block and rectangle. Any other number leaves
                // progressColumn null.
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
                    this.mPc16 = new ProgressColumn(this.pb16, this.tbVol16, this.tbCap16, this.tbTab5FormatProgress16, null, null);
                    progressColumn = this.mPc16;
                    break;
                case 17:
                    this.mPc17 = new ProgressColumn(this.pb17, this.tbVol17, this.tbCap17, this.tbTab5FormatProgress17, null, null);
                    progressColumn = this.mPc17;
                    break;
                }
                ulong usedSize = 0UL;
                try
                {
                    // A status-2 call whose layout ends in a free-space entry with a nonzero
                    // length treats that entry (mPartCount + 1) as the last partition, so the free
                    // space takes the leftover pixels.
                    uint lastPartitionNumber = this.mPartCount;
                    if (addRemoveStatus == 2 && this.mTargetPartitions[this.mTargetPartitions.Count - 1].VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace) && this.mTargetPartitions[this.mTargetPartitions.Count - 1].PartitionLength > 0UL)
                    {
                        lastPartitionNumber += 1U;
                    }
                    // usedSize is in bytes, while PartitionLength is in 512-byte sectors. The
                    // multiplications by 512 further down convert between them.
                    usedSize = ScanningForDataExclusion.Inst.GetDriveSizeAdjustment(drivePath);
                    if (usedSize <= excludedSize)
                    {
                        // When the exclusions cover all used data, the used size is set to the
                        // fixed floor 209715200 instead of going below zero in unsigned
                        // arithmetic.
                        usedSize = 209715200UL;
                        MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Nagative partition size adjusted to 500MB");
                    }
                    else
                    {
                        usedSize -= excludedSize;
                    }
                    // The last partition takes every pixel still unclaimed, so rounding leftovers
                    // from earlier columns end up there. A partition of exactly 4294967296 sectors
                    // with no GPT name is always sized in proportion. Example: with 1000 pixels,
                    // earlier columns of 300 and 410 leave the last one 290.
                    if (devicePartitions.PartitionNumber == lastPartitionNumber && (devicePartitions.GptName != string.Empty || devicePartitions.PartitionLength != 4294967296UL))
                    {
                        columnWidth = subGridWidthTotal;
                    }
                    else
                    {
                        // Example: 1,000,000 sectors on a 4,000,000-sector device with 960
                        // shareable pixels gives 0.25 × 960 = 240 pixels. The conversion to an
                        // integer drops the fraction, so small partitions can come out as 0.
                        columnWidth = Convert.ToUInt64(Convert.ToDouble(devicePartitions.PartitionLength) / Convert.ToDouble(this.mDeviceCapacity) * Convert.ToDouble(this.mTotalDiskPixelSize));
                    }
                    // A partition that rounds to 0 pixels still needs capacity. Its full length,
                    // or its used size minus exclusions when exclusions apply, is set aside so
                    // that the pixel-to-length ratios below work only with the capacity that is
                    // drawn.
                    if (columnWidth == 0UL)
                    {
                        if (excludedSize == 0UL)
                        {
                            this.mMinimumPartitionCapacity += devicePartitions.PartitionLength;
                        }
                        else
                        {
                            if (usedSize > excludedSize)
                            {
                                this.mMinimumPartitionCapacity += ScanningForDataExclusion.Inst.GetDriveSizeAdjustment(drivePath) - excludedSize;
                            }
                        }
                    }
                    // Columns other than the last get their reserved minimum added on top. The
                    // last column already holds all remaining pixels.
                    if (devicePartitions.PartitionNumber != lastPartitionNumber && subGridWidthTotal != 0UL)
                    {
                        columnWidth += this.mMinimumGridSize;
                    }
                    subGridWidthTotal -= columnWidth;
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Exception error in partition sizing section=" + ex.Message);
                    if (ex.InnerException != null)
                    {
                        MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: InnerException error in partition sizing section=" + ex.InnerException.Message);
                    }
                    return;
                }
                MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> Column pixel size=" + columnWidth.ToString("n0"));
                MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> Remaining grid pixels=" + subGridWidthTotal.ToString("n0"));
                // Partitions without a lettered source drive keep the bare minimum column width
                // and a minimum size of 0.
                ulong minColumnWidth = this.mMinimumGridSize;
                ulong minPartitionSize = 0UL;
                try
                {
                    if ((int)devicePartitions.PartitionNumber <= mSourcePartitions.Count)
                    {
                        if (mSourcePartitions[(int)devicePartitions.PartitionNumber - 1].DriveLetter != string.Empty)
                        {
                            // Row layout: [i,0] is the bytes still in use after exclusions, and
                            // [i,1] is the free bytes plus the excluded bytes. A drive that is not
                            // ready counts as 2000 free bytes.
                            mMinPartSizeLookup[(int)devicePartitions.PartitionNumber - 1, 0] = usedSize;
                            mMinPartSizeLookup[(int)devicePartitions.PartitionNumber - 1, 1] = (driveInfo.IsReady ? ((ulong)driveInfo.TotalFreeSpace) : (ulong)2000L) + excludedSize;
                            // Used bytes are first turned into sectors (integer division by 512)
                            // and then scaled like the column widths, plus the reserved minimum.
                            // Example: 512,000,000 bytes = 1,000,000 sectors; on a
                            // 4,000,000-sector device with 960 pixels that is 240 + 10 = 250
                            // pixels.
                            minColumnWidth = Convert.ToUInt64(Convert.ToDouble(mMinPartSizeLookup[(int)devicePartitions.PartitionNumber - 1, 0] / 512UL) / Convert.ToDouble(this.mDeviceCapacity) * Convert.ToDouble(this.mTotalDiskPixelSize) + (double)this.mMinimumGridSize);
                            minPartitionSize = mMinPartSizeLookup[(int)devicePartitions.PartitionNumber - 1, 0];
                            // The minimum is capped at one pixel more than the column's own width.
                            if (minColumnWidth > columnWidth)
                            {
                                minColumnWidth = columnWidth + 1UL;
                            }
                        }
                        else
                        {
                            // With no drive letter, the stored minimum size is lowered to the
                            // source partition's byte length when that is smaller, so a small
                            // unlettered partition is not held to the default minimum.
                            if (mSourcePartitions[(int)devicePartitions.PartitionNumber - 1].PartitionLength * 512UL < mMinPartSizeLookup[(int)devicePartitions.PartitionNumber - 1, 0])
                            {
                                mMinPartSizeLookup[(int)devicePartitions.PartitionNumber - 1, 0] = mSourcePartitions[(int)devicePartitions.PartitionNumber - 1].PartitionLength * 512UL;
                            }
                        }
                    }
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> GridColumns=" + columnWidth.ToString());
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> minSize    =" + minColumnWidth.ToString("n0"));
                    // An unnamed partition of exactly 4294967296 sectors gets a fixed pixel
                    // column. Its range is bounded by minColumnWidth below and by its computed
                    // width above, so it can shrink but not grow.
                    if (devicePartitions.PartitionLength == 4294967296UL && devicePartitions.GptName == string.Empty)
                    {
                        this.grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = new GridLength(columnWidth, GridUnitType.Pixel),
                            MinWidth = minColumnWidth, MaxWidth = columnWidth
                        });
                    }
                    else
                    {
                        // A partition marked StaticSize is locked to its computed pixel width.
                        if (devicePartitions.StaticSize)
                        {
                            this.grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition
                            {
                                Width = new GridLength(columnWidth, GridUnitType.Pixel),
                                MinWidth = columnWidth, MaxWidth = columnWidth
                            });
                        }
                        else
                        {
                            // Free space is a star column with no minimum, so neighbouring
                            // splitters can push it down to nothing.
                            if (devicePartitions.VolumeLabel == AppStrings.CreateVol_FreeSpace)
                            {
                                this.grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition
                                {
                                    Width = new GridLength(columnWidth, GridUnitType.Star),
                                    MinWidth = 0.0
                                });
                            }
                            else
                            {
                                // Star columns share space in proportion to columnWidth, so the pixel
                                // counts act as weights.
                                this.grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition
                                {
                                    Width = new GridLength(columnWidth, GridUnitType.Star),
                                    MinWidth = minColumnWidth
                                });
                            }
                        }
                    }
                    sumLargestSizes += columnWidth;
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Free space section exception error=" + ex.Message);
                }
                // Only resizable partitions get their length recalculated from their column width.
                // StaticSize partitions keep their stored length.
                if (!devicePartitions.StaticSize)
                {
                    try
                    {
                        if (addRemoveStatus == 1)
                        {
                            this.mPartCount -= 1U;
                        }
                        ulong newPartitionLength = 0UL;
                        // The column at partitionPosition is this partition's own column, as long
                        // as each earlier iteration added exactly one column definition.
                        double minWidth = this.grdTab5TrgParts.ColumnDefinitions[ (int)partitionPosition ].MinWidth;
                        double gridPixels;
                        if (minWidth != 0.0)
                        {
                            double totalPixels = mTotalGridSize;
                            gridPixels = (double)this.mPartCount * (double)this.mMinimumGridSize;
                            double shareablePixels = totalPixels - gridPixels;
                            newPartitionLength = (ulong)((double)(columnWidth - this.mMinimumGridSize) / shareablePixels * (double)(this.mDeviceCapacity - this.mMinimumPartitionCapacity));
                        }
                        else
                        {
                            // For a free-space column with no minimum, a width equal to all
                            // shareable pixels maps straight to the full device capacity. Any
                            // other width is scaled in proportion.
                            if (columnWidth == mTotalGridSize - this.mPartCount * this.mMinimumGridSize)
                            {
                                newPartitionLength = this.mDeviceCapacity;
                            }
                            else
                            {
                                double columnPixels = columnWidth;
                                gridPixels = (double)mTotalGridSize - (double)this.mPartCount * (double)this.mMinimumGridSize;
                                double widthRatio = columnPixels / gridPixels;
                                newPartitionLength = (ulong)(widthRatio * (double)(this.mDeviceCapacity - this.mMinimumPartitionCapacity));
                            }
                            // For status 2, mPartCount is raised here, only for free-space
                            // columns, and nothing lowers it again in this method.
                            if (addRemoveStatus == 2)
                            {
                                this.mPartCount += 1U;
                            }
                        }
                        // The new length is written only when it is nonzero and the column does
                        // not span exactly the shareable pixels. Otherwise the stored
                        // PartitionLength stays as loaded.
                        if (newPartitionLength != 0UL && mTotalGridSize - columnWidth != this.mPartCount * this.mMinimumGridSize)
                        {
                            devicePartitions.PartitionLength = newPartitionLength;
                        }
                        if (addRemoveStatus == 1)
                        {
                            this.mPartCount += 1U;
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Grid column sextion exception error=" + ex.Message);
                    }
                }
                try
                {
                    // The scan finds the first resizable partition at or after this column, with
                    // mPartCount as the result when there is none. Example: a static partition at
                    // 0 and a resizable one at 1 map column 0 to partition 1.
                    int resizablePartitionIndex = (int)this.mPartCount;
                    int partitionIndex = (int)partitionPosition;
                    while (partitionIndex < this.mPartCount + 1U)
                    {
                        if (partitionIndex >= this.mPartCount)
                        {
                            break;
                        }
                        if (!this.mTargetPartitions[ partitionIndex ].StaticSize)
                        {
                            resizablePartitionIndex = partitionIndex;
                            break;
                        }
                        partitionIndex++;
                    }
                    this.mColumnLookup[(int)partitionPosition] = resizablePartitionIndex;
                    this.mFormatLookup[(int)partitionPosition] = this.mTargetPartitions[(int)devicePartitions.PartitionNumber - 1].Format;
                    // The column's caption lookup points to the caption of the resizable partition
                    // found above. An index with no case here (such as mPartCount) keeps the
                    // default caption for this slot.
                    switch (resizablePartitionIndex)
                    {
                    case 0:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap1;
                        break;
                    case 1:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap2;
                        break;
                    case 2:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap3;
                        break;
                    case 3:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap4;
                        break;
                    case 4:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap5;
                        break;
                    case 5:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap6;
                        break;
                    case 6:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap7;
                        break;
                    case 7:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap8;
                        break;
                    case 8:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap9;
                        break;
                    case 9:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap10;
                        break;
                    case 10:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap11;
                        break;
                    case 11:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap12;
                        break;
                    case 12:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap13;
                        break;
                    case 13:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap14;
                        break;
                    case 14:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap15;
                        break;
                    case 15:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap16;
                        break;
                    case 16:
                        this.mTextBlockLookup[(int)partitionPosition] = this.tbCap17;
                        break;
                    }
                    if (devicePartitions.VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace))
                    {
                        // Partition 17, or the partition matching mClosedPartitionNumber, uses the
                        // Max free-space style. Other free space uses the plain one. Sizes are
                        // shown as bytes, which is sectors times 512.
                        if (devicePartitions.PartitionNumber == 17 || (int)devicePartitions.PartitionNumber == this.mClosedPartitionNumber)
                        {
                            progressColumn.CreateProgressColumn((Style)this.FindResource("MaxFreeSpaceProgressStyle"), AppStrings.CreateVol_FreeSpace, BackupUtilities.ExtensionMethods.ToFileSize(devicePartitions.PartitionLength * 512UL), (int)partitionPosition);
                        }
                        else
                        {
                            progressColumn.CreateProgressColumn((Style)this.FindResource("FreeSpaceProgressStyle"), AppStrings.CreateVol_FreeSpace, BackupUtilities.ExtensionMethods.ToFileSize(devicePartitions.PartitionLength * 512UL), (int)partitionPosition);
                        }
                    }
                    else
                    {
                        // Maintenance partitions are created without the minimum column width and
                        // minimum size. Other partitions pass both values on to their
                        // ProgressColumn.
                        if (devicePartitions.Maintenance)
                        {
                            progressColumn.CreateProgressColumn((Style)this.FindResource("NormalProgressStyle"), devicePartitions.VolumeLabel, BackupUtilities.ExtensionMethods.ToFileSize(devicePartitions.PartitionLength * 512UL) + " " + devicePartitions.Format, (int)partitionPosition);
                        }
                        else
                        {
                            progressColumn.CreateProgressColumn((Style)this.FindResource("NormalProgressStyle"), devicePartitions.VolumeLabel, BackupUtilities.ExtensionMethods.ToFileSize(devicePartitions.PartitionLength * 512UL) + " " + devicePartitions.Format, (int)partitionPosition, minColumnWidth, minPartitionSize);
                        }
                    }
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" + devicePartitions.PartitionNumber.ToString() + " -> Set ProgressBar -> OK");
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Column length section exception error=" + ex.Message);
                }
                try
                {
                    bool addSplitter = false;
                    // The first or last partition gets a splitter when it is resizable and not
                    // free space. A middle partition gets one when it is resizable and the next
                    // partition is resizable, the next one is the last, or the one after the next
                    // is resizable.
                    if ((devicePartitions.PartitionNumber == 1 || devicePartitions.PartitionNumber == this.mPartCount) && !this.mTargetPartitions[ devicePartitions.PartitionNumber - 1 ].StaticSize)
                    {
                        if (!devicePartitions.VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace))
                        {
                            addSplitter = true;
                        }
                    }
                    else if (!this.mTargetPartitions[devicePartitions.PartitionNumber - 1].StaticSize && (!this.mTargetPartitions[ (int)devicePartitions.PartitionNumber ].StaticSize || devicePartitions.PartitionNumber + 1 == (int)this.mPartCount || !this.mTargetPartitions[devicePartitions.PartitionNumber + 1].StaticSize))
                    {
                        addSplitter = true;
                    }
                    if (addSplitter)
                    {
                        GridSplitter gridSplitter = new GridSplitter();
                        gridSplitter.Background = Brushes.Transparent;
                        // The negative bottom margin stretches the splitter 28 units below the
                        // row, and the -1 left margin puts it on the column edge.
                        gridSplitter.Margin = new Thickness(-1.0, 0.0, 1.0, -28.0);
                        gridSplitter.HorizontalAlignment = HorizontalAlignment.Left;
                        gridSplitter.VerticalAlignment = VerticalAlignment.Stretch;
                        gridSplitter.MouseMove += this.ProgressSplitter_MouseMove;
                        gridSplitter.PreviewMouseLeftButtonDown += this.ProgressSplitter_LeftButtonDown;
                        gridSplitter.PreviewMouseLeftButtonUp += this.ProgressSplitter_LeftButtonUp;
                        // The last partition's splitter resizes its own column and the trailing
                        // column it sits in. When the next partition is StaticSize, the splitter
                        // skips over it and resizes this column and the one after the static
                        // column. Otherwise it resizes this column and the next.
                        if (devicePartitions.PartitionNumber == this.mPartCount)
                        {
                            gridSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndCurrent;
                        }
                        else
                        {
                            if (devicePartitions.PartitionNumber < this.mPartCount && this.mTargetPartitions[ (int)devicePartitions.PartitionNumber ].StaticSize)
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
                        // Because the splitter sits at the left edge of the next column, it marks
                        // the boundary between this partition and the one after it.
                        Grid.SetColumn(gridSplitter, (int)partitionPosition + 1);
                        // mSplitterIndex holds only the Children index of the most recently added
                        // splitter. mSplitterCount counts all of them.
                        this.mSplitterIndex = this.grdTab5TrgParts.Children.Add(gridSplitter);
                        this.mSplitterCount++;
                    }
                    // partitionPosition is the grid column for the next partition and advances only here, after
                    // the splitter step.
                    partitionPosition++;
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Splitter section exception error=" + ex.Message);
                }
            }
            // The trailing steps are skipped for status 1 and when no partition column was drawn.
            if (addRemoveStatus != 1 && partitionPosition != 0UL)
            {
                try
                {
                    // The close button goes in the last partition's column. For status 2 it goes
                    // one column earlier, and mCurrentCloseColumn records the chosen index.
                    if (addRemoveStatus != 2)
                    {
                        Grid.SetColumn(this.btnClose, (int)partitionPosition - 1);
                        this.mCurrentCloseColumn = partitionPosition;
                    }
                    else
                    {
                        Grid.SetColumn(this.btnClose, (int)partitionPosition - 2);
                        this.mCurrentCloseColumn = partitionPosition - 1UL;
                    }
                    // When the layout does not already end in free space, a zero-width star column
                    // is appended at index partitionPosition. That is the column the last partition's splitter
                    // was placed in, so it has something to push into. MinWidth 0 lets it stay
                    // collapsed.
                    if (!this.mTargetPartitions[this.mTargetPartitions.Count - 1].VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace))
                    {
                        this.grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = new GridLength(0.0, GridUnitType.Star),
                            MinWidth = 0.0
                        });
                        // The trailing column maps to itself, because there is no partition after
                        // it to resize.
                        this.mColumnLookup[ partitionPosition ] = (int)partitionPosition;
                        string key = "FreeSpaceProgressStyle";
                        // Example: with 3 partitions the trailing column is index 3. It uses the
                        // Max style only if mClosedPartitionNumber is 3, and index 16 always
                        // qualifies.
                        if (partitionPosition == 16 || (int)partitionPosition == this.mClosedPartitionNumber)
                        {
                            key = "MaxFreeSpaceProgressStyle";
                        }
                        ulong controlSetNumber = partitionPosition + 1UL;
                        // controlSetNumber - 1 equals partitionPosition, so column index k uses control set k + 1. Sets 16
                        // and 17 always use the Max style.
                        switch (controlSetNumber - 1UL)
                        {
                        case 0UL:
                            // Each trailing free-space set is built without used-size parts and
                            // with a null size text, because this column has no partition length
                            // to show.
                            this.mPc1 = new ProgressColumn(this.pb1, this.tbVol1, this.tbCap1, this.tbTab5FormatProgress1, null, null);
                            this.mPc1.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 1UL:
                            this.mPc2 = new ProgressColumn(this.pb2, this.tbVol2, this.tbCap2, this.tbTab5FormatProgress2, null, null);
                            this.mPc2.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 2UL:
                            this.mPc3 = new ProgressColumn(this.pb3, this.tbVol3, this.tbCap3, this.tbTab5FormatProgress3, null, null);
                            this.mPc3.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 3UL:
                            this.mPc4 = new ProgressColumn(this.pb4, this.tbVol4, this.tbCap4, this.tbTab5FormatProgress4, null, null);
                            this.mPc4.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 4UL:
                            this.mPc5 = new ProgressColumn(this.pb5, this.tbVol5, this.tbCap5, this.tbTab5FormatProgress5, null, null);
                            this.mPc5.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 5UL:
                            this.mPc6 = new ProgressColumn(this.pb6, this.tbVol6, this.tbCap6, this.tbTab5FormatProgress6, null, null);
                            this.mPc6.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 6UL:
                            this.mPc7 = new ProgressColumn(this.pb7, this.tbVol7, this.tbCap7, this.tbTab5FormatProgress7, null, null);
                            this.mPc7.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 7UL:
                            this.mPc8 = new ProgressColumn(this.pb8, this.tbVol8, this.tbCap8, this.tbTab5FormatProgress8, null, null);
                            this.mPc8.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 8UL:
                            this.mPc9 = new ProgressColumn(this.pb9, this.tbVol9, this.tbCap9, this.tbTab5FormatProgress9, null, null);
                            this.mPc9.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 9UL:
                            this.mPc10 = new ProgressColumn(this.pb10, this.tbVol10, this.tbCap10, this.tbTab5FormatProgress10, null, null);
                            this.mPc10.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 10UL:
                            this.mPc11 = new ProgressColumn(this.pb11, this.tbVol11, this.tbCap11, this.tbTab5FormatProgress11, null, null);
                            this.mPc11.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 11UL:
                            this.mPc12 = new ProgressColumn(this.pb12, this.tbVol12, this.tbCap12, this.tbTab5FormatProgress12, null, null);
                            this.mPc12.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 12UL:
                            this.mPc13 = new ProgressColumn(this.pb13, this.tbVol13, this.tbCap13, this.tbTab5FormatProgress13, null, null);
                            this.mPc13.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 13UL:
                            this.mPc14 = new ProgressColumn(this.pb14, this.tbVol14, this.tbCap14, this.tbTab5FormatProgress14, null, null);
                            this.mPc14.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 14UL:
                            this.mPc15 = new ProgressColumn(this.pb15, this.tbVol15, this.tbCap15, this.tbTab5FormatProgress15, null, null);
                            this.mPc15.CreateProgressColumn((Style)this.FindResource(key), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 15UL:
                            this.mPc16 = new ProgressColumn(this.pb16, this.tbVol16, this.tbCap16, this.tbTab5FormatProgress16, null, null);
                            this.mPc16.CreateProgressColumn((Style)this.FindResource("MaxFreeSpaceProgressStyle"), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        case 16UL:
                            this.mPc17 = new ProgressColumn(this.pb17, this.tbVol17, this.tbCap17, this.tbTab5FormatProgress17, null, null);
                            this.mPc17.CreateProgressColumn((Style)this.FindResource("MaxFreeSpaceProgressStyle"), AppStrings.CreateVol_FreeSpace, null, (int)partitionPosition);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Free space column section exception error=" + ex.Message);
                }
            }
            if (addRemoveStatus == 0)
            {
                // The status-0 totals are the capacity and pixels that resizing can share.
                // Example: 4,000,000 sectors with 50,000 set aside leaves 3,950,000, and 1000
                // pixels minus 4 × 10 leaves 960.
                this.mAvailDisplayCapacity = this.mDeviceCapacity - this.mMinimumPartitionCapacity;
                this.mAvailDisplayPixels = mTotalGridSize - this.mPartCount * this.mMinimumGridSize;
            }
            this.lblTab5Calculating.Visibility = Visibility.Hidden;
            this.stackDefaultParts.Visibility = Visibility.Visible;
            // This point is reached after logged failures in the sizing, column, length and
            // splitter sections too. It is not reached after the early returns.
            mIsSourceDiskReady = true;
        }
    }
}
