/*
 * Turns the target partition column under the close button into a real partition and appends a new
 * free-space entry after it. First it converts the pixel width of every other non-static column
 * back into a partition length. It takes type, flags, format and GPT fields from the original
 * partition at the same index when one exists, and otherwise uses fixed defaults. It then shrinks
 * the pixel budget by one separator, moves the close button onto the new free-space column and
 * redraws. It reads and updates shared state: mTargetPartitions, mPartCount, mCurrentCloseColumn,
 * mAvailDisplayPixels and mTotalDiskPixelSize.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using BackupSettings.Model;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using BackupUtilities;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlFormatter.xaml
    /// </summary>
    public partial class CtrlFormatter : UserControl
    {
        #region WPF Events

        public void CreateNewPartition(ulong volumeSize, string volumeLabel)
        {
            //adjust the size of all partitions to reflect what we are going to create
            foreach (var o in mTargetPartitions)
            {
                //exclude the partition we are creating
                //and exclude partitions with static size
                if (o.PartitionNumber != mCurrentCloseColumn + 1 && !o.StaticSize)
                {
                    // Length is the column's share of the available pixels, with the separator
                    // width removed, times the capacity left after the minimum partitions; e.g.
                    // width 210, separator 10, 400 available pixels gives 0.5 of that capacity.
                    // The column index is PartitionNumber - 1, so partition numbers must be
                    // 1-based and in column order.
                    ulong dSize = (ulong)((grdTab5TrgParts.ColumnDefinitions[(int)o.PartitionNumber - 1].ActualWidth - mMinimumGridSize) / mAvailDisplayPixels * (mDeviceCapacity - mMinimumPartitionCapacity));

                    // A column squeezed down to separator width would compute zero, so it falls
                    // back to mMinimumVolumeSize divided by 512 and never gets a zero length.
                    if (dSize == 0)
                        dSize = mMinimumVolumeSize / 512;

                    o.PartitionLength = dSize;
                }
            }

            //look for a corresponding partition from the source
            DevicePartitions tmpPart = null;
            // Only columns below the original partition count have a source partition to copy
            // attributes from; later columns keep the defaults below.
            if( mCurrentCloseColumn < mPartCountOrig )
            {
                tmpPart = mTargetPartitionsOrig[(int)mCurrentCloseColumn];
            }

            ulong tmpHiddenBlocks = 0;

            // Defaults for a partition with no source counterpart.
            ushort tmpPartType = 0x07;
            bool tmpPrimaryPartition = false;
            bool tmpActivePartition = false;
            bool tmpMaintenance = false;
            bool tmpStaticSize = false;
            string tmpFormat = "NTFS";
            string tmpGptName = "Basic data partition";
            ulong tmpGptAttrib = 0;
            // A fresh id is generated on each call, so each new partition without a source gets
            // its own GPT id.
            string tmpGptId = Guid.NewGuid().ToString();
            string tmpGptType = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7";
            if (tmpPart != null)
            {
                tmpPartType = tmpPart.PartitionType;
                tmpPrimaryPartition = tmpPart.PrimaryPartition;
                tmpActivePartition = tmpPart.ActivePartition;
                tmpMaintenance = tmpPart.Maintenance;
                tmpStaticSize = tmpPart.StaticSize;
                tmpFormat = tmpPart.Format;
                tmpGptName = tmpPart.GptName;
                tmpGptAttrib = tmpPart.GptAttributes;
                tmpGptId = tmpPart.GptId;
                tmpGptType = tmpPart.GptType;
            }

            // The close column at or past mPartCount means the free-space entry is the one being
            // converted, so a new partition is appended instead of an existing entry being edited.
            ulong sbOffset = 0;
            //the unallocated partition comes last, so count the unallocated partition being counted in the mPartCount value
            if ( mCurrentCloseColumn >= mPartCount  )
            {
                // The new partition starts at the block right after the previous entry ends.
                // CreatePartition takes every value as a string, with numbers written as 16-digit
                // hex.
                sbOffset = mTargetPartitions[(int)mCurrentCloseColumn - 1].StartBlock + mTargetPartitions[(int)mCurrentCloseColumn - 1].PartitionLength;
                DevicePartitions newPart = DevicePartitions.CreatePartition( (mTargetPartitions[(int)mCurrentCloseColumn-1].PartitionNumber + 1).ToString(),
                        ( mTargetPartitions[(int)mCurrentCloseColumn-1].PartitionNumber + 1).ToString(), string.Empty, tmpFormat,
                        sbOffset.ToString("X16"),
                        tmpHiddenBlocks.ToString("X16"), (volumeSize).ToString("X16"),
                        tmpPartType.ToString("X2"),
                        (tmpPrimaryPartition ? "1" : "0"), (tmpActivePartition ? "1" : "0"), (tmpMaintenance ? "1" : "0"), (tmpStaticSize ? "1" : "0"),
                        volumeLabel, tmpGptName, tmpGptAttrib.ToString("x16"), tmpGptId, tmpGptType );
                mTargetPartitions.Add(newPart);
                // The partition count grows only in this branch; reusing an existing entry leaves
                // it unchanged.
                mPartCount++;
            }
            else
            {
                // Overwrites the existing entry in place, so its number and start block stay as
                // they were.
                mTargetPartitions[(int)mCurrentCloseColumn].PartitionLength = volumeSize;
                mTargetPartitions[(int)mCurrentCloseColumn].VolumeLabel = volumeLabel;
                mTargetPartitions[(int)mCurrentCloseColumn].HiddenBlocks = tmpHiddenBlocks;
                mTargetPartitions[(int)mCurrentCloseColumn].PartitionType = tmpPartType;
                mTargetPartitions[(int)mCurrentCloseColumn].PrimaryPartition = tmpPrimaryPartition;
                mTargetPartitions[(int)mCurrentCloseColumn].ActivePartition = tmpActivePartition;
                mTargetPartitions[(int)mCurrentCloseColumn].Maintenance = tmpMaintenance;
                mTargetPartitions[(int)mCurrentCloseColumn].StaticSize = tmpStaticSize;
                mTargetPartitions[(int)mCurrentCloseColumn].Format = tmpFormat;
                mTargetPartitions[(int)mCurrentCloseColumn].GptName = tmpGptName;
                mTargetPartitions[(int)mCurrentCloseColumn].GptAttributes = tmpGptAttrib;
                mTargetPartitions[(int)mCurrentCloseColumn].GptId = tmpGptId;
                mTargetPartitions[(int)mCurrentCloseColumn].GptType = tmpGptType;
            }

            ulong tmpPartitionSize = 0;
            //if this is the last volume (identified by window being same size as after reducing it), just reduce the view, not re-calculate the physical size hence possible rounding mistakes
            if (grdTab5TrgParts.ColumnDefinitions[(int)mCurrentCloseColumn].ActualWidth == mAvailDisplayPixels)
            {
                tmpPartitionSize = mDeviceCapacity;
            }
            else
            {
                // The same pixel-to-capacity scaling as above; volumeSize is subtracted next to
                // leave the remainder for free space.
                tmpPartitionSize = (ulong)(grdTab5TrgParts.ColumnDefinitions[(int)mCurrentCloseColumn].ActualWidth / mAvailDisplayPixels * (mDeviceCapacity - mMinimumPartitionCapacity));
            }

            //account for the new volume
            tmpPartitionSize -= volumeSize;

            //remove the separator size
            mTotalDiskPixelSize = (mMinimumGridSize > mTotalDiskPixelSize) ? 0 : mTotalDiskPixelSize - mMinimumGridSize;

            // Both pixel totals lose one separator width and are clamped at zero rather than going
            // negative.
            mAvailDisplayPixels = (mMinimumGridSize > mAvailDisplayPixels) ? 0 : mAvailDisplayPixels - mMinimumGridSize;

            //create a new partition that is free spce
            sbOffset = mTargetPartitions[(int)mCurrentCloseColumn].StartBlock + mTargetPartitions[(int)mCurrentCloseColumn].PartitionLength;
            // The free-space entry starts where the current partition ends, is numbered one past
            // it, and has no format, a zero type, cleared flags and the localized free-space
            // label.
            DevicePartitions newUnallocPart = DevicePartitions.CreatePartition( ( mTargetPartitions[(int)mCurrentCloseColumn].PartitionNumber + 1).ToString(),
                    (mTargetPartitions[(int)mCurrentCloseColumn].PartitionNumber + 1).ToString(), string.Empty, ""/*no format*/,
                    sbOffset.ToString("X16"),
                    ((ulong)0).ToString("X16"), (tmpPartitionSize).ToString("X16"),
                    ((int)0).ToString("X2"),
                    ((int)0).ToString(), ((int)0).ToString(), ((int)0).ToString(), ((int)0).ToString(),
                    global::BackupSettings.Resources.AppStrings.CreateVol_FreeSpace, "", ((ulong)0).ToString(), "", "");
            // Appended last so the unallocated entry stays at the end of the list.
            mTargetPartitions.Add(newUnallocPart);

            //adjust the close button location to the end of the previous column
            if (mPartCount >= 1)
            {
                // The close button moves to column mPartCount, which is now the free-space column.
                Grid.SetColumn(btnClose, (int)(mPartCount));
            }
            //record the current column so the new partition gets created
            mCurrentCloseColumn = mPartCount;

            // Redraws the target partition grid from the updated list and pixel totals.
            DisplayTargetPartitionStructure(2);
        }
        #endregion
    }
}
