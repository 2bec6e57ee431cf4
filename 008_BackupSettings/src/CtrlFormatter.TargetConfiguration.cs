/*
 * Handles the target-partition step of a WPF formatter control. Dragging splitter bars in the grid
 * grdTab5TrgParts resizes its columns, and each column's pixel width is turned into a count of
 * 512-byte blocks in proportion to the device capacity. VerifyTargetPartitionConfiguration turns
 * those widths into start blocks, lengths and hidden-block values on the mTargetPartitions list.
 * It adjusts MBR primary and logical flags and folds any overshoot or leftover space into one
 * resizable NTFS partition, then FlushTargetPartitionConfigurationToXML writes the list to a
 * per-device XML file. A BackgroundWorker steps progress bars toward mNewProgress, and when it
 * finishes it sends a pipe message to the service and sets mProgressLock.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using BackupSettings.Model;
using BackupUtilities;
using Shared;
using Microsoft.Win32;

namespace BackupSettings
{
    public partial class CtrlFormatter : UserControl
    {
        /// <summary>
        /// Runs on every mouse move, but only acts during a splitter drag. It refreshes the size
        /// captions of the column under the pointer and of the one neighbour on the side of the
        /// splitter being dragged, rather than recomputing every caption.
        /// </summary>
        private void ProgressSplitter_MouseMove(object sender, MouseEventArgs e)
        {
            // IsMouseCaptureWithin is true only while this control or one of its children, such as
            // a grid splitter, holds mouse capture, so plain hovering over the grid changes
            // nothing.
            if (IsMouseCaptureWithin)
            {
                bool left_side = false;
                // GetCell sets left_side to true when the pointer is in the body of the column and
                // false when it is within half a splitter width of the column's right edge. In the
                // false case the column to the right is the other one being resized.
                int indexOfCell = GetCell(e.GetPosition(grdTab5TrgParts), ref left_side);

                // GetCell returns -1 only when the columns have no width to walk through, and in
                // that case no caption is touched.
                if (indexOfCell >= 0)
                {
                    // Each case goes through mTextBlockLookup to find a caption and through
                    // mColumnLookup to find the column to measure. For example, a pointer over
                    // column 3 near its right edge (left_side false) refreshes captions 3 and 4.
                    switch (indexOfCell)
                    {
                        // Column 0 has no left neighbour, so whatever left_side says it refreshes
                        // tbCap1 from column 0 directly and caption 1 from its mapped column.
                        case 0:
                            tbCap1.Text = GetPartitionSize(0);
                            mTextBlockLookup[1].Text = GetPartitionSize(mColumnLookup[1]);
                            break;
                        case 1:
                            mTextBlockLookup[1].Text = GetPartitionSize(mColumnLookup[1]);
                            if (left_side)
                            {
                                mTextBlockLookup[0].Text = GetPartitionSize(mColumnLookup[0]);
                            }
                            else
                            {
                                mTextBlockLookup[2].Text = GetPartitionSize(mColumnLookup[2]);
                            }
                            break;
                        case 2:
                            mTextBlockLookup[2].Text = GetPartitionSize(mColumnLookup[2]);
                            if (left_side)
                            {
                                mTextBlockLookup[1].Text = GetPartitionSize(mColumnLookup[1]);
                            }
                            else
                            {
                                mTextBlockLookup[3].Text = GetPartitionSize(mColumnLookup[3]);
                            }
                            break;
                        case 3:
                            mTextBlockLookup[3].Text = GetPartitionSize(mColumnLookup[3]);
                            if (left_side)
                            {
                                mTextBlockLookup[2].Text = GetPartitionSize(mColumnLookup[2]);
                            }
                            else
                            {
                                mTextBlockLookup[4].Text = GetPartitionSize(mColumnLookup[4]);
                            }
                            break;
                        case 4:
                            mTextBlockLookup[4].Text = GetPartitionSize(mColumnLookup[4]);
                            if (left_side)
                            {
                                mTextBlockLookup[3].Text = GetPartitionSize(mColumnLookup[3]);
                            }
                            else
                            {
                                mTextBlockLookup[5].Text = GetPartitionSize(mColumnLookup[5]);
                            }
                            break;
                        case 5:
                            mTextBlockLookup[5].Text = GetPartitionSize(mColumnLookup[5]);
                            if (left_side)
                            {
                                mTextBlockLookup[4].Text = GetPartitionSize(mColumnLookup[4]);
                            }
                            else
                            {
                                mTextBlockLookup[6].Text = GetPartitionSize(mColumnLookup[6]);
                            }
                            break;
                        case 6:
                            mTextBlockLookup[6].Text = GetPartitionSize(mColumnLookup[6]);
                            if (left_side)
                            {
                                mTextBlockLookup[5].Text = GetPartitionSize(mColumnLookup[5]);
                            }
                            else
                            {
                                mTextBlockLookup[7].Text = GetPartitionSize(mColumnLookup[7]);
                            }
                            break;
                        case 7:
                            mTextBlockLookup[7].Text = GetPartitionSize(mColumnLookup[7]);
                            if (left_side)
                            {
                                mTextBlockLookup[6].Text = GetPartitionSize(mColumnLookup[6]);
                            }
                            else
                            {
                                mTextBlockLookup[8].Text = GetPartitionSize(mColumnLookup[8]);
                            }
                            break;
                        case 8:
                            mTextBlockLookup[8].Text = GetPartitionSize(mColumnLookup[8]);
                            if (left_side)
                            {
                                mTextBlockLookup[7].Text = GetPartitionSize(mColumnLookup[7]);
                            }
                            else
                            {
                                mTextBlockLookup[9].Text = GetPartitionSize(mColumnLookup[9]);
                            }
                            break;
                        case 9:
                            mTextBlockLookup[9].Text = GetPartitionSize(mColumnLookup[9]);
                            if (left_side)
                            {
                                mTextBlockLookup[8].Text = GetPartitionSize(mColumnLookup[8]);
                            }
                            else
                            {
                                mTextBlockLookup[10].Text = GetPartitionSize(mColumnLookup[10]);
                            }
                            break;
                        case 10:
                            mTextBlockLookup[10].Text = GetPartitionSize(mColumnLookup[10]);
                            if (left_side)
                            {
                                mTextBlockLookup[9].Text = GetPartitionSize(mColumnLookup[9]);
                            }
                            else
                            {
                                mTextBlockLookup[11].Text = GetPartitionSize(mColumnLookup[11]);
                            }
                            break;
                        case 11:
                            mTextBlockLookup[11].Text = GetPartitionSize(mColumnLookup[11]);
                            if (left_side)
                            {
                                mTextBlockLookup[10].Text = GetPartitionSize(mColumnLookup[10]);
                            }
                            else
                            {
                                mTextBlockLookup[12].Text = GetPartitionSize(mColumnLookup[12]);
                            }
                            break;
                        case 12:
                            mTextBlockLookup[12].Text = GetPartitionSize(mColumnLookup[12]);
                            if (left_side)
                            {
                                mTextBlockLookup[11].Text = GetPartitionSize(mColumnLookup[11]);
                            }
                            else
                            {
                                mTextBlockLookup[13].Text = GetPartitionSize(mColumnLookup[13]);
                            }
                            break;
                        case 13:
                            mTextBlockLookup[13].Text = GetPartitionSize(mColumnLookup[13]);
                            if (left_side)
                            {
                                mTextBlockLookup[12].Text = GetPartitionSize(mColumnLookup[12]);
                            }
                            else
                            {
                                mTextBlockLookup[14].Text = GetPartitionSize(mColumnLookup[14]);
                            }
                            break;
                        case 14:
                            mTextBlockLookup[14].Text = GetPartitionSize(mColumnLookup[14]);
                            if (left_side)
                            {
                                mTextBlockLookup[13].Text = GetPartitionSize(mColumnLookup[13]);
                            }
                            else
                            {
                                mTextBlockLookup[15].Text = GetPartitionSize(mColumnLookup[15]);
                            }
                            break;
                        case 15:
                            mTextBlockLookup[15].Text = GetPartitionSize(mColumnLookup[15]);
                            if (left_side)
                            {
                                mTextBlockLookup[14].Text = GetPartitionSize(mColumnLookup[14]);
                            }
                            else
                            {
                                // The right neighbour of column 15 is reached through index
                                // mMaxPartitions in both lookups instead of a literal 16.
                                mTextBlockLookup[mMaxPartitions].Text = GetPartitionSize(mColumnLookup[mMaxPartitions]);
                            }
                            break;
                        // The last case does not consult left_side. It writes tbCap17 from column
                        // mMaxPartitions and tbCap16 from column 15 by passing the column indices
                        // straight to GetPartitionSize.
                        case 16:
                            tbCap17.Text = GetPartitionSize(mMaxPartitions);
                            tbCap16.Text = GetPartitionSize(15);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Converts one grid column's current width into a caption made of a human-readable size
        /// and the column's format name. The width is scaled by the ratio of usable blocks
        /// (mDeviceCapacity minus mMinimumPartitionCapacity) to usable pixels
        /// (mAvailDisplayPixels). The argument is a column index, not a lookup index.
        /// </summary>
        public string GetPartitionSize(int column)
        {
            // Every call marks the layout as changed by the user, so even refreshing a caption
            // during a drag flags the default configuration as modified.
            // chkTab5DefaultParts_Checked clears mIsDefaultConfigChanged before it redraws.
            mIsDefaultConfigChanged = true;
            mUserChangesMade = true;

            ulong size = 0;

            // Columns with a nonzero MinWidth have mMinimumGridSize pixels removed before scaling.
            // With width 150, mMinimumGridSize 30, mAvailDisplayPixels 600 and 1,200,000 usable
            // blocks, this gives 120/600*1,200,000 = 240,000 blocks.
            if (grdTab5TrgParts.ColumnDefinitions[column].MinWidth != 0)
            {
                size = (ulong)((grdTab5TrgParts.ColumnDefinitions[column].ActualWidth - mMinimumGridSize) / mAvailDisplayPixels * (mDeviceCapacity - mMinimumPartitionCapacity));
            }
            else if (grdTab5TrgParts.ColumnDefinitions[column].ActualWidth == mAvailDisplayPixels)
            {
                // A column with no MinWidth that fills the whole usable pixel area gets every
                // usable block exactly, with no floating-point rounding.
                size = mDeviceCapacity - mMinimumPartitionCapacity;
            }
            else
            {
                // Other columns with no MinWidth are scaled on their full width, with no splitter
                // allowance taken off.
                size = (ulong)(grdTab5TrgParts.ColumnDefinitions[column].ActualWidth / mAvailDisplayPixels * (mDeviceCapacity - mMinimumPartitionCapacity));
            }

            // Ensure no size below minimum
            if (size == 0)
            {
                // mMinimumVolumeSize is in bytes and size is in 512-byte blocks, so a zero result
                // is raised to the minimum volume expressed in blocks. A column dragged to its
                // minimum width therefore never shows zero.
                size = mMinimumVolumeSize / 512;
            }

            // Blocks are turned back into bytes for ToFileSize, and the format name for the same
            // column is taken from mFormatLookup.
            return ((size * 512).ToFileSize() + " " + mFormatLookup[column]);
        }

        /// <summary>
        /// Finds the column that contains the X position by adding up column widths from left to
        /// right. With widths 100 and 200 and mMinimumGridSize 20, X=290 gives cell 1 with
        /// leftColumn true, because 290+10 is not greater than 300. X=295 gives cell 1 with
        /// leftColumn false, because 305 is greater than 300.
        /// </summary>
        public int GetCell(Point position, ref bool leftColumn)
        {
            double resize_location = 0;
            double column_width = 0;
            int cell = -1;

            for (int j = 0; j < grdTab5TrgParts.ColumnDefinitions.Count; j++)
            {
                column_width = grdTab5TrgParts.ColumnDefinitions[j].ActualWidth;

                if (position.X < resize_location + column_width)
                {
                    // A pointer within half of mMinimumGridSize of the column's right edge counts
                    // as being on the splitter at that edge, so the column to the right is the
                    // other one affected.
                    if (position.X + mMinimumGridSize / 2 > column_width + resize_location)
                    {
                        leftColumn = false;
                    }
                    else
                    {
                        leftColumn = true;
                    }

                    cell = j;
                    break;
                }
                // resize_location becomes the left edge of the next column, so the test above
                // compares X against each column's right edge.
                resize_location += column_width;
            }

            // Don't let a colunm shrink to zero
            if (resize_location > 0 && cell == -1)
            {
                // When the pointer has gone past the right edge of the last column, as happens
                // when a drag overshoots the grid, the result is clamped to the last column. If
                // every width is zero, resize_location stays 0 and -1 is returned.
                cell = grdTab5TrgParts.ColumnDefinitions.Count - 1;
            }

            // This overrides the edge test for the last column, so a pointer anywhere on it is
            // treated as dragging its left splitter.
            if (cell == grdTab5TrgParts.ColumnDefinitions.Count - 1)
            {
                leftColumn = true; // Allow for free space to shirnk all the way to zero!
            }

            return cell;
        }

        /// <summary>
        /// Hides the close button and hands the volume back to free space through
        /// ConvertVolumeToFreeSpace.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Restore free space line
            btnClose.Visibility = Visibility.Hidden;
            ConvertVolumeToFreeSpace();
        }

        /// <summary>
        /// Does nothing while mDeviceCapacity is zero. Otherwise it resets the change flag, redraws
        /// the layout by calling DisplayTargetPartitionStructure with 0, and starts a one-shot 500
        /// ms timer that later unchecks the box and disables its panel.
        /// </summary>
        private void chkTab5DefaultParts_Checked(object sender, RoutedEventArgs e)
        {
            // Default if there is no device
            if (mDeviceCapacity != 0)
            {
                mIsDefaultConfigChanged = false;
                DisplayTargetPartitionStructure(0);

                // Timer
                mDelayTimer = new Timer((state) =>
                {
                    // The timer callback runs on a thread-pool thread, so the UI changes are
                    // marshalled through the dispatcher. ApplicationIdle priority lets pending
                    // work from the redraw run first. The timer fires once, because its period is
                    // Timeout.Infinite, and it disposes itself from inside the posted action.
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new ThreadStart(() =>
                    {
                        stackDefaultParts.IsEnabled = false;
                        // Setting IsChecked to false raises Unchecked rather than Checked, so this
                        // handler does not run again because of it.
                        chkTab5DefaultParts.IsChecked = false;

                        // timer
                        mDelayTimer.Dispose();
                    }));
                }, null, 500, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Removes the splitter bars that were added to the grid's children. Removal starts at
        /// mSplitterIndex and moves backward mSplitterCount times, so the bars must be consecutive
        /// children that end at mSplitterIndex. Both counters are then reset so the next layout can
        /// add bars from scratch.
        /// </summary>
        public void RemoveSplitterBars()
        {
            try
            {
                MainWindow.mAppLog.LogText("RemoveSplitterBars: Splitter count=" + mSplitterCount);

                // Remove splitter bars
                for (int j = 0; j < mSplitterCount; j++)
                {
                    // RemoveAt shifts every later child down by one, so removing from the highest
                    // index downward keeps the lower indices that are still to be removed valid.
                    grdTab5TrgParts.Children.RemoveAt(mSplitterIndex);
                    mSplitterIndex--;
                }

                mSplitterIndex = 0;
                mSplitterCount = 0;
            }
            catch (Exception ex)
            {
                // If an index is out of range the exception is only logged, and mSplitterIndex and
                // mSplitterCount keep their values because the reset lines were skipped.
                MainWindow.mAppLog.LogError("RemoveSplitterBars: Exception error: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns the dragged layout into final partition records in three steps. It first drops a
        /// trailing free-space entry and fixes primary or logical flags on MBR disks. A first pass
        /// then measures where the layout ends and picks a resizable NTFS partition, and a second
        /// pass writes start, length and hidden blocks to each entry while absorbing the
        /// difference. The XML flush at the end runs even if an exception stopped this part
        /// partway.
        /// </summary>
        public void VerifyTargetPartitionConfiguration()
        {
            try
            {
                int i = 0;

                // A last column with any width means the user left unallocated space at the end.
                // mUserLeftFreeSpace then stops the leftover blocks from being added to the
                // resizable partition in the second pass.
                if (grdTab5TrgParts.ColumnDefinitions[grdTab5TrgParts.ColumnDefinitions.Count - 1].ActualWidth > 0)
                {
                    // Last partition is free space flag
                    mUserLeftFreeSpace = true;
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: User created free space=" + mTargetPartitions[mTargetPartitions.Count - 1].PartitionLength.ToString("n0"));
                }

                // Did user remove free space partition? yes, remove it from the list
                if (mTargetPartitions[mTargetPartitions.Count - 1].VolumeLabel == BackupSettings.Resources.AppStrings.CreateVol_FreeSpace)
                {
                    // The free-space entry is recognised only by its localized volume label.
                    // Removing it from the list and from mPartCount keeps it out of the recorded
                    // partitions and out of the XML.
                    mTargetPartitions.RemoveAt(mTargetPartitions.Count - 1);
                    mPartCount--;
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Free space partition removed=" + (mPartCount + 1));
                }

                i = 0;
                // The primary and logical fix-up applies only to MBR disks, and it is worked out
                // from the original layout of the target, mTargetPartitionsOrig.
                if (!mIsGpt)
                {
                    int lastLogicalPartition = -1;
                    int extendedPartition = -1;
                    int primaryCount = 0;
                    bool isLastPartitionExtended = false;
                    // This scan records the number of the last logical partition, the number of
                    // the first one (kept in extendedPartition), how many partitions are primary,
                    // and whether the highest-numbered partition is logical.
                    foreach (DevicePartitions d in mTargetPartitionsOrig)
                    {
                        if (!d.PrimaryPartition)
                        {
                            lastLogicalPartition = d.PartitionNumber;

                            if (extendedPartition == -1)
                            {
                                extendedPartition = d.PartitionNumber;
                            }
                        }
                        else
                        {
                            primaryCount++;
                        }

                        // A partition whose number equals the original count is treated as the
                        // last one, which relies on partition numbers running from 1 without gaps.
                        if ((d.PartitionNumber == mTargetPartitionsOrig.Count && !d.PrimaryPartition))
                        {
                            isLastPartitionExtended = true;
                        }

                        i++;
                    }

                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: lastLogicalPartition   =" + lastLogicalPartition);
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: extendedPartition      =" + extendedPartition);
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: primaryCount           =" + primaryCount);
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: isLastPartitionExtended=" + isLastPartitionExtended);

                    // Flags change only when the original disk does not end in a logical
                    // partition, already has four primaries or some logical partition, and the
                    // user has added partitions.
                    if (!isLastPartitionExtended)
                    {
                        if ((primaryCount >= 4) || lastLogicalPartition != -1)
                        {
                            if (mTargetPartitionsOrig.Count < mTargetPartitions.Count)
                            {
                                // With four original primaries, only the fourth entry (index 3) is
                                // turned into a logical partition, so that the partitions from
                                // there on can sit in an extended area.
                                if (primaryCount == 4 && mTargetPartitions.Count > 3)
                                {
                                    mTargetPartitions[3].PrimaryPartition = false;
                                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: 4 primary configuration, partition #4 converted to logical");
                                }
                                else
                                {
                                    // Otherwise every primary entry from list index
                                    // lastLogicalPartition onward becomes logical. For originals 1
                                    // primary, 2 logical and 3 primary, and a target list of four,
                                    // lastLogicalPartition is 2, so indices 2 and 3 (the third and
                                    // fourth entries) are converted.
                                    for (int count = lastLogicalPartition; count < mTargetPartitions.Count; count++)
                                    {
                                        if (mTargetPartitions[count].PrimaryPartition)
                                        {
                                            MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Partition #" + count + " converted to logical");
                                            mTargetPartitions[count].PrimaryPartition = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Both passes start from the first original partition's start block, and the
                // hidden-block count also starts from that partition.
                ulong startBlock = mTargetPartitionsOrig[0].StartBlock;
                ulong hiddenBlocks = mTargetPartitionsOrig[0].HiddenBlocks;
                ulong extLength = 0;
                ulong partitionLength = 0;

                // Check for space left 
                int resizableTarget = -1;
                ulong resizableUnderage = 0;
                ulong resizableOverage = 0;

                // Verify start blocks and lengths match what was converted in DisplayTargetPartitionStructure
                i = 0;
                mPrimaryCount = 0;
                // This first pass only works out where the layout would end, in startBlock, and
                // which partition is resizable. No DevicePartitions value is changed here.
                foreach (DevicePartitions d in mTargetPartitions)
                {
                    // On MBR disks each logical partition after the first entry is preceded by 63
                    // blocks. The test on partitionLength being nonzero leaves out the very first
                    // entry.
                    if ((partitionLength != 0) && (!d.PrimaryPartition) && !mIsGpt)
                    {
                        startBlock += 63;
                    }

                    if (!d.StaticSize)
                    {
                        // Uses the same scaling as GetPartitionSize, with column i matched to list
                        // entry i, so the list order must match the grid's column order.
                        partitionLength = (ulong)((grdTab5TrgParts.ColumnDefinitions[i].ActualWidth - mMinimumGridSize) / mAvailDisplayPixels * (mDeviceCapacity - mMinimumPartitionCapacity));
                    }
                    else
                    {
                        // Reuse the partition size, based on dynamic info of size and start in the seperators
                        // and the unused space 
                        partitionLength = d.PartitionLength;
                    }

                    // Ensure there is no size below minimum
                    if (partitionLength == 0)
                    {
                        partitionLength = mMinimumVolumeSize / 512;
                    }

                    startBlock += partitionLength;

                    // align each partition on 1MB boundaries
                    if (i != 0)
                    {
                        // Mask off any space beyond a MB boundary and add it to the partition
                        ulong mask = startBlock % 2048;
                        startBlock += mask;
                    }

                    // A later match overwrites an earlier one, so the target is the last NTFS
                    // partition that is neither static-size nor at the minimum size.
                    if (d.Format.Equals("NTFS") && !d.StaticSize && partitionLength != mMinimumVolumeSize / 512)
                    {
                        resizableTarget = i;
                    }

                    i++;
                }

                // If the layout runs past the end of the disk, the excess plus 63 blocks is later
                // taken off the target. With a capacity of 1,000,000 blocks and an end at
                // 1,000,100, the overage is 163.
                if ((startBlock > mDeviceCapacity) && (resizableTarget != -1))
                {
                    resizableOverage = startBlock - mDeviceCapacity + 63;
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: User configuration extended past the end of the disk=" + resizableOverage.ToString("n0"));
                }
                else if ((mDeviceCapacity > startBlock) && (resizableTarget != -1))
                {
                    // If the layout stops short of the end, the remaining blocks are kept as an
                    // underage to add to the target. When no resizable target exists, both values
                    // stay zero and the layout is recorded as dragged.
                    resizableUnderage = mDeviceCapacity - startBlock;
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: User configuration not at the end of the disk=" + resizableUnderage.ToString("n0"));
                }

                // Now record all the partition values
                startBlock = mTargetPartitionsOrig[0].StartBlock;
                // The second pass starts again from the same origin. hiddenBlocks still holds its
                // starting value, because the first pass never changed it.
                partitionLength = 0;
                i = 0;
                mPrimaryCount = 0;
                foreach (DevicePartitions d in mTargetPartitions)
                {
                    if ((partitionLength != 0) && (!d.PrimaryPartition) && !mIsGpt)
                    {
                        startBlock += 63;
                        // The 63-block gap also advances the hidden-block count. The first time a
                        // gap is added (extLength still zero), mExtendedBlock records the block
                        // just before the gap, which becomes the start of the extended area
                        // written to the XML.
                        hiddenBlocks += 63;

                        if (extLength == 0)
                        {
                            mExtendedBlock = startBlock - 63;
                        }
                    }

                    if (!d.StaticSize)
                    {
                        partitionLength = (ulong)((grdTab5TrgParts.ColumnDefinitions[i].ActualWidth - mMinimumGridSize) / mAvailDisplayPixels * (mDeviceCapacity - mMinimumPartitionCapacity));
                    }
                    else
                    {
                        // Reuse the partition size, based on dynamic info of size and start in the seperators
                        // and the unused space 
                        partitionLength = d.PartitionLength;
                    }

                    // Ensure no size below minimum
                    if (partitionLength == 0)
                    {
                        partitionLength = mMinimumVolumeSize / 512;
                    }

                    // Only the target partition takes the adjustment found in the first pass. The
                    // underage is cleared once it is used, so the VHD capacity change at the end
                    // runs only when the user left free space and the underage was not absorbed.
                    if (i == resizableTarget)
                    {
                        if (resizableOverage != 0)
                        {
                            partitionLength -= resizableOverage;
                        }
                        else if ((resizableUnderage != 0) && !mUserLeftFreeSpace)
                        {
                            partitionLength += resizableUnderage;
                            resizableUnderage = 0;
                        }
                    }

                    // align each partition on 2MB boundaries
                    if ((i != 0) && !d.StaticSize && !(d.Maintenance))
                    {
                        // Move the start up to the next boundary and take the difference from the partition
                        ulong mask = startBlock % 4096;
                        mask = 4096 - mask;
                        startBlock += mask;
                        partitionLength -= mask;
                    }

                    // The computed values are written back into the DevicePartitions objects of
                    // mTargetPartitions, which the XML flush then reads.
                    d.StartBlock = startBlock;
                    d.PartitionLength = partitionLength;
                    if (!mIsGpt)
                    {
                        if (d.PrimaryPartition)
                        {
                            // A primary entry stores the running hiddenBlocks total and is counted
                            // in mPrimaryCount, which goes into the XML header. A logical entry
                            // always stores 63.
                            d.HiddenBlocks = hiddenBlocks;
                            mPrimaryCount++;
                        }
                        else
                        {
                            d.HiddenBlocks = 63;
                        }
                    }

                    // Both counters move forward by the same length, so hiddenBlocks keeps a fixed
                    // offset from startBlock apart from the 63-block gaps added before logical
                    // entries.
                    startBlock += partitionLength;
                    hiddenBlocks += partitionLength;

                    if (!d.PrimaryPartition && !mIsGpt)
                    {
                        // extLength adds up the lengths of logical partitions, and here it only
                        // serves to spot the first logical entry in the next iterations.
                        extLength += partitionLength;
                    }

                    // Logs each recorded partition, with block values in 16-digit hexadecimal.
                    MainWindow.mAppLog.LogText("");
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: - User Partition -");
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Partition Number       =" + d.PartitionNumber.ToString("n0"));
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Partition Table Number =" + d.PartitionTableNumber.ToString("n0"));
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Partition Type         =" + d.PartitionType.ToString("X2"));
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Partition Start Block  =" + d.StartBlock.ToString("X16"));
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Partition Hid Blocks   =" + d.HiddenBlocks.ToString("X16"));
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Partition Block Length =" + d.PartitionLength.ToString("X16"));
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Primary Partition      =" + d.PrimaryPartition);
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Active Partition       =" + d.ActivePartition);
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Maintenance Partition  =" + d.Maintenance);
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Static Size Partition  =" + d.StaticSize);
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: Volume Label           =" + d.VolumeLabel);

                    i++;
                }

                // Runs only for a VHD device whose leftover blocks were not absorbed. The device
                // capacity, the cached mDeviceCapacity and the capacity text are all reduced, so
                // the XML capacity matches the smaller layout.
                if ((resizableUnderage != 0) && (mMainWin.mDevice.IsVhdDevice))
                {
                    // We need to lower the capacity to match the new, smaller size
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: resizableUnderage=" + resizableUnderage);
                    mMainWin.mDevice.DeviceCapacity -= resizableUnderage;
                    mDeviceCapacity = mMainWin.mDevice.DeviceCapacity;
                    mMainWin.mDevice.DeviceCapacityStr = (mDeviceCapacity * 512).ToFileSize();
                }
            }
            catch (Exception ex)
            {
                // After an exception the partition list may be only partly updated, and that state
                // is still flushed below.
                MainWindow.mAppLog.LogError("VerifyTargetPartitionConfiguration: Exception error: " + ex.Message);
            }

            // Record configuration to XML file
            FlushTargetPartitionConfigurationToXML();
        }

        /// <summary>
        /// Writes a device header and one partition element per entry to the path that
        /// Logging.GetUserPartitionListPath builds from the device signature. Numbers are written
        /// as 0x-prefixed hexadecimal of fixed width, and flags as "1" or "0".
        /// </summary>
        public void FlushTargetPartitionConfigurationToXML()
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = ("  ");

                // Create new partition file
                string partition_path = Logging.GetUserPartitionListPath(mMainWin.mDevice.DeviceSignature);
                // The previous file is deleted first, so the writer always starts an empty file.
                // File.Delete does not throw when the file does not exist.
                File.Delete(partition_path);
                using (XmlWriter writer = XmlWriter.Create(partition_path, settings))
                {
                    // All elements here must be present to allow for global debugging, included empty elements
                    try
                    {
                        writer.WriteStartElement("device");

                        // Indexing position 8 needs a signature of at least nine characters. A
                        // shorter signature throws, and the exception is logged by the header
                        // catch.
                        if (mMainWin.mDevice.DeviceSignature[8] == '-')
                        {
                            // Non-WMI signature format
                            writer.WriteElementString("signature", mMainWin.mDevice.DeviceSignature);
                        }
                        else
                        {
                            writer.WriteElementString("signature", mMainWin.mDevice.DeviceSignature);
                        }
                        writer.WriteElementString("devicestring", mMainWin.mDevice.DeviceId);    // Not used

                        // itemcount and partitioncount both come from the list count after any
                        // free-space entry has been removed.
                        writer.WriteElementString("itemcount", mTargetPartitions.Count.ToString());
                        writer.WriteElementString("partitioncount", mTargetPartitions.Count.ToString());
                        writer.WriteElementString("gptusablelength", "0x" + mGptUsableLength.ToString("X16"));
                        writer.WriteElementString("gptmaxpartcount", "0x" + mGptMaxPartCount.ToString("X8"));
                        writer.WriteElementString("primarycount", mPrimaryCount.ToString());        // Not used
                        writer.WriteElementString("capacity", "0x" + mDeviceCapacity.ToString("X16"));
                        writer.WriteElementString("extendedblock", "0x" + mExtendedBlock.ToString("X16"));
                        // driveletters is written as a single space.
                        writer.WriteElementString("driveletters", " ");

                        // Record whether the target disk was too small
                        writer.WriteElementString("devicetoosmall", mIsTargetDevTooSmall ? "1" : "0");
                    }
                    catch (Exception ex)
                    {
                        MainWindow.mAppLog.LogError("FlushTargetPartitionConfigurationToXML: XML header exception error: " + ex.Message);
                    }

                    // Write out each target partition record
                    foreach (DevicePartitions j in mTargetPartitions)
                    {
                        try
                        {
                            writer.WriteStartElement("partition");
                            // Element names such as partionnumber and partiontablenumber must be
                            // kept exactly as spelled here, because any reader of this file
                            // matches on these names.
                            writer.WriteElementString("partionnumber", j.PartitionNumber.ToString());
                            writer.WriteElementString("partiontablenumber", j.PartitionTableNumber.ToString());
                            writer.WriteElementString("format", j.Format);
                            writer.WriteElementString("start", "0x" + j.StartBlock.ToString("X16"));
                            writer.WriteElementString("length", "0x" + j.PartitionLength.ToString("X16"));
                            writer.WriteElementString("hidden", "0x" + j.HiddenBlocks.ToString("X16"));
                            writer.WriteElementString("type", "0x" + j.PartitionType.ToString("X2"));
                            writer.WriteElementString("primary", j.PrimaryPartition ? "1" : "0");
                            writer.WriteElementString("active", j.ActivePartition ? "1" : "0");
                            writer.WriteElementString("maintenance", j.Maintenance ? "1" : "0");
                            writer.WriteElementString("staticsize", j.StaticSize ? "1" : "0");
                            writer.WriteElementString("label", j.VolumeLabel);
                            writer.WriteElementString("partitionletter", " ");  // Not used

                            // When GptName is empty, an explicit start and full end tag are
                            // written instead of the self-closing form that WriteElementString
                            // would produce.
                            if (j.GptName != String.Empty)
                            {
                                writer.WriteElementString("gptname", j.GptName);
                            }
                            else
                            {
                                writer.WriteStartElement("gptname");
                                writer.WriteFullEndElement();
                            }
                            writer.WriteElementString("gptattrib", "0x" + j.GptAttributes.ToString("X16"));
                            writer.WriteElementString("gptid", j.GptId);
                            writer.WriteElementString("gpttype", j.GptType);

                            writer.WriteEndElement();
                        }
                        catch (Exception ex)
                        {
                            MainWindow.mAppLog.LogError("FlushTargetPartitionConfigurationToXML: XML partition exception error: " + ex.Message);
                        }
                    }

                    // Closes the device element. Disposing the writer at the end of the using
                    // block closes the file.
                    writer.WriteEndElement();
                    writer.Flush();
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("FlushTargetPartitionConfigurationToXML: Exception error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns -1 when the configuration allows a closed disk to be expanded. Otherwise the
        /// loop sets its flag once any logical partition is seen. If the last original partition is
        /// primary and came after a logical one, the result is that number plus one. For originals
        /// 1 primary, 2 logical and 3 primary, the result is 4.
        /// </summary>
        private int GetClosedPartitionNumber()
        {
            int closedPartitionNum = -1;

            if (!mBackupConfig.ConfigExpandClosedDisk)
            {
                bool onlyPrimarysSet = false;
                foreach (DevicePartitions v in mTargetPartitionsOrig)
                {
                    if (!v.PrimaryPartition)
                    {
                        onlyPrimarysSet = true;
                    }

                    if ((v.PartitionNumber == mTargetPartitionsOrig.Count) &&
                        v.PrimaryPartition && onlyPrimarysSet)
                    {
                        closedPartitionNum = (v.PartitionNumber + 1);
                    }
                }

                // Four original partitions with no logical one among them give 5.
                if ((mTargetPartitionsOrig.Count == 4) && !onlyPrimarysSet)
                {
                    closedPartitionNum = 5;
                }
            }

            MainWindow.mAppLog.LogText("GetClosedPartitionNumber: Closed partition=" + closedPartitionNum);
            return closedPartitionNum;
        }

        // Return the source partition drive letter to the service for processing
        public static string GetVolumeDriveLetter(int i)
        {
            // When the source disk is not ready, the fixed string "@!#" is returned instead of a
            // drive letter.
            if (mIsSourceDiskReady)
            {
                return mSourcePartitions[i].DriveLetter;
            }
            else
            {
                return "@!#";
            }
        }

        // Return the source partition used space to the service for processing
        public static ulong GetVolumeUsedSpace(int i)
        {
            // Column 0 of mMinPartSizeLookup holds the used space of source partition i, and
            // column 1 its free space.
            return mMinPartSizeLookup[i, 0];
        }

        // Return the source partition free space to the service for processing
        public static ulong GetVolumeFreeSpace(int i)
        {
            return mMinPartSizeLookup[i, 1];
        }

        /// <summary>
        /// Sets mProgressLock, shows the source layout, then blocks on Dispatcher.Invoke until the
        /// target grid and the calculating label are visible. DisplayTargetPartitions is then
        /// scheduled to run once after 7 seconds, and keeping the timer in mTimer keeps it
        /// referenced until it fires.
        /// </summary>
        public void SetPartitionDisplay()
        {
            mProgressLock.Set();

            // Display the advanced source and target partition settings, but don't wait
            DisplaySourcePartitionStructure();

            // Make the layout visible 
            this.Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback((input) =>
            {
                TargetGrid.Visibility = Visibility.Visible;
                lblTab5Calculating.Visibility = Visibility.Visible;
            }), null);

            // We are duplicating this call (first by parent) to give this time to complete
            mTimer = new Timer(new DisplayPartitionThread().DisplayTargetPartitions, null, 7000, Timeout.Infinite);
        }

        // Backgroundworker events that update backup/restore progress
        private void bw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Reports every integer from mCurrentProgress to mNewProgress inclusive. It sleeps 50
            // ms per step for the single partition bar (mProgressType 0) and 30 ms for the
            // per-partition bars. For example, going from 40 to 60 with type 0 gives 21 reports
            // over about one second.
            BackgroundWorker worker = sender as BackgroundWorker;
            int i;

            for (i = mCurrentProgress; i <= mNewProgress; i++)
            {
                if (mProgressType == 0)
                {
                    System.Threading.Thread.Sleep(50); // slow this down a little
                }
                else
                {
                    System.Threading.Thread.Sleep(30); // slow this down a little
                }

                worker.ReportProgress(i);
            }

            // Reaching 100 ends the run: after a 2-second pause it reports -1 as the end signal
            // and restarts the next run at 0. Any other target waits 800 ms and becomes the start
            // of the next run, which therefore reports that value again first.
            if (mNewProgress == 100)
            {
                System.Threading.Thread.Sleep(2000);
                worker.ReportProgress(-1);
                mCurrentProgress = 0;
            }
            else
            {
                System.Threading.Thread.Sleep(800); // Delay duplicate request
                mCurrentProgress = mNewProgress;
            }
        }

        /// <summary>
        /// ReportProgress delivers these calls on the thread that started the worker, so the UI
        /// elements are updated directly. A value of -1 finishes the run, 0 starts it, and any
        /// other value advances the current bar.
        /// </summary>
        private void bw_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // -1 is the end signal sent by bw_DoWork after it reaches 100.
            if (e.ProgressPercentage == -1)
            {
                // This is the last call. Reset the bar
                try
                {
                    if (mProgressType == 0)
                    {
                        // For the single bar, the bar is reset and hidden, pb1 is shown, and the
                        // window title is set for cloning, restore or backup mode.
                        PartitionProgress.Value = 0;
                        PartitionProgress.Visibility = Visibility.Hidden;

                        pb1.Visibility = Visibility.Visible;
                        tbTab5PartProgress.Visibility = Visibility.Hidden;
                        mMainWin.mFormatterPage.mFlashingTextBinding.FlashingText = BackupSettings.Resources.AppStrings.Page4_tbTitle4;
                        if (mBackupConfig.ConfigCloningSoftware)
                        {
                            mMainWin.Title = BackupSettings.Resources.AppStrings.App_Transfer + ": " + BackupSettings.Resources.AppStrings.App_Formatting;
                        }
                        else if (mBackupConfig.IsBackupDriveBooted)
                        {
                            mMainWin.Title = BackupSettings.Resources.AppStrings.App_Restore + ": " + BackupSettings.Resources.AppStrings.App_Formatting;
                        }
                        else
                        {
                            mMainWin.Title = BackupSettings.Resources.AppStrings.App_Backup + ": " + BackupSettings.Resources.AppStrings.App_Formatting;
                        }
                    }
                    else
                    {
                        // For per-partition bars, the current bar is marked complete at 100% in
                        // the skin's done colour, and its percentage text is hidden.
                        if (mCurrentBar != null)
                        {
                            mCurrentBar.Value = 100;
                            mCurrentPercent.Text = "100%";

                            // Change the foreground to green (fully completed)
                            if (OSVersionInfo.IsWin8)
                            {
                                mCurrentBar.Foreground = (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatProgressDoneWin8"]);
                            }
                            else
                            {
                                mCurrentBar.Foreground = (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatProgressDone"]);
                            }

                            mCurrentPercent.Visibility = Visibility.Hidden;
                        }
                    }

                    // Returning here skips the normal update. If the block above throws, control
                    // falls through and the -1 value is handled as an ordinary report.
                    return;
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("bw_ProgressChanged: Top section -> Exception Error=" + ex.Message);
                }
            }

            if (mProgressType == 0)
            {
                try
                {
                    // The first report of 0 swaps the calculating label for the partition progress
                    // bar and its text.
                    if (e.ProgressPercentage == 0)
                    {
                        // Hide the calculating text and show the progress
                        lblTab5Calculating.Visibility = Visibility.Hidden;

                        PartitionProgress.Visibility = Visibility.Visible;
                        tbTab5PartProgress.Visibility = Visibility.Visible;
                    }

                    // The text shows the bar's current value and then the bar moves up one step,
                    // so the bar advances by one per report whatever percentage was reported. A
                    // bar at 0 shows "0%" and then moves to 1.
                    tbTab5PartProgress.Text = PartitionProgress.Value.ToString() + "%";
                    PartitionProgress.Value = PartitionProgress.Value + 1;
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("bw_ProgressChanged: Middle section -> Exception Error=" + ex.Message);
                }
            }
            else
            {
                try
                {
                    // On per-partition bars, a report of 0 marks a new partition. The previous
                    // bar, if any, is completed in the done colour at 100%, and the bar and text
                    // for mProgressType are then selected.
                    if (e.ProgressPercentage == 0)
                    {
                        if (mCurrentPercent != null)
                        {
                            mCurrentPercent.Visibility = Visibility.Hidden;
                        }

                        if (mCurrentBar != null)
                        {
                            mCurrentBar.Value = 100;

                            // Change the foreground to green (fully completed)
                            if (OSVersionInfo.IsWin8)
                            {
                                mCurrentBar.Foreground = (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatProgressDoneWin8"]);
                            }
                            else
                            {
                                mCurrentBar.Foreground = (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorFormatProgressDone"]);
                            }

                            if (mCurrentPercent != null)
                            {
                                mCurrentPercent.Text = "100%";
                            }
                        }

                        // Values 1 to 16 select pb1 to pb16 and their percentage texts. Any other
                        // value keeps the previous pair, and if there is none the null reference
                        // is caught and logged below.
                        switch (mProgressType)
                        {
                            case 1:
                                mCurrentBar = pb1;
                                mCurrentPercent = tbTab5FormatProgress1;
                                break;
                            case 2:
                                mCurrentBar = pb2;
                                mCurrentPercent = tbTab5FormatProgress2;
                                break;
                            case 3:
                                mCurrentBar = pb3;
                                mCurrentPercent = tbTab5FormatProgress3;
                                break;
                            case 4:
                                mCurrentBar = pb4;
                                mCurrentPercent = tbTab5FormatProgress4;
                                break;
                            case 5:
                                mCurrentBar = pb5;
                                mCurrentPercent = tbTab5FormatProgress5;
                                break;
                            case 6:
                                mCurrentBar = pb6;
                                mCurrentPercent = tbTab5FormatProgress6;
                                break;
                            case 7:
                                mCurrentBar = pb7;
                                mCurrentPercent = tbTab5FormatProgress7;
                                break;
                            case 8:
                                mCurrentBar = pb8;
                                mCurrentPercent = tbTab5FormatProgress8;
                                break;
                            case 9:
                                mCurrentBar = pb9;
                                mCurrentPercent = tbTab5FormatProgress9;
                                break;
                            case 10:
                                mCurrentBar = pb10;
                                mCurrentPercent = tbTab5FormatProgress10;
                                break;
                            case 11:
                                mCurrentBar = pb11;
                                mCurrentPercent = tbTab5FormatProgress11;
                                break;
                            case 12:
                                mCurrentBar = pb12;
                                mCurrentPercent = tbTab5FormatProgress12;
                                break;
                            case 13:
                                mCurrentBar = pb13;
                                mCurrentPercent = tbTab5FormatProgress13;
                                break;
                            case 14:
                                mCurrentBar = pb14;
                                mCurrentPercent = tbTab5FormatProgress14;
                                break;
                            case 15:
                                mCurrentBar = pb15;
                                mCurrentPercent = tbTab5FormatProgress15;
                                break;
                            case 16:
                                mCurrentBar = pb16;
                                mCurrentPercent = tbTab5FormatProgress16;
                                break;
                        }

                        mCurrentPercent.Visibility = Visibility.Visible;
                    }

                    // The selected bar and its text show the reported percentage directly.
                    mCurrentBar.Value = e.ProgressPercentage;
                    mCurrentPercent.Text = e.ProgressPercentage.ToString() + "%";
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("bw_ProgressChanged: Bottom section -> Exception Error=" + ex.Message);
                }
            }
        }

        /// <summary>
        /// When the worker finishes, a ProgessUpdateResponse message is sent to the service over
        /// the pipe, and mProgressLock is then set. An exception during the send skips setting the
        /// lock.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Service hook to say we are done with formatting
            try
            {
                PipeServer.MessageStruct messageStruct = new PipeServer.MessageStruct();
                messageStruct.id = PipeServer.MessageFlag.ProgessUpdateResponse;
                MainWindow.mServicePipe.SendMessage(messageStruct);
                MainWindow.mAppLog.LogText("SendMessage=ProgessUpdateResponse");

                mProgressLock.Set();
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("bw_RunWorkerCompleted: Exception Error=" + ex.Message);
            }
        }
    }
}
