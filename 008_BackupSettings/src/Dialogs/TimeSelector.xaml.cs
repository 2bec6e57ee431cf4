/*
 * A time-of-day picker that can also choose between a full and an incremental backup. Results are
 * left in the public fields mReturn, mTimeString and mIsFull, which the caller reads after the
 * window closes. The constructor fills the hour list in either 12-hour or 24-hour form, depending
 * on whether the current culture's short time pattern contains an AM/PM designator. SetTime
 * depends on that list, so it must be called after construction.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.Resources;

namespace BackupSettings.Dialogs
{   
	public partial class TimeSelector : Window
	{
        private bool mIs24HourClock = false;
        private int mBackupType;
        public int mReturn = 0;
        public bool mIsFull = false;
        public string mTimeString = string.Empty;

        public TimeSelector(bool isFullBackup, int backupType)
        {
            mBackupType = backupType;
            InitializeComponent();

            // Backup type 1 hides the full and incremental choices and shrinks the window to 400
            // by 230. The radio buttons are left unset in that case.
            if (mBackupType == 1)
            {
                this.stackFull.Visibility = Visibility.Hidden;
                this.stackInc.Visibility = Visibility.Hidden;
                this.row3.Height = new GridLength(30);
                this.row4.Height = new GridLength(0);
                this.row5.Height = new GridLength(0);
                this.row6.Height = new GridLength(0);
                this.Height = 230;
                this.Width = 400;
            }
            else
            {
                this.radioFull.IsChecked = (isFullBackup) ? true : false;
                this.radioInc.IsChecked = (isFullBackup) ? false : true;
            }

            mIs24HourClock = !System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortTimePattern.Contains("tt");
            // min is the upper bound of the hour list, and i is where the list starts. A 12-hour
            // clock gives hours 1 to 12; a 24-hour clock gives 0 to 23.
            int min = (mIs24HourClock) ? 23 : 12;
            int i = (!mIs24HourClock) ? 1 : 0;

            for (; i <= min; i++)
            {
                this.comboHour.Items.Add(i);
            }

            for (i = 0; i <= 59; i++)
            {
                // Minutes are padded to two digits, so 5 appears as "05".
                this.comboMinute.Items.Add(i.ToString().PadLeft(2, '0'));
            }

            if (!mIs24HourClock)
            {
                this.comboAmpm.Items.Add("AM");
                this.comboAmpm.Items.Add("PM");
            }

            this.tbRadioFull.Text = (mBackupType == 2) ? "Full-Data Backup" : AppStrings.App_SystemBackup;
        }

        public void SetTime(DateTime dt, bool now)
        {
            // When now is true the Remove button is hidden, leaving only OK.
            if (now)
            {
                btnOK.Visibility = System.Windows.Visibility.Visible;
                btnRemove.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                btnOK.Visibility = System.Windows.Visibility.Visible;
                btnRemove.Visibility = System.Windows.Visibility.Visible;
            }

            // In 12-hour mode, midnight selects index 11, which is the hour 12.
            if (!mIs24HourClock && dt.Hour == 0)
            {
                this.comboHour.SelectedIndex = 11;
            }
            else if (mIs24HourClock)
            {
                this.comboHour.SelectedIndex = dt.Hour;
            }
            else
            {
                // Hours after noon are offset by 13 and other hours by 1. So 15:00 selects index
                // 2, which is 3, and 12:00 selects index 11, which is 12.
                this.comboHour.SelectedIndex = (!mIs24HourClock && dt.Hour > 12) ? dt.Hour - 13 : dt.Hour - 1;
            }
            
            this.comboMinute.SelectedIndex = dt.Minute;

            if (!mIs24HourClock)
            {
                // The AM/PM choice is PM for hours 12 to 23 and AM for 0 to 11. In 24-hour mode
                // the AM/PM box is hidden.
                this.comboAmpm.SelectedIndex = (dt.Hour >= 12) ? 1 : 0;
            }
            else
            {
                this.comboAmpm.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            mReturn = (int)Returns.Ok;
            // The time string is built from the combo box texts, for example "7:05 PM" in 12-hour
            // mode or "19:05" in 24-hour mode.
            mTimeString = this.comboHour.Text + ":" + this.comboMinute.Text + ((mIs24HourClock) ? "" : " " + this.comboAmpm.Text);

            // An unset radio button counts as false, as happens when the choice was hidden for
            // backup type 1.
            mIsFull = radioFull.IsChecked.GetValueOrDefault();
            
            this.Close();
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            mReturn = (int)Returns.Remove;
            this.Close();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // When the window is activated, focus moves to the next focusable control.
            this.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
        }

        private void chkFullSystem_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // The close button reports Cancel, which is distinct from both Ok and Remove.
            mReturn = (int)Returns.Cancel;
            this.Close();
        }
    }
}
