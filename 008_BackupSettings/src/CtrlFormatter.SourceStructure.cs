/*
 * Builds the source device's partition bar as fixed-width grid columns, and switches the styles of
 * its progress bars while a shared adorner on the main window is shown or hidden.
 * DisplaySourcePartitionStructure reloads mSourcePartitions and makes a first pass that splits
 * partitions into those drawn in proportion to their length and those held at mMinimumGridSize. A
 * second pass turns that split into pixel columns and places each numbered partition's border and
 * text blocks in its column. TurnSourceDeviceTooltipsOff clears the styles of the same sixteen
 * borders. ShowAdorner and HideAdorner both map mCurrentCloseColumn to one of seventeen progress
 * bars, restyle that bar and add or remove mMainWin.mAdroner on the adorner layer of
 * mMainWin.MainDock. The layout reads mTotalGridSize, mMinimumGridSize, mDeviceCapacity and
 * mPartCount, so these must be set before it runs.
 */
using BackupSettings.Model;
using BackupUtilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
namespace BackupSettings
{
    public partial class CtrlFormatter : System.Windows.Controls.UserControl
    {
        // Main Window Controls
        public void DisplaySourcePartitionStructure()
        {
            // Clear existing Column Definitions
            if (grdTab5SrcParts.ColumnDefinitions.Count > 0)
            {
                // Every call rebuilds the grid from zero columns, so the column index tracked
                // below always equals the index of the column just added for the current
                // partition.
                grdTab5SrcParts.ColumnDefinitions.RemoveRange(0, grdTab5SrcParts.ColumnDefinitions.Count);
            }

            // Load / Reload the Partition Structure
            mSourcePartitions = LoadPartitions(mMainWin.devices.mSourceDevicePtr.DeviceSignature) ?? new System.Collections.ObjectModel.ObservableCollection<DevicePartitions>();

            // mSourcePartitions is never null from here on, because a null result from
            // LoadPartitions is replaced with an empty collection. In that case both passes do
            // nothing and the grid is left with no columns.
            lblTab5SrcCalculating.Visibility = Visibility.Hidden;


            // Display the Partition Table Structure Grid
            MainWindow.mAppLog.LogText("DisplaySourcePartitionStructure: Entry -> Partition Count=" + mPartCount);

            // Counts only partitions with a nonzero number, the same ones that receive a column,
            // so controls are placed by position and gaps in numbering leave no empty columns.
            ulong PartitionPositionx = 0;                       // Column Number
            // Stays at mTotalGridSize for the whole first pass. After that pass it is reduced by
            // mMinimumGridSize for each partition forced to the minimum.
            ulong CurrentGridWidthx = mTotalGridSize;           // Grid Width at Current Column
            // During the first pass this holds the width not yet claimed by earlier partitions. It
            // decides whether the last partition is drawn proportionally or held at the minimum.
            ulong SubGridWidthTotalx = CurrentGridWidthx;       // This iterations Sub-Sub GridWidth
            ulong ColumnWidthx = 0;                             // This iterations Ideal Column Width
            // Ends up as the last partition in scan order whose width met the minimum, not
            // necessarily the longest one. The second pass gives it whatever width is left over.
            ulong LargestNumx = 0;                              // The Largest Sub-Grid Partition Number
            // Counts partitions that met the minimum, including the last one when enough width
            // remained for it.
            ulong NumLargestx = 0;                              // Number of Large Partitions
            // Counts partitions held at the minimum. Each one reserves mMinimumGridSize out of the
            // width shared by the rest.
            ulong NumSubGridsx = 0;                             // Number of Sub-Grids
            ulong SumLargestSizesx = 0;                         // The Sum of all Column Widths

            // Create Weightings - True = Sub Grid
            bool[] Weighting = new bool[17];

            // Scan through all Partitions
            foreach (DevicePartitions part in mSourcePartitions)
            {
                // Last Partition
                if (part.PartitionNumber == mPartCount)
                {
                    // Sub-Grid
                    if (SubGridWidthTotalx > mMinimumGridSize)
                    {
                        // Found Largest Partition
                        LargestNumx = part.PartitionNumber;
                        // The last partition is treated as proportionate only when more than
                        // mMinimumGridSize of unclaimed width remains. Otherwise it joins the
                        // weighted group like any partition that is too small.
                        NumLargestx++;
                    }
                    else // Original Grid
                    {
                        // Update Weighting
                        Weighting[part.PartitionNumber] = true;
                        // Reaching this branch means the earlier partitions have left
                        // mMinimumGridSize or less, so the last partition is held at the minimum.
                        NumSubGridsx++;
                    }
                    // Last Partition - Set to remaining space and break
                    ColumnWidthx = SubGridWidthTotalx;
                    // The break ends the first pass at the partition numbered mPartCount. Any
                    // entries after it in the collection are never classified and keep Weighting
                    // false.
                    break;
                }

                // Calculate the proportionate width of colum
                ColumnWidthx = Convert.ToUInt64((Convert.ToDouble(part.PartitionLength) / Convert.ToDouble(mDeviceCapacity)) * Convert.ToDouble(CurrentGridWidthx - (mMinimumGridSize * NumSubGridsx)));

                // Check if it's below the minimum allowable
                if (ColumnWidthx < mMinimumGridSize)
                {
                    // Update Weighting
                    Weighting[part.PartitionNumber] = true;
                    // Set to the Minimum Size
                    ColumnWidthx = mMinimumGridSize;
                    // The width above is the partition's share of the device (PartitionLength /
                    // mDeviceCapacity) applied to the grid width left after reserving
                    // mMinimumGridSize for each partition already held at the minimum, rounded to
                    // the nearest whole number by Convert.ToUInt64. Example with mTotalGridSize
                    // 1000, mMinimumGridSize 50 and mDeviceCapacity 1000: a first partition of
                    // length 12 gives 12, which is below 50, so it is weighted, widened to 50, and
                    // NumSubGridsx becomes 1.
                    NumSubGridsx++;
                }
                else
                {
                    // Largest Partition inside Sub-Sub Grid
                    LargestNumx = part.PartitionNumber;
                    // Continuing the example, a partition of length 600 scanned next gets 600/1000
                    // × (1000 − 50) = 570. That meets the minimum, so it becomes LargestNumx. A
                    // later partition that also meets the minimum replaces it.
                    NumLargestx++;
                }

                // Check for 1% Remainder
                if (SubGridWidthTotalx > ColumnWidthx)
                {
                    // Add to Sub Grid Total
                    SubGridWidthTotalx = SubGridWidthTotalx - ColumnWidthx;
                }
                else
                {
                    // When a column takes all of the remaining width, the remainder is set to
                    // mMinimumGridSize instead of being reduced, which keeps the unsigned value
                    // from wrapping below zero. In the example 1000 − 50 − 570 leaves 380, so a
                    // third and last partition sees 380 > 50, becomes LargestNumx, and NumLargestx
                    // reaches 2.
                    SubGridWidthTotalx = mMinimumGridSize;
                }
            }

            // Adjust Partition for Weighted Partition Minimum Size
            CurrentGridWidthx = CurrentGridWidthx - (NumSubGridsx * mMinimumGridSize);
            // From here CurrentGridWidthx is the width shared by the proportionate partitions,
            // since each weighted one already holds mMinimumGridSize. In the example it becomes
            // 1000 − 50 = 950. SubGridWidthTotalx restarts at that value and is then reduced only
            // by proportionate columns other than LargestNumx.
            SubGridWidthTotalx = CurrentGridWidthx;

            // Reset # Partitions & Scan through all Partitions
            foreach (DevicePartitions part in mSourcePartitions)
            {
                // Skip empty entries
                if (part.PartitionNumber == 0)
                {
                    // No Partition - Skip
                    continue;
                }

                // Largest Partition
                if (LargestNumx == part.PartitionNumber)
                {
                    // Size to remaining
                    ColumnWidthx = SubGridWidthTotalx;
                }
                else
                {
                    // Weighted (Sub-Grid) Partition
                    if (Weighting[part.PartitionNumber] == true)
                    {
                        // Get Weighted Minimum Accurate Table Size
                        if (part.StaticSize == true)
                        {
                            // A weighted partition flagged StaticSize gets exactly the minimum.
                            // Otherwise the next branch adds mMinimumGridSize to the partition's
                            // share of CurrentGridWidthx. In the example, the length-12 partition
                            // without StaticSize gets 12/1000 × 950 = 11.4, rounded to 11, plus
                            // 50, giving 61, which the clamp further down pulls back to 50.
                            ColumnWidthx = mMinimumGridSize;
                        }
                        else
                        {
                            // Dynamic Minimum Size based on the Partition Length
                            ColumnWidthx = Convert.ToUInt64(Convert.ToDouble(part.PartitionLength) / Convert.ToDouble(mDeviceCapacity) * Convert.ToDouble(CurrentGridWidthx)) + mMinimumGridSize;
                        }
                    }
                    // Proportionate Partition
                    else
                    {
                        // When the first pass counted only one proportionate partition, any other
                        // proportionate partition reaching this branch is given the whole of
                        // CurrentGridWidthx instead of a share of it.
                        if (NumLargestx == 1)
                        {
                            // The subtraction that follows takes this full width out of the
                            // running remainder as well.
                            ColumnWidthx = CurrentGridWidthx;
                        }
                        else
                        {
                            // The partition's share of CurrentGridWidthx. In the example the
                            // length-600 partition gets 600/1000 × 950 = 570, and the subtraction
                            // below leaves 950 − 570 = 380 for LargestNumx. That partition is
                            // scanned last here, so it receives exactly that remainder.
                            ColumnWidthx = Convert.ToUInt64(Convert.ToDouble(part.PartitionLength) / Convert.ToDouble(mDeviceCapacity) * Convert.ToDouble(CurrentGridWidthx));
                        }
                        // Keep a running total of the Current Grid
                        SubGridWidthTotalx = SubGridWidthTotalx - ColumnWidthx;
                    }
                }

                // Set a small partition to the smallest grid allowable
                if (ColumnWidthx <= (mMinimumGridSize + 15))
                {
                    // Any column within 15 of the minimum, from any branch including LargestNumx,
                    // is snapped to exactly mMinimumGridSize. For example, 61 becomes 50, while 66
                    // is kept.
                    ColumnWidthx = mMinimumGridSize;
                }

                // Add the Column width to the Grid
                MainWindow.mAppLog.LogText("DisplaySourcePartitionStructure: Partition #" + part.PartitionNumber + " -> GridColumns=" + ColumnWidthx);
                // A GridLength built from a plain number is a fixed pixel width, so columns do not
                // share out extra space. In the example the columns are 50, 570 and 380, which add
                // up to the original 1000. Exactly one column is added per nonzero partition, in
                // collection order.
                grdTab5SrcParts.ColumnDefinitions.Add(
                    new ColumnDefinition
                    {
                        Width = new GridLength(ColumnWidthx)
                    }
                );

                // Add to the Column to Column Sample Width
                SumLargestSizesx = SumLargestSizesx + ColumnWidthx;

                // Set the Border and Add Text for the Partitions
                switch (part.PartitionNumber)
                {
                    // Only partition numbers 1 to 16 have controls here. Any other nonzero number
                    // still gets a column, but no border or text is placed in it. Weighting has 17
                    // entries, so a partition number above 16 would throw IndexOutOfRangeException
                    // in the weighting lookup before reaching this switch.
                    case 1:
                        // Set Progress Bar Border
                        pbs1.Visibility = Visibility.Visible;
                        // The border goes into the column added just above for this partition,
                        // found by position rather than by partition number.
                        Grid.SetColumn(pbs1, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol1.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        // The label is placed in the same column as the border, so both line up
                        // over this partition.
                        Grid.SetColumn(tbSrcVol1, (int)PartitionPositionx);
                        // PartitionLength is multiplied by 512 before formatting, so it counts
                        // 512-byte units. A length of 2048 is shown as the size of 1,048,576
                        // bytes, followed by the Format text.
                        tbSrcCap1.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap1, (int)PartitionPositionx);
                        break;

                    // Cases 2 to 16 repeat the case 1 steps with their own pbsN, tbSrcVolN and
                    // tbSrcCapN controls.
                    case 2:
                        // Set Progress Bar Border
                        pbs2.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs2, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol2.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol2, (int)PartitionPositionx);
                        tbSrcCap2.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap2, (int)PartitionPositionx);
                        break;

                    case 3:
                        // Set Progress Bar Border
                        pbs3.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs3, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol3.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol3, (int)PartitionPositionx);
                        tbSrcCap3.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap3, (int)PartitionPositionx);
                        break;

                    case 4:
                        // Set Progress Bar Border
                        pbs4.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs4, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol4.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol4, (int)PartitionPositionx);
                        tbSrcCap4.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap4, (int)PartitionPositionx);
                        break;

                    case 5:
                        // Set Progress Bar Border
                        pbs5.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs5, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol5.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol5, (int)PartitionPositionx);
                        tbSrcCap5.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap5, (int)PartitionPositionx);
                        break;

                    case 6:
                        // Set Progress Bar Border
                        pbs6.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs6, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol6.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol6, (int)PartitionPositionx);
                        tbSrcCap6.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap6, (int)PartitionPositionx);
                        break;

                    case 7:
                        // Set Progress Bar Border
                        pbs7.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs7, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol7.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol7, (int)PartitionPositionx);
                        tbSrcCap7.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap7, (int)PartitionPositionx);
                        break;

                    case 8:
                        // Set Progress Bar Border
                        pbs8.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs8, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol8.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol8, (int)PartitionPositionx);
                        tbSrcCap8.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap8, (int)PartitionPositionx);
                        break;

                    case 9:
                        // Set Progress Bar Border
                        pbs9.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs9, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol9.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol9, (int)PartitionPositionx);
                        tbSrcCap9.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap9, (int)PartitionPositionx);
                        break;

                    case 10:
                        // Set Progress Bar Border
                        pbs10.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs10, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol10.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol10, (int)PartitionPositionx);
                        tbSrcCap10.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap10, (int)PartitionPositionx);
                        break;

                    case 11:
                        // Set Progress Bar Border
                        pbs11.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs11, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol11.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol11, (int)PartitionPositionx);
                        tbSrcCap11.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap11, (int)PartitionPositionx);
                        break;

                    case 12:
                        // Set Progress Bar Border
                        pbs12.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs12, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol12.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol12, (int)PartitionPositionx);
                        tbSrcCap12.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap12, (int)PartitionPositionx);
                        break;

                    case 13:
                        // Set Progress Bar Border
                        pbs13.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs13, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol13.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol13, (int)PartitionPositionx);
                        tbSrcCap13.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap13, (int)PartitionPositionx);
                        break;

                    case 14:
                        // Set Progress Bar Border
                        pbs14.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs14, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol14.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol14, (int)PartitionPositionx);
                        tbSrcCap14.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap14, (int)PartitionPositionx);
                        break;

                    case 15:
                        // Set Progress Bar Border
                        pbs15.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs15, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol15.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol15, (int)PartitionPositionx);
                        tbSrcCap15.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap15, (int)PartitionPositionx);
                        break;

                    // Partition 16 is the highest number with controls, and the highest index the
                    // Weighting array can hold.
                    case 16:
                        // Set Progress Bar Border
                        pbs16.Visibility = Visibility.Visible;
                        Grid.SetColumn(pbs16, (int)PartitionPositionx);

                        // Display Label and Description for Volume - if Drive Letter displayed then 'offset' text
                        tbSrcVol16.Text = (part.DriveLetter != string.Empty) ? ("(" + part.DriveLetter + ":) " + part.VolumeLabel) : part.VolumeLabel;
                        Grid.SetColumn(tbSrcVol16, (int)PartitionPositionx);
                        tbSrcCap16.Text = ((part.PartitionLength * 512).ToFileSize() + " " + part.Format);
                        Grid.SetColumn(tbSrcCap16, (int)PartitionPositionx);
                        break;
                }
                // This is logged for every nonzero partition, including numbers with no matching
                // case, so the entry does not by itself show that a border became visible.
                MainWindow.mAppLog.LogText("DisplaySourcePartitionStructure: Partition #" + part.PartitionNumber + " -> Set ProgressBar -> OK");

                // Increment # Partitions
                PartitionPositionx++;
            }

            // Both assignments to this label in the method hide it. Nothing here makes it visible.
            lblTab5SrcCalculating.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Acts on the same sixteen pbs borders that DisplaySourcePartitionStructure shows. Setting
        /// Style to null drops every setter of the assigned style, not only a tooltip.
        /// </summary>
        public void TurnSourceDeviceTooltipsOff()
        {
            // Hide Tooltips of Partitions
            pbs1.Style = null;
            pbs2.Style = null;
            pbs3.Style = null;
            pbs4.Style = null;
            pbs5.Style = null;
            pbs6.Style = null;
            pbs7.Style = null;
            pbs8.Style = null;
            pbs9.Style = null;
            pbs10.Style = null;
            pbs11.Style = null;
            pbs12.Style = null;
            pbs13.Style = null;
            pbs14.Style = null;
            pbs15.Style = null;
            // Visibility and grid column are set directly on the elements rather than by style, so
            // clearing the style leaves the partition layout in place.
            pbs16.Style = null;
        }


        // Display the FreeSpace
        void ShowAdorner()
        {
            // ZERO BASED comparison & Remove Empty Column
            ulong Column = mCurrentCloseColumn + 1;

            // Only a valid Column selects a Progress Bar
            if ((Column - 1) <= 16)
            {
                // Adding one and subtracting one cancel out, so the switch key is
                // mCurrentCloseColumn itself, counted from zero: 0 selects pb1, 4 selects pb5 and
                // 16 selects pb17. Unsigned arithmetic wraps both ways, so any value above 16
                // skips the switch and leaves ExcludeItem as it was.
                switch ((int)(Column - 1))
                {
                    // Cases 0 to 3 always use AlwaysOnProgressStyle. From case 4 on, the Max
                    // variant is chosen when mClosedPartitionNumber equals the bar's number.
                    case 0:
                        // In every case, ExcludeItem on the shared adorner and the restyled bar
                        // are the same control.
                        mMainWin.mAdroner.ExcludeItem = pb1;
                        // FindResource looks the key up from this control outward through its
                        // resource scopes and throws if the key is not found.
                        pb1.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        break;

                    case 1:
                        mMainWin.mAdroner.ExcludeItem = pb2;
                        pb2.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        break;

                    case 2:
                        mMainWin.mAdroner.ExcludeItem = pb3;
                        pb3.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        break;

                    case 3:
                        mMainWin.mAdroner.ExcludeItem = pb4;
                        pb4.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        break;

                    case 4:
                        mMainWin.mAdroner.ExcludeItem = pb5;
                        // Example: with mCurrentCloseColumn 4 and mClosedPartitionNumber 5, pb5
                        // gets MaxAlwaysOnProgressStyle. With any other number it gets
                        // AlwaysOnProgressStyle.
                        if (mClosedPartitionNumber == 5)
                        {
                            pb5.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb5.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }
                        break;

                    case 5:
                        mMainWin.mAdroner.ExcludeItem = pb6;
                        if (mClosedPartitionNumber == 6)
                        {
                            pb6.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb6.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }
                        break;

                    case 6:
                        mMainWin.mAdroner.ExcludeItem = pb7;
                        if (mClosedPartitionNumber == 7)
                        {
                            pb7.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb7.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }
                        break;

                    case 7:
                        mMainWin.mAdroner.ExcludeItem = pb8;
                        if (mClosedPartitionNumber == 8)
                        {
                            pb8.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb8.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }
                        break;

                    case 8:
                        mMainWin.mAdroner.ExcludeItem = pb9;
                        if (mClosedPartitionNumber == 9)
                        {
                            pb9.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb9.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }
                        break;

                    case 9:
                        mMainWin.mAdroner.ExcludeItem = pb10;
                        if (mClosedPartitionNumber == 10)
                        {
                            pb10.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb10.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }
                        break;

                    case 10:
                        mMainWin.mAdroner.ExcludeItem = pb11;
                        if (mClosedPartitionNumber == 11)
                        {
                            pb11.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb11.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }

                        break;

                    case 11:
                        mMainWin.mAdroner.ExcludeItem = pb12;
                        if (mClosedPartitionNumber == 12)
                        {
                            pb12.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb12.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }
                        break;

                    case 12:
                        mMainWin.mAdroner.ExcludeItem = pb13;
                        if (mClosedPartitionNumber == 13)
                        {
                            pb13.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb13.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }
                        break;

                    case 13:
                        mMainWin.mAdroner.ExcludeItem = pb14;
                        if (mClosedPartitionNumber == 14)
                        {
                            pb14.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb14.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }
                        break;

                    case 14:
                        mMainWin.mAdroner.ExcludeItem = pb15;
                        if (mClosedPartitionNumber == 15)
                        {
                            pb15.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb15.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }
                        break;

                    case 15:
                        mMainWin.mAdroner.ExcludeItem = pb16;
                        // For pb16 the test is against mMaxPartitions rather than the literal 16,
                        // so the Max style applies only when mClosedPartitionNumber equals that
                        // field.
                        if (mClosedPartitionNumber == mMaxPartitions)
                        {
                            pb16.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        }
                        else
                        {
                            pb16.Style = (Style)this.FindResource("AlwaysOnProgressStyle");
                        }
                        break;

                    case 16:
                        // Column 16 has no alternative: pb17 always gets the Max style.
                        mMainWin.mAdroner.ExcludeItem = pb17;
                        pb17.Style = (Style)this.FindResource("MaxAlwaysOnProgressStyle");
                        break;
                }
            }
            // This line and the next run even when the switch was skipped, so in that case the
            // adorner is added with whatever ExcludeItem it already held.
            mMainWin.mAdroner.ExcludeItemParent = mMainWin.MainDock;
            // GetAdornerLayer returns null when MainDock has no adorner layer above it in the
            // visual tree, so MainDock must already be part of a displayed window. HideAdorner
            // removes the adorner added here from the same layer.
            AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Add(mMainWin.mAdroner);
        }

        // Hide the FreeSpace
        void HideAdorner()
        {
            // ZERO BASED comparison & Remove Empty Column
            ulong Column = mCurrentCloseColumn + 1;

            // Only a valid Column selects a Progress Bar
            if ((Column - 1) <= 16)
            {
                // Uses the same column mapping as ShowAdorner, but each bar returns to a FreeSpace
                // style. The Max variant is chosen by the same mClosedPartitionNumber and
                // mMaxPartitions tests, so a bar leaves the Max style only if it did not have it.
                switch ((int)(Column - 1))
                {
                    case 0:
                        // ExcludeItem is reassigned before the adorner is removed, so afterwards
                        // it still names the bar restored here.
                        mMainWin.mAdroner.ExcludeItem = pb1;
                        pb1.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        break;

                    case 1:
                        mMainWin.mAdroner.ExcludeItem = pb2;
                        pb2.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        break;

                    case 2:
                        mMainWin.mAdroner.ExcludeItem = pb3;
                        pb3.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        break;

                    case 3:
                        mMainWin.mAdroner.ExcludeItem = pb4;
                        pb4.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        break;

                    case 4:
                        mMainWin.mAdroner.ExcludeItem = pb5;
                        // Example: with mClosedPartitionNumber 5, pb5 returns to
                        // MaxFreeSpaceProgressStyle, matching the Max style ShowAdorner gave it.
                        if (mClosedPartitionNumber == 5)
                        {
                            pb5.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb5.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }
                        break;

                    case 5:
                        mMainWin.mAdroner.ExcludeItem = pb6;
                        if (mClosedPartitionNumber == 6)
                        {
                            pb6.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb6.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }
                        break;

                    case 6:
                        mMainWin.mAdroner.ExcludeItem = pb7;
                        if (mClosedPartitionNumber == 7)
                        {
                            pb7.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb7.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }
                        break;

                    case 7:
                        mMainWin.mAdroner.ExcludeItem = pb8;
                        if (mClosedPartitionNumber == 8)
                        {
                            pb8.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb8.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }
                        break;

                    case 8:
                        mMainWin.mAdroner.ExcludeItem = pb9;
                        if (mClosedPartitionNumber == 9)
                        {
                            pb9.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb9.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }
                        break;

                    case 9:
                        mMainWin.mAdroner.ExcludeItem = pb10;
                        if (mClosedPartitionNumber == 10)
                        {
                            pb10.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb10.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }
                        break;

                    case 10:
                        mMainWin.mAdroner.ExcludeItem = pb11;
                        if (mClosedPartitionNumber == 11)
                        {
                            pb11.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb11.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }

                        break;

                    case 11:
                        mMainWin.mAdroner.ExcludeItem = pb12;
                        if (mClosedPartitionNumber == 12)
                        {
                            pb12.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb12.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }
                        break;

                    case 12:
                        mMainWin.mAdroner.ExcludeItem = pb13;
                        if (mClosedPartitionNumber == 13)
                        {
                            pb13.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb13.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }
                        break;

                    case 13:
                        mMainWin.mAdroner.ExcludeItem = pb14;
                        if (mClosedPartitionNumber == 14)
                        {
                            pb14.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb14.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }
                        break;

                    case 14:
                        mMainWin.mAdroner.ExcludeItem = pb15;
                        if (mClosedPartitionNumber == 15)
                        {
                            pb15.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb15.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }
                        break;

                    case 15:
                        mMainWin.mAdroner.ExcludeItem = pb16;
                        // Uses the same mMaxPartitions test that ShowAdorner applies to pb16.
                        if (mClosedPartitionNumber == mMaxPartitions)
                        {
                            pb16.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        }
                        else
                        {
                            pb16.Style = (Style)this.FindResource("FreeSpaceProgressStyle");
                        }
                        break;

                    case 16:
                        // pb17 always returns to the Max variant, just as ShowAdorner always gives
                        // it one.
                        mMainWin.mAdroner.ExcludeItem = pb17;
                        pb17.Style = (Style)this.FindResource("MaxFreeSpaceProgressStyle");
                        break;
                }
            }

            // Unlike ShowAdorner, this leaves ExcludeItemParent unchanged. Removal goes through
            // the adorner layer of MainDock, which again must exist for the lookup to return a
            // layer.
            AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Remove(mMainWin.mAdroner);
        }
    }
}
