/*
 * Drives a set of existing WPF elements that show one volume's column: a progress bar, text blocks
 * for volume, capacity, percent and used space, and an optional rectangle. CreateProgressColumn
 * shows the elements, moves them into a grid column and fills in their text. The six-argument
 * overload first stores the used-space width and size, then calls the four-argument one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

using BackupUtilities;

namespace BackupSettings
{
    public class ProgressColumn
    {
        private ProgressBar mPb;
        private TextBlock mVol;
        private TextBlock mCap;
        private TextBlock mPercent;
        private TextBlock mUsed;
        private Rectangle mRectUsed;

        /// <summary>
        /// Used as the rectangle's width.
        /// </summary>
        private UInt64 mUsedSpaceGrid;
        /// <summary>
        /// Both values stay 0 until the six-argument overload sets them.
        /// </summary>
        private UInt64 mUsedSpaceSize;

        public ProgressColumn(ProgressBar pb, TextBlock tbVol, TextBlock tbCap, TextBlock tbPercent, TextBlock tbUsed, Rectangle rectUsed)
        {
            mPb = pb;
            mVol = tbVol;
            mCap = tbCap;
            mPercent = tbPercent;
            mUsed = tbUsed;
            mRectUsed = rectUsed;
            mUsedSpaceGrid = 0;
            mUsedSpaceSize = 0;
        }

        public void CreateProgressColumn (Style pbStyle, string tbVolText, string tbCapText, int column, UInt64 usedSpaceGrid, UInt64 usedSpaceSize)
        {
            mUsedSpaceGrid = usedSpaceGrid;
            mUsedSpaceSize = usedSpaceSize;
            CreateProgressColumn(pbStyle, tbVolText, tbCapText, column);
        }

        /// <summary>
        /// A null style keeps the bar's current style. mPercent is only moved here, not made
        /// visible, and mUsed's visibility is never changed.
        /// </summary>
        public void CreateProgressColumn(Style pbStyle, string tbVolText, string tbCapText, int column)
        {
            if (pbStyle != null)
            {
                mPb.Style = pbStyle;
            }
            mPb.Visibility = Visibility.Visible;
            mVol.Visibility = Visibility.Visible;
            mCap.Visibility = Visibility.Visible;

            // A size of 0 leaves the rectangle and the used-space text untouched, so values from
            // an earlier call remain.
            if ((mRectUsed != null) && (mUsedSpaceSize > 0))
            {
                mRectUsed.Width = mUsedSpaceGrid;
                mUsed.Text = mUsedSpaceSize.ToFileSize(1) + " " + Resources.AppStrings.Page2_tbUsedSpace;
            }

            // mUsed and mRectUsed are not moved to the column. The column applies only when the
            // elements sit in a Grid.
            Grid.SetColumn(mPb, column);
            Grid.SetColumn(mPercent, column);
            Grid.SetColumn(mVol, column);
            Grid.SetColumn(mCap, column);

            mVol.Text = tbVolText;
            mCap.Text = tbCapText;
        }
    }
}
