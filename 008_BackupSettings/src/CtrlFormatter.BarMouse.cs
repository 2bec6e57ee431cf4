/*
 * Drives the mouse feedback on the sixteen partition bars pb1–pb16, which sit in the columns of
 * grdTab5TrgParts, and opens the create-volume dialog from a click. Entering a bar swaps its
 * capacity text for the used overlay and either shows a free-space hint or offers btnClose.
 * Leaving a bar undoes that and hides btnClose unless the pointer is still inside the close
 * column's band. A left-button release on the column whose zero-based index equals
 * mCurrentCloseColumn works out the offered capacity and the defaults, shows CreateVolume modally
 * behind an adorner, and passes the result to CreateNewPartition. A splitter's left-button press
 * and release show and hide the used rectangles; mCurrentCloseColumn and mClosedPartitionNumber
 * are read by these handlers but never changed.
 */
namespace BackupSettings
{
  #region Using Directives

  using BackupSettings.Dialogs;
  using BackupSettings.Resources;

  using System;

  using System.Runtime.ExceptionServices;
  using System.Security.AccessControl;
  using System.Security.Principal;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Threading;

  #endregion Using Directives

  public partial class CtrlFormatter : UserControl
  {
    #region Event handlers

    /// <summary>
    /// Hover feedback for one bar. For bar number N, the used overlay replaces the capacity text
    /// only when N is at most mCurrentCloseColumn and rectUsedN has nonzero width. A free-space bar
    /// gets a click hint; otherwise btnClose is offered only on bar number mCurrentCloseColumn.
    /// Example: with mCurrentCloseColumn 3, entering pb2 shows rectUsed2 and tbUsed2, entering pb3
    /// also shows btnClose, and entering pb4 leaves its overlay hidden.
    /// </summary>
    private void ProgressBar_MouseEnter(object sender, MouseEventArgs e)
    {
      // While formatting runs there is no hover feedback at all; MouseLeave has no such check, so
      // it still restores a bar's texts.
      if (MainWindowBindingSettings.Instance.IsFormattingStarted)
        return;

      // Read once so that every branch writes the same localized hint text.
      string strClickNewVol = AppStrings.CreateVol_ClickForNewVol;
      #region pb1
      // Bars are matched by reference, and only the first matching branch runs; a sender that is
      // none of the sixteen bars changes nothing.
      if (sender == pb1)
      {
        // The test mCurrentCloseColumn > N-1 is the "bar number at most mCurrentCloseColumn" rule
        // written out for each bar; a zero-width used rectangle has nothing to show.
        if (rectUsed1.Width > 0 && mCurrentCloseColumn > 0)
        {
          rectUsed1.Visibility = Visibility.Visible;
          tbUsed1.Visibility = Visibility.Visible;
          tbCap1.Visibility = Visibility.Hidden;
        }
        // A bar counts as free space exactly when its label equals the localized free-space
        // string. The return skips the close-button branch, so a free-space bar never gets
        // btnClose here.
        if (tbVol1.Text.Equals(AppStrings.CreateVol_FreeSpace))
        {
          tbFre1.Visibility = Visibility.Visible;
          tbFre1.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 1)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb1
      #region pb2
      else if (sender == pb2)
      {
        // Same pattern as bar 1 with the threshold raised by one: bar 2 needs mCurrentCloseColumn
        // of at least 2 before its overlay appears.
        if (rectUsed2.Width > 0 && mCurrentCloseColumn > 1)
        {
          rectUsed2.Visibility = Visibility.Visible;
          tbUsed2.Visibility = Visibility.Visible;
          tbCap2.Visibility = Visibility.Hidden;
        }
        if (tbVol2.Text.Equals(AppStrings.CreateVol_FreeSpace))
        {
          tbFre2.Visibility = Visibility.Visible;
          tbFre2.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 2)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb2
      #region pb3
      else if (sender == pb3)
      {
        if (rectUsed3.Width > 0 && mCurrentCloseColumn > 2)
        {
          rectUsed3.Visibility = Visibility.Visible;
          tbUsed3.Visibility = Visibility.Visible;
          tbCap3.Visibility = Visibility.Hidden;
        }
        if (tbVol3.Text.Equals(AppStrings.CreateVol_FreeSpace))
        {
          tbFre3.Visibility = Visibility.Visible;
          tbFre3.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 3)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb3
      #region pb4
      else if (sender == pb4)
      {
        if (rectUsed4.Width > 0 && mCurrentCloseColumn > 3)
        {
          rectUsed4.Visibility = Visibility.Visible;
          tbUsed4.Visibility = Visibility.Visible;
          tbCap4.Visibility = Visibility.Hidden;
        }
        if (tbVol4.Text.Equals(AppStrings.CreateVol_FreeSpace))
        {
          tbFre4.Visibility = Visibility.Visible;
          tbFre4.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 4)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb4
      #region pb5
      else if (sender == pb5)
      {
        if (rectUsed5.Width > 0 && mCurrentCloseColumn > 4)
        {
          rectUsed5.Visibility = Visibility.Visible;
          tbUsed5.Visibility = Visibility.Visible;
          tbCap5.Visibility = Visibility.Hidden;
        }
        // From bar 5 onward the hint is also suppressed when the bar's number equals
        // mClosedPartitionNumber. That bar then falls through to the close-button check even while
        // it is labelled free space; bars 1–4 have no such test.
        if (tbVol5.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != 5)
        {
          tbFre5.Visibility = Visibility.Visible;
          tbFre5.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 5)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb5
      #region pb6
      else if (sender == pb6)
      {
        if (rectUsed6.Width > 0 && mCurrentCloseColumn > 5)
        {
          rectUsed6.Visibility = Visibility.Visible;
          tbUsed6.Visibility = Visibility.Visible;
          tbCap6.Visibility = Visibility.Hidden;
        }
        if (tbVol6.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != 6)
        {
          tbFre6.Visibility = Visibility.Visible;
          tbFre6.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 6)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb6
      #region pb7
      else if (sender == pb7)
      {
        if (rectUsed7.Width > 0 && mCurrentCloseColumn > 6)
        {
          rectUsed7.Visibility = Visibility.Visible;
          tbUsed7.Visibility = Visibility.Visible;
          tbCap7.Visibility = Visibility.Hidden;
        }
        if (tbVol7.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != 7)
        {
          tbFre7.Visibility = Visibility.Visible;
          tbFre7.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 7)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb7
      #region pb8
      else if (sender == pb8)
      {
        if (rectUsed8.Width > 0 && mCurrentCloseColumn > 7)
        {
          rectUsed8.Visibility = Visibility.Visible;
          tbUsed8.Visibility = Visibility.Visible;
          tbCap8.Visibility = Visibility.Hidden;
        }
        if (tbVol8.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != 8)
        {
          tbFre8.Visibility = Visibility.Visible;
          tbFre8.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 8)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb8
      #region pb9
      else if (sender == pb9)
      {
        if (rectUsed9.Width > 0 && mCurrentCloseColumn > 8)
        {
          rectUsed9.Visibility = Visibility.Visible;
          tbUsed9.Visibility = Visibility.Visible;
          tbCap9.Visibility = Visibility.Hidden;
        }
        if (tbVol9.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != 9)
        {
          tbFre9.Visibility = Visibility.Visible;
          tbFre9.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 9)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb9
      #region pb10
      else if (sender == pb10)
      {
        if (rectUsed10.Width > 0 && mCurrentCloseColumn > 9)
        {
          rectUsed10.Visibility = Visibility.Visible;
          tbUsed10.Visibility = Visibility.Visible;
          tbCap10.Visibility = Visibility.Hidden;
        }
        if (tbVol10.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != 10)
        {
          tbFre10.Visibility = Visibility.Visible;
          tbFre10.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 10)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb10
      #region pb11
      else if (sender == pb11)
      {
        if (rectUsed11.Width > 0 && mCurrentCloseColumn > 10)
        {
          rectUsed11.Visibility = Visibility.Visible;
          tbUsed11.Visibility = Visibility.Visible;
          tbCap11.Visibility = Visibility.Hidden;
        }
        if (tbVol11.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != 11)
        {
          tbFre11.Visibility = Visibility.Visible;
          tbFre11.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 11)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb11
      #region pb12
      else if (sender == pb12)
      {
        if (rectUsed12.Width > 0 && mCurrentCloseColumn > 11)
        {
          rectUsed12.Visibility = Visibility.Visible;
          tbUsed12.Visibility = Visibility.Visible;
          tbCap12.Visibility = Visibility.Hidden;
        }
        if (tbVol12.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != 12)
        {
          tbFre12.Visibility = Visibility.Visible;
          tbFre12.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 12)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb12
      #region pb13
      else if (sender == pb13)
      {
        if (rectUsed13.Width > 0 && mCurrentCloseColumn > 12)
        {
          rectUsed13.Visibility = Visibility.Visible;
          tbUsed13.Visibility = Visibility.Visible;
          tbCap13.Visibility = Visibility.Hidden;
        }
        if (tbVol13.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != 13)
        {
          tbFre13.Visibility = Visibility.Visible;
          tbFre13.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 13)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb13
      #region pb14
      else if (sender == pb14)
      {
        if (rectUsed14.Width > 0 && mCurrentCloseColumn > 13)
        {
          rectUsed14.Visibility = Visibility.Visible;
          tbUsed14.Visibility = Visibility.Visible;
          tbCap14.Visibility = Visibility.Hidden;
        }
        if (tbVol14.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != 14)
        {
          tbFre14.Visibility = Visibility.Visible;
          tbFre14.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 14)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb14
      #region pb15
      else if (sender == pb15)
      {
        if (rectUsed15.Width > 0 && mCurrentCloseColumn > 14)
        {
          rectUsed15.Visibility = Visibility.Visible;
          tbUsed15.Visibility = Visibility.Visible;
          tbCap15.Visibility = Visibility.Hidden;
        }
        if (tbVol15.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != 15)
        {
          tbFre15.Visibility = Visibility.Visible;
          tbFre15.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 15)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb15
      #region pb16
      else if (sender == pb16)
      {
        if (rectUsed16.Width > 0 && mCurrentCloseColumn > 15)
        {
          rectUsed16.Visibility = Visibility.Visible;
          tbUsed16.Visibility = Visibility.Visible;
          tbCap16.Visibility = Visibility.Hidden;
        }
        // Bar 16 compares mClosedPartitionNumber with mMaxPartitions rather than with 16, so here
        // the hint is suppressed whenever the two are equal.
        if (tbVol16.Text.Equals(AppStrings.CreateVol_FreeSpace) && mClosedPartitionNumber != mMaxPartitions)
        {
          tbFre16.Visibility = Visibility.Visible;
          tbFre16.Text = strClickNewVol;
          return;
        }
        else if (mCurrentCloseColumn == 16)
          btnClose.Visibility = Visibility.Visible;
      }
      #endregion pb16
    }// ProgressBar_MouseEnter

    /// <summary>
    /// Reverses the hover state of the bar being left, then decides whether btnClose should
    /// disappear. The pointer position and column width are captured only for bar number
    /// mCurrentCloseColumn; for every other bar they stay zero.
    /// </summary>
    private void ProgressBar_MouseLeave(object sender, MouseEventArgs e)
    {
      #region Check Close Button Hide
      // The default (0,0) makes mp.X <= 5 true at the end, so btnClose is hidden when leaving any
      // bar other than the close column, or when the sender matches no bar.
      Point mp = new Point();
      double dMaxWidth = 0;
      #region pb1
      if (sender == pb1)
      {
        // The overlay is restored only where MouseEnter could have shown it, and the capacity text
        // comes back in its place.
        if (rectUsed1.Width > 0)
        {
          rectUsed1.Visibility = Visibility.Hidden;
          tbUsed1.Visibility = Visibility.Hidden;
          tbCap1.Visibility = Visibility.Visible;
        }
        // The hint is hidden and cleared without any condition, which also covers bars whose hint
        // MouseEnter skipped.
        tbFre1.Visibility = Visibility.Hidden;
        tbFre1.Text = "";
        if (mCurrentCloseColumn == 1)
        {
          // The position is taken relative to the bar, and the width comes from its grid column
          // (index = bar number minus one), so the final bounds test works in the bar's own
          // coordinates.
          mp = e.GetPosition(pb1);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[0].ActualWidth;
        }
      }
      #endregion pb1
      #region pb2
      else if (sender == pb2)
      {
        if (rectUsed2.Width > 0)
        {
          rectUsed2.Visibility = Visibility.Hidden;
          tbUsed2.Visibility = Visibility.Hidden;
          tbCap2.Visibility = Visibility.Visible;
        }
        tbFre2.Visibility = Visibility.Hidden;
        tbFre2.Text = "";
        if (mCurrentCloseColumn == 2)
        {
          mp = e.GetPosition(pb2);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[1].ActualWidth;
        }
      }
      #endregion pb2
      #region pb3
      else if (sender == pb3)
      {
        if (rectUsed3.Width > 0)
        {
          rectUsed3.Visibility = Visibility.Hidden;
          tbUsed3.Visibility = Visibility.Hidden;
          tbCap3.Visibility = Visibility.Visible;
        }
        tbFre3.Visibility = Visibility.Hidden;
        tbFre3.Text = "";
        if (mCurrentCloseColumn == 3)
        {
          mp = e.GetPosition(pb3);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[2].ActualWidth;
        }
      }
      #endregion pb3
      #region pb4
      else if (sender == pb4)
      {
        if (rectUsed4.Width > 0)
        {
          rectUsed4.Visibility = Visibility.Hidden;
          tbUsed4.Visibility = Visibility.Hidden;
          tbCap4.Visibility = Visibility.Visible;
        }
        tbFre4.Visibility = Visibility.Hidden;
        tbFre4.Text = "";
        if (mCurrentCloseColumn == 4)
        {
          mp = e.GetPosition(pb4);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[3].ActualWidth;
        }
      }
      #endregion pb4
      #region pb5
      else if (sender == pb5)
      {
        if (rectUsed5.Width > 0)
        {
          rectUsed5.Visibility = Visibility.Hidden;
          tbUsed5.Visibility = Visibility.Hidden;
          tbCap5.Visibility = Visibility.Visible;
        }
        tbFre5.Visibility = Visibility.Hidden;
        tbFre5.Text = "";
        if (mCurrentCloseColumn == 5)
        {
          mp = e.GetPosition(pb5);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[4].ActualWidth;
        }
      }
      #endregion pb5
      #region pb6
      else if (sender == pb6)
      {
        if (rectUsed6.Width > 0)
        {
          rectUsed6.Visibility = Visibility.Hidden;
          tbUsed6.Visibility = Visibility.Hidden;
          tbCap6.Visibility = Visibility.Visible;
        }
        tbFre6.Visibility = Visibility.Hidden;
        tbFre6.Text = "";
        if (mCurrentCloseColumn == 6)
        {
          mp = e.GetPosition(pb6);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[5].ActualWidth;
        }
      }
      #endregion pb6
      #region pb7
      else if (sender == pb7)
      {
        if (rectUsed7.Width > 0)
        {
          rectUsed7.Visibility = Visibility.Hidden;
          tbUsed7.Visibility = Visibility.Hidden;
          tbCap7.Visibility = Visibility.Visible;
        }
        tbFre7.Visibility = Visibility.Hidden;
        tbFre7.Text = "";
        if (mCurrentCloseColumn == 7)
        {
          mp = e.GetPosition(pb7);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[6].ActualWidth;
        }
      }
      #endregion pb7
      #region pb8
      else if (sender == pb8)
      {
        if (rectUsed8.Width > 0)
        {
          rectUsed8.Visibility = Visibility.Hidden;
          tbUsed8.Visibility = Visibility.Hidden;
          tbCap8.Visibility = Visibility.Visible;
        }
        tbFre8.Visibility = Visibility.Hidden;
        tbFre8.Text = "";
        if (mCurrentCloseColumn == 8)
        {
          mp = e.GetPosition(pb8);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[7].ActualWidth;
        }
      }
      #endregion pb8
      #region pb9
      else if (sender == pb9)
      {
        if (rectUsed9.Width > 0)
        {
          rectUsed9.Visibility = Visibility.Hidden;
          tbUsed9.Visibility = Visibility.Hidden;
          tbCap9.Visibility = Visibility.Visible;
        }
        tbFre9.Visibility = Visibility.Hidden;
        tbFre9.Text = "";
        if (mCurrentCloseColumn == 9)
        {
          mp = e.GetPosition(pb9);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[8].ActualWidth;
        }
      }
      #endregion pb9
      #region pb10
      else if (sender == pb10)
      {
        if (rectUsed10.Width > 0)
        {
          rectUsed10.Visibility = Visibility.Hidden;
          tbUsed10.Visibility = Visibility.Hidden;
          tbCap10.Visibility = Visibility.Visible;
        }
        tbFre10.Visibility = Visibility.Hidden;
        tbFre10.Text = "";
        if (mCurrentCloseColumn == 10)
        {
          mp = e.GetPosition(pb10);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[9].ActualWidth;
        }
      }
      #endregion pb10
      #region pb11
      else if (sender == pb11)
      {
        if (rectUsed11.Width > 0)
        {
          rectUsed11.Visibility = Visibility.Hidden;
          tbUsed11.Visibility = Visibility.Hidden;
          tbCap11.Visibility = Visibility.Visible;
        }
        tbFre11.Visibility = Visibility.Hidden;
        tbFre11.Text = "";
        if (mCurrentCloseColumn == 11)
        {
          mp = e.GetPosition(pb11);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[10].ActualWidth;
        }
      }
      #endregion pb11
      #region pb12
      else if (sender == pb12)
      {
        if (rectUsed12.Width > 0)
        {
          rectUsed12.Visibility = Visibility.Hidden;
          tbUsed12.Visibility = Visibility.Hidden;
          tbCap12.Visibility = Visibility.Visible;
        }
        tbFre12.Visibility = Visibility.Hidden;
        tbFre12.Text = "";
        if (mCurrentCloseColumn == 12)
        {
          mp = e.GetPosition(pb12);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[11].ActualWidth;
        }
      }
      #endregion pb12
      #region pb13
      else if (sender == pb13)
      {
        if (rectUsed13.Width > 0)
        {
          rectUsed13.Visibility = Visibility.Hidden;
          tbUsed13.Visibility = Visibility.Hidden;
          tbCap13.Visibility = Visibility.Visible;
        }
        tbFre13.Visibility = Visibility.Hidden;
        tbFre13.Text = "";
        if (mCurrentCloseColumn == 13)
        {
          mp = e.GetPosition(pb13);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[12].ActualWidth;
        }
      }
      #endregion pb13
      #region pb14
      else if (sender == pb14)
      {
        if (rectUsed14.Width > 0)
        {
          rectUsed14.Visibility = Visibility.Hidden;
          tbUsed14.Visibility = Visibility.Hidden;
          tbCap14.Visibility = Visibility.Visible;
        }
        tbFre14.Visibility = Visibility.Hidden;
        tbFre14.Text = "";
        if (mCurrentCloseColumn == 14)
        {
          mp = e.GetPosition(pb14);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[13].ActualWidth;
        }
      }
      #endregion pb14
      #region pb15
      else if (sender == pb15)
      {
        if (rectUsed15.Width > 0)
        {
          rectUsed15.Visibility = Visibility.Hidden;
          tbUsed15.Visibility = Visibility.Hidden;
          tbCap15.Visibility = Visibility.Visible;
        }
        tbFre15.Visibility = Visibility.Hidden;
        tbFre15.Text = "";
        if (mCurrentCloseColumn == 15)
        {
          mp = e.GetPosition(pb15);
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[14].ActualWidth;
        }
      }
      #endregion pb15
      #region pb16
      else if (sender == pb16)
      {
        if (rectUsed16.Width > 0)
        {
          rectUsed16.Visibility = Visibility.Hidden;
          tbUsed16.Visibility = Visibility.Hidden;
          tbCap16.Visibility = Visibility.Visible;
        }
        tbFre16.Visibility = Visibility.Hidden;
        tbFre16.Text = "";
        if (mCurrentCloseColumn == 16)
        {
          mp = e.GetPosition(pb16);
          // Bar 16 reads column index 15, so grdTab5TrgParts needs at least sixteen column
          // definitions whenever mCurrentCloseColumn can reach 16.
          dMaxWidth = grdTab5TrgParts.ColumnDefinitions[15].ActualWidth;
        }
      }
      #endregion pb16
      // btnClose stays visible only if the pointer left to a point still inside the column band: X
      // in (5, width-5] and Y in (0, 48]. Example: with width 200, a pointer at (120, 20) keeps
      // it, while (3, 20) or (120, 50) hides it.
      if (mp.X <= 5 || mp.X > dMaxWidth - 5 || mp.Y <= 0 || mp.Y > 48)
        btnClose.Visibility = Visibility.Hidden;
      #endregion Check Close Button Hide
    }// ProgressBar_MouseLeave

    /// <summary>
    /// Opens the create-volume dialog for a click in the grid. The value from GetCell is used below
    /// as a zero-based index into the grid columns, mTargetPartitionsOrig and mMinPartSizeLookup.
    /// </summary>
    private void ProgressBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      bool bLastPart = false;

      int iCellWidth = GetCell(e.GetPosition(grdTab5TrgParts), ref bLastPart);
      // Only the column with zero-based index mCurrentCloseColumn reacts. This is the column just
      // after bar number mCurrentCloseColumn, which the enter and leave handlers tie to btnClose;
      // clicks on any other column do nothing.
      if (iCellWidth == (int)mCurrentCloseColumn)
      {
        // The adorner goes up before the modal dialog and comes down after it returns, whether or
        // not the user confirmed.
        ShowAdorner();

        //---------------------------------
        // Get the Remaining Capacity
        ulong partLength = 0;
        // The offered capacity is the column's share of mAvailDisplayCapacity by pixel width. With
        // mCurrentCloseColumn 0, the whole device is offered.
        if (mCurrentCloseColumn != 0)
        {
          // A column spanning all available pixels gets mDeviceCapacity directly instead of the
          // ratio. Otherwise, for example, 150 of 600 pixels with mAvailDisplayCapacity 64000
          // gives 0.25 * 64000 = 16000, and the ulong cast truncates any fraction.
          if (grdTab5TrgParts.ColumnDefinitions[iCellWidth].ActualWidth == mAvailDisplayPixels)
            partLength = mDeviceCapacity;
          else
            partLength = (ulong)(grdTab5TrgParts.ColumnDefinitions[iCellWidth].ActualWidth / mAvailDisplayPixels * mAvailDisplayCapacity);
        }
        else
          partLength = mDeviceCapacity;

        //---------------------------------
        // Get the Defualt values for new volumes
        ulong initSize = partLength;
        // These defaults hold for a column past the original partitions: the generic new-volume
        // label, an editable size, and an initial size equal to the whole offered length.
        string strLabel = AppStrings.CreateVol_NewVolume;
        bool staticSize = false;

        // Columns below mPartCountOrig map one-to-one onto entries of mTargetPartitionsOrig and
        // take their label and sizing from that entry.
        if (iCellWidth < mPartCountOrig)
        {
          strLabel = mTargetPartitionsOrig[iCellWidth].VolumeLabel;
          // Maintenance partitions get a fixed size: their original PartitionLength becomes the
          // initial size, and the minimum-size floor below is skipped.
          staticSize = mTargetPartitionsOrig[iCellWidth].Maintenance ? true : false;
          if (staticSize)
            initSize = mTargetPartitionsOrig[iCellWidth].PartitionLength;
          else if (mTargetPartitionsOrig[iCellWidth].StaticSize)
          {
            // A non-maintenance StaticSize partition starts from the column's proportional
            // capacity, capped at its original length; for example, a column worth 20000 for an
            // original of 16000 starts at 16000. Other original partitions keep partLength.
            initSize = (ulong)(grdTab5TrgParts.ColumnDefinitions[iCellWidth].ActualWidth / mAvailDisplayPixels * mAvailDisplayCapacity);
            if (initSize > mTargetPartitionsOrig[iCellWidth].PartitionLength)
              initSize = mTargetPartitionsOrig[iCellWidth].PartitionLength;
          }
        }

        //---------------------------------
        // Get the Min Partition size
        ulong minVolSize = mMinPartSizeLookup[iCellWidth, 0];
        // The minimum comes from the first entry of the column's row in mMinPartSizeLookup. It is
        // raised to mMinimumVolumeSize only for editable sizes, so a static partition keeps a
        // smaller lookup value.
        if (minVolSize < mMinimumVolumeSize && !staticSize)
          minVolSize = mMinimumVolumeSize;

        // The last two flags tell whether the zero-based index equals mMaxPartitions and whether
        // the one-based column number (index + 1) equals mClosedPartitionNumber. The "as" cast
        // yields null for a sender that is not a ProgressBar.
        CreateVolume cvDlg = new CreateVolume(sender as ProgressBar, partLength, initSize, minVolSize, strLabel, staticSize, (iCellWidth == mMaxPartitions), iCellWidth + 1 == mClosedPartitionNumber);
        // With the main window as owner, the dialog is modal over it.
        cvDlg.Owner = mMainWin;
        // Only a true result applies the chosen size and label. A false or null result (cancel or
        // close) leaves the layout as it was.
        if (cvDlg.ShowDialog() == true)
          CreateNewPartition(cvDlg.GetVolumeSize(), cvDlg.GetVolumeLabel());

        HideAdorner();
      }
    }// ProgressBar_MouseLeftButtonUp

    /// <summary>
    /// While a splitter's left button is down, shows the used overlay of every bar up to number
    /// mCurrentCloseColumn, so each used size is visible as columns are resized.
    /// </summary>
    private void ProgressSplitter_LeftButtonDown(object sender, MouseEventArgs e)
    {
      if (mCurrentCloseColumn >= 0)
      {
        #region UsedRectangle
        // Inside the block, rectUsed1 is shown even when mCurrentCloseColumn is 0; each later bar
        // needs mCurrentCloseColumn to be at least its own number.
        rectUsed1.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 2)
          rectUsed2.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 3)
          rectUsed3.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 4)
          rectUsed4.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 5)
          rectUsed5.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 6)
          rectUsed6.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 7)
          rectUsed7.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 8)
          rectUsed8.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 9)
          rectUsed9.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 10)
          rectUsed10.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 11)
          rectUsed11.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 12)
          rectUsed12.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 13)
          rectUsed13.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 14)
          rectUsed14.Visibility = Visibility.Visible;
        if (mCurrentCloseColumn >= 15)
          rectUsed15.Visibility = Visibility.Visible;
        // Sixteen is the highest bar, so any value of 16 or more shows all sixteen overlays.
        if (mCurrentCloseColumn >= 16)
          rectUsed16.Visibility = Visibility.Visible;
        #endregion UsedRectangle
      }
    }// ProgressSplitter_LeftButtonDown

    /// <summary>
    /// On release, all sixteen used rectangles are hidden regardless of mCurrentCloseColumn. Only
    /// the rectangles change; the tbUsed and tbCap texts keep whatever visibility the hover
    /// handlers last set.
    /// </summary>
    private void ProgressSplitter_LeftButtonUp(object sender, MouseEventArgs e)
    {
      #region UsedRectangle
      rectUsed1.Visibility = Visibility.Hidden;
      rectUsed2.Visibility = Visibility.Hidden;
      rectUsed3.Visibility = Visibility.Hidden;
      rectUsed4.Visibility = Visibility.Hidden;
      rectUsed5.Visibility = Visibility.Hidden;
      rectUsed6.Visibility = Visibility.Hidden;
      rectUsed7.Visibility = Visibility.Hidden;
      rectUsed8.Visibility = Visibility.Hidden;
      rectUsed9.Visibility = Visibility.Hidden;
      rectUsed10.Visibility = Visibility.Hidden;
      rectUsed11.Visibility = Visibility.Hidden;
      rectUsed12.Visibility = Visibility.Hidden;
      rectUsed13.Visibility = Visibility.Hidden;
      rectUsed14.Visibility = Visibility.Hidden;
      rectUsed15.Visibility = Visibility.Hidden;
      rectUsed16.Visibility = Visibility.Hidden;
      #endregion UsedRectangle
    }// ProgressSplitter_LeftButtonUp
    #endregion Event handlers
  }// class CtrlFormatter
}// namespace BackupSettings
