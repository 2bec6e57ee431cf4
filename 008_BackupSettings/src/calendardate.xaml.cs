/*
 * A user control that shows one scheduled time slot and changes it. Its button opens a
 * TimeSelector placed under the button and seeds it from the current text. The result sets or
 * clears this slot's bit in the scheduler page's shared mBackupMask, copies the mask into the
 * current job's schedule, and updates the trigger list. SetControlColor shows the time, swapping
 * the two color properties and reporting the on or off state through mUpdateDotsCallback.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupUtilities;
using BackupSettings.Dialogs;
using BackupSettings.Resources;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for calendardate.xaml
	/// </summary>
	[TemplatePart(Name = "PART_tbScheduleTime", Type = typeof(TextBlock))]
	public partial class CalendarDate : UserControl
	{
		#region External Dependency Properties
		public static readonly DependencyProperty DayOfMonthProperty =
		   DependencyProperty.Register("DayOfMonth", typeof(string), typeof(CalendarDate));

		public static readonly DependencyProperty DayOfWeekProperty =
			DependencyProperty.Register("DayOfWeek", typeof(string), typeof(CalendarDate));

		public static readonly DependencyProperty DayOfWeekSizeProperty =
			DependencyProperty.Register("DayOfWeekSize", typeof(int), typeof(CalendarDate));

		public static readonly DependencyProperty ControlColorProperty =
			DependencyProperty.Register("ControlColor", typeof(string), typeof(CalendarDate));

		public static readonly DependencyProperty ControlColorLowProperty =
			DependencyProperty.Register("ControlColorLow", typeof(string), typeof(CalendarDate));

		public static readonly DependencyProperty DailyBackupProperty =
			DependencyProperty.Register("DailyBackup", typeof(int), typeof(CalendarDate));

		public static readonly DependencyProperty WeeklyBackupProperty =
			DependencyProperty.Register("WeeklyBackup", typeof(int), typeof(CalendarDate));

		public string DayOfMonth
		{
			get { return (string)GetValue(DayOfMonthProperty); }
			set { SetValue(DayOfMonthProperty, value); }
		}

		public string DayOfWeek
		{
			get { return (string)GetValue(DayOfWeekProperty); }
			set { SetValue(DayOfWeekProperty, value); }
		}

		public int DayOfWeekSize
		{
			get { return (int)GetValue(DayOfWeekSizeProperty); }
			set { SetValue(DayOfWeekSizeProperty, value); }
		}

		public string ControlColor
		{
			get { return (string)GetValue(ControlColorProperty); }
			set { SetValue(ControlColorProperty, value); }
		}

		public string ControlColorLow
		{
			get { return (string)GetValue(ControlColorLowProperty); }
			set { SetValue(ControlColorLowProperty, value); }
		}

		public int DailyBackup
		{
			get { return (int)GetValue(DailyBackupProperty); }
			set { SetValue(DailyBackupProperty, value); }
		}

		public int WeeklyBackup
		{
			get { return (int)GetValue(WeeklyBackupProperty); }
			set { SetValue(WeeklyBackupProperty, value); }
		}
		#endregion

		#region Window Variables
		/// <summary>
		/// Static, so it is read from Application.Current once, when the type is initialized, and
		/// every instance shares it.
		/// </summary>
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		public string mTitle = string.Empty;
        public delegate void UpdateDailyAndWeeklyDotsDelegate(string controlName, bool enabled);
        public UpdateDailyAndWeeklyDotsDelegate mUpdateDotsCallback = null;

        #endregion

        #region Object Constructor
        public bool mIsFullBackup = true;
		/// <summary>
		/// Used as a bit mask against the scheduler page's mBackupMask; for example 4 tests, sets
		/// or clears bit 2. With 0, the test is always false and setting changes nothing.
		/// </summary>
		public ulong mTriggerIndex = 0;
		/// <summary>
		/// Starts true, matching the off state, so SetControlColor swaps the colors only when the
		/// state actually changes.
		/// </summary>
		private bool mNoHour = true;

		public CalendarDate()
		{
			InitializeComponent();
			this.DataContext = this;
		}
		#endregion

		#region Event Handlers
		public void btnChangeTime_Click(object sender, RoutedEventArgs e)
		{
			// The slot counts as a full backup if its bit is already set in the shared mask.
			mIsFullBackup = (mMainWin.mSchedulerPage.mBackupMask & mTriggerIndex) != 0;
			TimeSelector tsDialog = new TimeSelector(mIsFullBackup, mMainWin.mSchedulerPage.mBackupType);
			tsDialog.Owner = Application.Current.MainWindow;

			// Make the time dialog appear below the control
			PresentationSource source = PresentationSource.FromVisual(this.btnChangeTime);
			Point translationPoint = new Point(0, 0);
			translationPoint = this.PointToScreen(translationPoint);
			Point point = this.btnChangeTime.TranslatePoint(new Point(0, 0), this);
			Point parentPoint = this.btnChangeTime.PointToScreen(point);
			// Screen coordinates are in device pixels, so dividing by the scale gives WPF units.
			// At a scale of 1.5, 300 px gives Left 200. The top is then moved 36 units lower.
			tsDialog.Left = parentPoint.X / source.CompositionTarget.TransformToDevice.M11;
			tsDialog.Top = parentPoint.Y / source.CompositionTarget.TransformToDevice.M11 + 36;

			// The off text seeds the dialog with the current time and the off flag. Other text is
			// parsed with the current culture, and DateTime.Parse throws if that text is not a
			// valid date or time.
			if (tbScheduleTime.Text.Equals(AppStrings.Scheduler_chkOff))
            {
				tsDialog.SetTime(DateTime.Now, true);
			}
			else
            {
				tsDialog.SetTime(DateTime.Parse(tbScheduleTime.Text, Thread.CurrentThread.CurrentCulture), false);
            }

			tsDialog.tbTitle2.Text = mTitle;
			tsDialog.ShowDialog();
			// A return of zero leaves the control, the mask and the job unchanged.
			if (tsDialog.mReturn != 0)
            {
				// A slot is also treated as full whenever the scheduler's backup type is 1.
				mIsFullBackup = tsDialog.mIsFull || mMainWin.mSchedulerPage.mBackupType == 1;

                // Ok or off was denoted, save time and if ok/turn off, update time and/or color
                if (tsDialog.mReturn == 2)
                {
					SetControlColor(AppStrings.Scheduler_chkOff);
					mMainWin.mSchedulerPage.mBackupMask &= ~mTriggerIndex;
					MainWindow.mJobs.mCurrentJob.Schedule.fullBackupMask = mMainWin.mSchedulerPage.mBackupMask;
                }
                else
                {
					SetControlColor(tsDialog.mTimeString);
					// Only a return of 1 together with a full backup sets the bit. Any other
					// nonzero return apart from 2 clears it.
					if (tsDialog.mReturn == 1 && mIsFullBackup)
					{
						mMainWin.mSchedulerPage.mBackupMask |= mTriggerIndex;
					}
					else
					{
						mMainWin.mSchedulerPage.mBackupMask &= ~mTriggerIndex;
					}

					// Update backup type entry and backup template
					MainWindow.mJobs.mCurrentJob.Schedule.fullBackupMask = mMainWin.mSchedulerPage.mBackupMask;
					// Passes the text that SetControlColor has just written, so the trigger list
					// gets the same time the control shows.
					mMainWin.mSchedulerPage.UpdateTriggerList(mTriggerIndex, mIsFullBackup, tbScheduleTime.Text);
				}
			}
		}
		#endregion

		#region UI Updates
		/// <summary>
		/// Off text or an empty string shows the off label. Any other text is shown as is. The
		/// colors swap only on a change of state. With ControlColor A and ControlColorLow B,
		/// setting a time gives B and A, and turning it off again gives A and B. The callback runs
		/// on every call, even when nothing changed.
		/// </summary>
		public void SetControlColor(string timeText)
		{
			if (timeText == AppStrings.Scheduler_chkOff || timeText == string.Empty)
			{
				tbScheduleTime.Text = AppStrings.Scheduler_chkOff;
				if (mNoHour == false)
				{
					string newColor = ControlColor;
					ControlColor = ControlColorLow;
					ControlColorLow = newColor;
					mNoHour = true;
				}
                if (mUpdateDotsCallback != null)
                {
                    mUpdateDotsCallback(this.Name, false);
                }
            }
			else
			{
				tbScheduleTime.Text = timeText;
				if (mNoHour == true)
				{
					string newColor = ControlColorLow;
					ControlColorLow = ControlColor;
					ControlColor = newColor;
					mNoHour = false;
				}
                if (mUpdateDotsCallback != null)
                {
                    mUpdateDotsCallback(this.Name, true);
                }
            }
		}
		#endregion window updates
	}
}
