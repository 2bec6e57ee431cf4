////////////////////////////////////////////////////////////////////////////////
//
// FILE:	main-backupscheduler.xaml.cs
//
// PURPOSE:	User control class for scheduling jobs
//
////////////////////////////////////////////////////////////////////////////////

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;

namespace BackupSettings
{
    using System.Linq;
    using System.Xml;
    using System.Windows;
    using BackupUtilities;
    using BackupSettings.Resources;

    /// <summary>
    /// User control for scheduling backup jobs.
    /// </summary>
    public partial class CtrlScheduler : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set once, when the class is first used, from the application's main window cast with as,
        /// so it is null if that window is not a MainWindow. The constructor uses it for caption
        /// formatting and ResetJobSchedule uses it to reach the scheduler page.
        /// </summary>
        public static MainWindow mMainWin = System.Windows.Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Set by InitializeSchedule: 1 for a VHD system backup, 0 for another system backup, 2
        /// otherwise. Only the value 1 is tested, and while loading it makes every calendar slot
        /// count as a full backup whatever the mask says.
        /// </summary>
        public int mBackupType = 0;

        /// <summary>
        /// One bit per trigger slot, in the same order as the schedule's trigger array: bit 0
        /// daily, bits 1 to 7 Sunday to Saturday, bits 8 to 38 days 1 to 31 of the month. A set bit
        /// labels that slot's run as full instead of incremental. For example, day 25 is bit 8 + 24
        /// = 32, value 0x100000000, which needs the 64-bit type.
        /// </summary>
        public ulong mBackupMask = 0l;
        /// <summary>
        /// Bound to the scheduler caption only when the IsCbsUi configuration flag is set in the
        /// constructor; otherwise it is created but not attached.
        /// </summary>
        public FlashingCaption mFlashingTextBinding = new FlashingCaption();
        /// <summary>
        /// Backing fields for the count properties below, together with _AllListBoxCount. They are
        /// changed through the properties, so that bound XAML elements hear of each change.
        /// </summary>
        private int _dailyTriggerCount;
        private int _weeklyTriggerCount;
        private int _monthlyTriggerCount;
        private int _AllListBoxCount;
        /// <summary>
        /// One entry per weekday, Sunday at 0. A 1 marks a day whose entry is in the weekly list
        /// box, and the number of marked days before a given day is where that day's entry is
        /// inserted, which keeps the list in weekday order.
        /// </summary>
        private int[] mWeeklyMap = new int[7];
        /// <summary>
        /// The same scheme for days of the month, with day 1 at index 0. It keeps the monthly list
        /// box sorted by day as entries are added and removed in any order.
        /// </summary>
        private int[] mMonthlyMap = new int[31];
        /// <summary>
        /// Label text for full runs. It is rewritten at the start of every UpdateCalendarDots call
        /// from whether the current job is a data backup; UpdateTriggerList reads whatever value
        /// was set last.
        /// </summary>
        public string backupType = string.Empty;

        /// <summary>
        /// Bound from the XAML through the DataContext set in the constructor. The setter raises
        /// PropertyChanged only when the value really changes, so the resets to 0 in
        /// InitializeSchedule notify nothing when the count is already 0.
        /// </summary>
        public int DailyTriggerCount
        {
            get { return _dailyTriggerCount; }
            set
            {
                if (this.DailyTriggerCount != value)
                {
                    _dailyTriggerCount = value;

                    this.OnPropertyChanged("DailyTriggerCount");
                }
            }
        }

        /// <summary>
        /// Same change-only notification as DailyTriggerCount, for the number of entries in the
        /// weekly list box.
        /// </summary>
        public int WeeklyTriggerCount
        {
            get { return _weeklyTriggerCount; }
            set
            {
                if (this.WeeklyTriggerCount != value)
                {
                    _weeklyTriggerCount = value;

                    this.OnPropertyChanged("WeeklyTriggerCount");
                }
            }
        }

        /// <summary>
        /// Same change-only notification as DailyTriggerCount, for the number of entries in the
        /// monthly list box.
        /// </summary>
        public int MonthlyTriggerCount
        {
            get { return _monthlyTriggerCount; }
            set
            {
                if (this.MonthlyTriggerCount != value)
                {
                    _monthlyTriggerCount = value;

                    this.OnPropertyChanged("MonthlyTriggerCount");
                }
            }
        }

        /// <summary>
        /// Counts entries across all three list boxes. Unlike the per-list counts, it raises
        /// PropertyChanged on every set, even when the value is unchanged. ResetJobSchedule sets it
        /// through the main window's scheduler page rather than through the instance it runs on.
        /// </summary>
        public int AllListBoxCount
        {
            get { return _AllListBoxCount; }
            set
            {
                _AllListBoxCount = value;
                this.OnPropertyChanged("AllListBoxCount");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name when any handler is attached; with no
        /// subscribers it does nothing.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Builds the control, binds it to itself, wires every calendar cell to UpdateCalendarDots
        /// and then loads the current job's schedule. The wiring comes before InitializeSchedule,
        /// so any callback a cell raises while it is filled already reaches this control.
        /// </summary>
        public CtrlScheduler()
        {
            // Must run first, because it creates the named cells (cdDaily, cdSun through cdSat,
            // cd1 through cd31), the list boxes and the checkbox that every following line
            // touches.
            this.InitializeComponent();

            // allow us to refer back to this instance within the XAML
            // so that we can bind to our public properties
            this.DataContext = this;

            // Set WPF control font style/color to match legacy Crimson look-n-feel
            mMainWin.FormatText(ref SchedulerCaption, MainWindow.UiType.SmallCaption);

            // Reset flashing caption to default
            if (BackupConfig.Instance.IsCbsUi)
            {
                // Only in that UI mode is the caption rebound to the flashing-caption object;
                // otherwise it inherits the control itself as DataContext from the assignment
                // above.
                SchedulerCaption.DataContext = mFlashingTextBinding;
            }

            // Starts unchecked; InitializeSchedule sets it from the job's shutdown flag at the end
            // of loading.
            chkScheduleShutdown.IsChecked = false;

            // Wire up the calendardate callback functions
            cdDaily.mUpdateDotsCallback = UpdateCalendarDots;
            // Each weekday header cell reports through the same callback. UpdateCalendarDots tells
            // the cells apart by the control name it receives, so these XAML names must match the
            // string cases in its switch.
            cdSun.mUpdateDotsCallback = UpdateCalendarDots;
            cdMon.mUpdateDotsCallback = UpdateCalendarDots;
            cdTue.mUpdateDotsCallback = UpdateCalendarDots;
            cdWed.mUpdateDotsCallback = UpdateCalendarDots;
            cdThu.mUpdateDotsCallback = UpdateCalendarDots;
            cdFri.mUpdateDotsCallback = UpdateCalendarDots;
            cdSat.mUpdateDotsCallback = UpdateCalendarDots;

            // The 31 day cells are named cd plus the day number. UpdateCalendarDots gets the day
            // by dropping the first two characters of the name, so "cd17" becomes day 17, and any
            // renaming must keep that form.
            cd1.mUpdateDotsCallback = UpdateCalendarDots;
            cd2.mUpdateDotsCallback = UpdateCalendarDots;
            cd3.mUpdateDotsCallback = UpdateCalendarDots;
            cd4.mUpdateDotsCallback = UpdateCalendarDots;
            cd5.mUpdateDotsCallback = UpdateCalendarDots;
            cd6.mUpdateDotsCallback = UpdateCalendarDots;
            cd7.mUpdateDotsCallback = UpdateCalendarDots;
            cd8.mUpdateDotsCallback = UpdateCalendarDots;
            cd9.mUpdateDotsCallback = UpdateCalendarDots;
            cd10.mUpdateDotsCallback = UpdateCalendarDots;
            cd11.mUpdateDotsCallback = UpdateCalendarDots;
            cd12.mUpdateDotsCallback = UpdateCalendarDots;
            cd13.mUpdateDotsCallback = UpdateCalendarDots;
            cd14.mUpdateDotsCallback = UpdateCalendarDots;
            cd15.mUpdateDotsCallback = UpdateCalendarDots;
            cd16.mUpdateDotsCallback = UpdateCalendarDots;
            cd17.mUpdateDotsCallback = UpdateCalendarDots;
            cd18.mUpdateDotsCallback = UpdateCalendarDots;
            cd19.mUpdateDotsCallback = UpdateCalendarDots;
            cd20.mUpdateDotsCallback = UpdateCalendarDots;
            cd21.mUpdateDotsCallback = UpdateCalendarDots;
            cd22.mUpdateDotsCallback = UpdateCalendarDots;
            cd23.mUpdateDotsCallback = UpdateCalendarDots;
            cd24.mUpdateDotsCallback = UpdateCalendarDots;
            cd25.mUpdateDotsCallback = UpdateCalendarDots;
            cd26.mUpdateDotsCallback = UpdateCalendarDots;
            cd27.mUpdateDotsCallback = UpdateCalendarDots;
            cd28.mUpdateDotsCallback = UpdateCalendarDots;
            cd29.mUpdateDotsCallback = UpdateCalendarDots;
            cd30.mUpdateDotsCallback = UpdateCalendarDots;
            cd31.mUpdateDotsCallback = UpdateCalendarDots;

            // Fills the cells and list boxes from MainWindow.mJobs.mCurrentJob, which must already
            // be set when this control is constructed.
            InitializeSchedule();
        }

        /// <summary>
        /// Reloads the calendar from the current job. It clears the list boxes, counts and maps,
        /// then pushes each of the 39 stored trigger values into its cell through SetCalendarDays.
        /// It can be called again on a live control to show another job.
        /// </summary>
        public void InitializeSchedule()
        {
            // The list boxes and their counters are cleared together, so the counts match an empty
            // display before any cell is reloaded.
            this.lbDaily.Items.Clear();
            this.lbWeekly.Items.Clear();
            this.lbMonthly.Items.Clear();

            this.DailyTriggerCount = 0;
            this.WeeklyTriggerCount = 0;
            this.MonthlyTriggerCount = 0;
            // Fresh maps, so the insertion positions that UpdateCalendarDots computes start from
            // no entries.
            this.mWeeklyMap = new int[7];
            this.mMonthlyMap = new int[31];


            // The VHD test comes first, so a job reporting both the VHD and the system flag is
            // treated as type 1.
            if (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup) this.mBackupType = 1;
            else if (MainWindow.mJobs.mCurrentJob.IsSystemBackup) this.mBackupType = 0;
            else this.mBackupType = 2;

            // The job's schedule object. Its triggers array holds 39 encoded times: index 0 daily,
            // 1 to 7 Sunday to Saturday, and 8 to 38 month days 1 to 31 at day + 7.
            var schedule = MainWindow.mJobs.mCurrentJob.Schedule;
            // Copied here; btnClear_Click later zeroes the copy, and FlushAndRebuildSchedule
            // writes it to the jobs file.
            this.mBackupMask = schedule.fullBackupMask;

            // UpdateCalendarDots recounts schedule.triggerCount each time a cell calls it. Saving
            // the count here and putting it back after the 39 calls keeps the loaded count as the
            // result of this pass.
            int tempTriggerCount = schedule.triggerCount;
            // Reset, so the total is rebuilt only from list entries added after this point. The
            // daily call that follows passes slot 0 and bit value 1, and counts as full when the
            // type is 1 or bit 0 of the mask is set.
            this.AllListBoxCount = 0;

            // Daily
            this.SetCalendarDays(
                schedule.triggers[0],
                this.cdDaily.Name,
                AppStrings.Scheduler_DailyAt + ":",
                1, (mBackupType == 1 || (mBackupMask & 0x1l) != 0) ? true : false);

            // Weekly
            this.SetCalendarDays(
                schedule.triggers[1],
                this.cdSun.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySun) + ":",
                2, (mBackupType == 1 || (mBackupMask & 0x2l) != 0) ? true : false);

            // Each weekly call pairs trigger slot n with mask bit value 1 << n. Monday is slot 2
            // with value 4, tested as mask & 0x4; Saturday is slot 7 with value 0x80.
            this.SetCalendarDays(
                schedule.triggers[2],
                this.cdMon.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayMon) + ":",
                4, (mBackupType == 1 || (mBackupMask & 0x4l) != 0) ? true : false);

            this.SetCalendarDays(
                schedule.triggers[3],
                this.cdTue.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayTue) + ":",
                8, (mBackupType == 1 || (mBackupMask & 0x8l) != 0) ? true : false);

            this.SetCalendarDays(
                schedule.triggers[4],
                this.cdWed.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayWed) + ":",
                0x10, (mBackupType == 1 || (mBackupMask & 0x10l) != 0) ? true : false);

            this.SetCalendarDays(
                schedule.triggers[5],
                this.cdThu.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayThu) + ":",
                0x20, (mBackupType == 1 || (mBackupMask & 0x20l) != 0) ? true : false);

            this.SetCalendarDays(
                schedule.triggers[6],
                this.cdFri.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayFri) + ":",
                0x40, (mBackupType == 1 || (mBackupMask & 0x40l) != 0) ? true : false);

            this.SetCalendarDays(
                schedule.triggers[7],
                this.cdSat.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySat) + ":",
                0x80, (mBackupType == 1 || (mBackupMask & 0x80l) != 0) ? true : false);


            // Monthly
            this.SetCalendarDays(schedule.triggers[8],
                this.cd1.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "1") + ":",
                0x100, (mBackupType == 1 || (mBackupMask & 0x100l) != 0) ? true : false);

            // Monthly calls follow slot = day + 7 and bit value = 1 << slot. Day 2 is slot 9 with
            // value 0x200; day 31 is slot 38 with value 0x4000000000.
            this.SetCalendarDays(schedule.triggers[9],
                this.cd2.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "2") + ":",
                0x200, (mBackupType == 1 || (mBackupMask & 0x200l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[10],
                this.cd3.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "3") + ":",
                0x400, (mBackupType == 1 || (mBackupMask & 0x400l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[11],
                this.cd4.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "4") + ":",
                0x800, (mBackupType == 1 || (mBackupMask & 0x800l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[12],
                this.cd5.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "5") + ":",
                0x1000, (mBackupType == 1 || (mBackupMask & 0x1000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[13],
                this.cd6.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "6") + ":",
                0x2000, (mBackupType == 1 || (mBackupMask & 0x2000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[14],
                this.cd7.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "7") + ":",
                0x4000, (mBackupType == 1 || (mBackupMask & 0x4000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[15],
                this.cd8.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "8") + ":",
                0x8000, (mBackupType == 1 || (mBackupMask & 0x8000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[16],
                this.cd9.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "9") + ":",
                0x10000, (mBackupType == 1 || (mBackupMask & 0x10000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[17],
                this.cd10.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "10") + ":",
                0x20000, (mBackupType == 1 || (mBackupMask & 0x20000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[18],
                this.cd11.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "11") + ":",
                0x40000, (mBackupType == 1 || (mBackupMask & 0x40000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[19],
                this.cd12.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "12") + ":",
                0x80000, (mBackupType == 1 || (mBackupMask & 0x80000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[20],
                this.cd13.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "13") + ":",
                0x100000, (mBackupType == 1 || (mBackupMask & 0x100000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[21],
                this.cd14.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "14") + ":",
                0x200000, (mBackupType == 1 || (mBackupMask & 0x200000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[22],
                this.cd15.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "15") + ":",
                0x400000, (mBackupType == 1 || (mBackupMask & 0x400000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[23],
                this.cd16.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "16") + ":",
                0x800000, (mBackupType == 1 || (mBackupMask & 0x800000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[24],
                this.cd17.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "17") + ":",
                0x1000000, (mBackupType == 1 || (mBackupMask & 0x1000000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[25],
                this.cd18.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "18") + ":",
                0x2000000, (mBackupType == 1 || (mBackupMask & 0x2000000l) != 0) ? true : false);

            this.SetCalendarDays(schedule.triggers[26],
                        this.cd19.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "19") + ":",
                0x4000000, (mBackupType == 1 || (mBackupMask & 0x4000000l) != 0) ? true : false);

            // From day 25 on, the bit values exceed 32 bits (day 25 is 0x100000000). This is why
            // the mask and the triggerIndex parameter are ulong, and why these literals are
            // 64-bit.
            this.SetCalendarDays(schedule.triggers[27],
                        this.cd20.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "20") + ":",
                0x8000000, (mBackupType == 1 || (mBackupMask & 0x8000000l) != 0) ? true : false);
            // 21
            this.SetCalendarDays(schedule.triggers[28],
                        this.cd21.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "21") + ":",
                0x10000000, (mBackupType == 1 || (mBackupMask & 0x10000000l) != 0) ? true : false);
            // 22
            this.SetCalendarDays(schedule.triggers[29],
                        this.cd22.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "22") + ":",
                0x20000000, (mBackupType == 1 || (mBackupMask & 0x20000000l) != 0) ? true : false);
            // 23
            this.SetCalendarDays(schedule.triggers[30], this.cd23.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "23") + ":",
                0x40000000, (mBackupType == 1 || (mBackupMask & 0x40000000l) != 0) ? true : false);
            // 24
            this.SetCalendarDays(schedule.triggers[31], this.cd24.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "24") + ":",
                0x80000000, (mBackupType == 1 || (mBackupMask & 0x80000000l) != 0) ? true : false);
            // 25
            this.SetCalendarDays(schedule.triggers[32],
                        this.cd25.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "25") + ":",
                0x100000000, (mBackupType == 1 || (mBackupMask & 0x100000000l) != 0) ? true : false);
            // 26
            this.SetCalendarDays(schedule.triggers[33],
                        this.cd26.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "26") + ":",
                0x200000000, (mBackupType == 1 || (mBackupMask & 0x200000000l) != 0) ? true : false);
            // 27
            this.SetCalendarDays(schedule.triggers[34],
                        this.cd27.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "27") + ":",
                0x400000000, (mBackupType == 1 || (mBackupMask & 0x400000000l) != 0) ? true : false);
            // 28
            this.SetCalendarDays(schedule.triggers[35],
                        this.cd28.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "28") + ":",
                0x800000000, (mBackupType == 1 || (mBackupMask & 0x800000000l) != 0) ? true : false);
            // 29
            this.SetCalendarDays(schedule.triggers[36],
                        this.cd29.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "29") + ":",
                0x1000000000, (mBackupType == 1 || (mBackupMask & 0x1000000000l) != 0) ? true : false);
            // 30
            this.SetCalendarDays(schedule.triggers[37],
                        this.cd30.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "30") + ":",
                0x2000000000l, (mBackupType == 1 || (mBackupMask & 0x2000000000l) != 0) ? true : false);
            // 31
            this.SetCalendarDays(schedule.triggers[38],
                        this.cd31.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "31") + ":",
                0x4000000000l, (mBackupType == 1 || (mBackupMask & 0x4000000000l) != 0) ? true : false);

            // Restores the count captured before the cells were loaded.
            schedule.triggerCount = tempTriggerCount;

            // The ternary turns the job flag into a plain bool for the checkbox.
            this.chkScheduleShutdown.IsChecked = (MainWindow.mJobs.mCurrentJob.IsShutdownOnComplete) ? true : false;
        }

        /// <summary>
        /// Finds the cell by its XAML name inside gridCalendar and loads one slot into it: title,
        /// full or incremental flag, displayed time, and the single-bit value the cell keeps. A
        /// zero trigger means the slot is off. The name must exist in gridCalendar; otherwise the
        /// as cast yields null and the first assignment throws.
        /// </summary>
        private void SetCalendarDays(int trigger, string controlName, string timeSelTitle, ulong triggerIndex, bool isFullBackup)
        {
            CalendarDate control;
            var calControl = this.gridCalendar.FindName(controlName);
            control = calControl as CalendarDate;

            control.mTitle = timeSelTitle;
            // When CtrlBackupJobList.mEdit is false, the caller's flag is ignored and the cell is
            // marked full.
            control.mIsFullBackup = (CtrlBackupJobList.mEdit) ? isFullBackup : true;

            if (trigger != 0)
            {
                // Decodes the stored value: the high byte is the hour and the low byte the minute.
                // Hour 24 is the stored form of midnight and is turned back into 0. For example,
                // 0x0E1E gives 14:30 and 0x180F gives 00:15.
                int hour = (trigger >> 8) == 24 ? 0 : System.Convert.ToInt16(trigger >> 8);
                int minute = System.Convert.ToInt16(trigger & 0x00FF);
                // Only the time of this DateTime is used; the year, month and day 1 just make a
                // valid date. An hour above 24 or a minute above 59 would make the constructor
                // throw.
                DateTime time = new DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, 1, hour, minute, 0);
                // ToShortTimeString formats with the current culture. UpdateCalendarDots later
                // parses this same text back in the current culture, so the two must agree.
                string sTime = time.ToShortTimeString();
                control.tbScheduleTime.Text = sTime;
                // The cell receives the same text it displays, so SetControlColor sees a time
                // string here and the off string below.
                control.SetControlColor(sTime);
            }
            else
            {
                // The off text is shown in place of a time and handed to SetControlColor the same
                // way a time is. UpdateCalendarDots parses the cell text only in its enabled
                // branches.
                control.tbScheduleTime.Text = AppStrings.Scheduler_chkOff;
                control.SetControlColor(AppStrings.Scheduler_chkOff);
            }

            // Stores the single-bit value for this slot; UpdateTriggerList takes such a value and
            // maps it back to a list entry.
            control.mTriggerIndex = triggerIndex;
        }

        /// <summary>
        /// Runs when a calendar cell reports a change, with its XAML name and whether it is now on.
        /// It copies the on/off state into the dot flags of the day cells it covers, updates the
        /// matching list box, rewrites that slot in the job's trigger array, and finally recounts
        /// triggerCount from the nonzero slots.
        /// </summary>
        private void UpdateCalendarDots(string controlName, bool enabled)
        {
            // index is the position in a map: weekday 0 to 6, or day minus one for month days. The
            // daily case leaves it unused.
            int index = 0;
            // 1 or 0, copied into the DailyBackup or WeeklyBackup flag of each affected day cell.
            int state = 0;

            // The calendar says enable, the system job says Disable
            if (enabled) state = 1;

            // One new item per call. The weekly and monthly branches fill its Content and insert
            // it only in their enabled paths.
            var item = new ListBoxItem();
            string Day = string.Empty;
            string WeeklyDay = string.Empty;

            // Refreshed on each call, so if the current job changes between data and system
            // backup, the next entry made gets the matching label.
            backupType = MainWindow.mJobs.mCurrentJob.IsDataBackup ? "Full-Data" : "Full-System";
            var schedule = MainWindow.mJobs.mCurrentJob.Schedule;

            switch (controlName)
            {
                // The daily cell affects every day of the month, so all 31 day cells receive its
                // flag.
                case "cdDaily":
                    cd1.DailyBackup = state;
                    cd2.DailyBackup = state;
                    cd3.DailyBackup = state;
                    cd4.DailyBackup = state;
                    cd5.DailyBackup = state;
                    cd6.DailyBackup = state;
                    cd7.DailyBackup = state;
                    cd8.DailyBackup = state;
                    cd9.DailyBackup = state;
                    cd10.DailyBackup = state;
                    cd11.DailyBackup = state;
                    cd12.DailyBackup = state;
                    cd13.DailyBackup = state;
                    cd14.DailyBackup = state;
                    cd15.DailyBackup = state;
                    cd16.DailyBackup = state;
                    cd17.DailyBackup = state;
                    cd18.DailyBackup = state;
                    cd19.DailyBackup = state;
                    cd20.DailyBackup = state;
                    cd21.DailyBackup = state;
                    cd22.DailyBackup = state;
                    cd23.DailyBackup = state;
                    cd24.DailyBackup = state;
                    cd25.DailyBackup = state;
                    cd26.DailyBackup = state;
                    cd27.DailyBackup = state;
                    cd28.DailyBackup = state;
                    cd29.DailyBackup = state;
                    cd30.DailyBackup = state;
                    cd31.DailyBackup = state;

                    if (enabled)
                    {
                        // The list is emptied before the single daily entry is added, so repeated
                        // enable callbacks leave exactly one daily entry in the list box.
                        this.lbDaily.Items.Clear();

                        // Get the time from the picker
                        var isFullBackup = ((this.mBackupMask & 0x01) != 0) ? this.backupType : "Incremental";
                        // Label: the full-or-incremental text, a space, the daily caption, then
                        // the time exactly as the cell shows it. Bit 0 of the mask chooses full.
                        item.Content = isFullBackup + " " + AppStrings.Scheduler_DailyAt + cdDaily.tbScheduleTime.Text;
                        this.lbDaily.Items.Add(item);

                        this.AllListBoxCount++;
                        this.DailyTriggerCount++;

                        // The cell's text is parsed behind a fixed date prefix in the current
                        // culture, the same culture that formatted it in SetCalendarDays. The off
                        // text would not parse, which is why this happens only when enabled.
                        var time = DateTime.Parse("5/1/2008 " + cdDaily.tbScheduleTime.Text,
                            System.Threading.Thread.CurrentThread.CurrentCulture);
                        // Encodes the time as hour << 8 plus minute. Midnight would otherwise give
                        // 0, which means off, so hour 0 is stored as 24 (0x1800). For example,
                        // 14:30 becomes 0x0E00 + 30 = 3614, and 00:15 becomes 0x1800 + 15 = 6159.
                        schedule.triggers[0] = (time.Hour == 0) ? (0x1800 + time.Minute) : ((time.Hour << 8) + time.Minute);
                    }
                    else
                    {
                        // Disabling with an empty list changes nothing, and slot 0 keeps its
                        // value.
                        if (this.lbDaily.Items.Count > 0)
                        {
                            this.lbDaily.Items.RemoveAt(0);
                            this.AllListBoxCount--;
                            this.DailyTriggerCount--;

                            schedule.triggers[0] = 0;
                        }
                    }
                    break;
                case "cdSun":
                    // The weekday columns: day 1 sits under Sunday, so days 1, 8, 15, 22 and 29
                    // receive Sunday's weekly flag. Wednesday through Saturday list only four days
                    // because no day beyond 31 exists.
                    cd1.WeeklyBackup = state;
                    cd8.WeeklyBackup = state;
                    cd15.WeeklyBackup = state;
                    cd22.WeeklyBackup = state;
                    cd29.WeeklyBackup = state;

                    // The weekly label is built before the enabled test, because the removal
                    // search below needs it in both states. Bit 1 of the mask (0x02) chooses full
                    // for Sunday.
                    WeeklyDay = (((this.mBackupMask & 0x02) != 0) ? this.backupType :
                                    "Incremental") + " " + AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySun);
                    item.Content = WeeklyDay + cdSun.tbScheduleTime.Text;

                    if (enabled)
                    {
                        // Get the time from the picker
                        var time = DateTime.Parse("5/1/2008 " + cdSun.tbScheduleTime.Text,
                            System.Threading.Thread.CurrentThread.CurrentCulture);
                        // Same encoding as the daily slot, written to slot 1, Sunday's position in
                        // the trigger array.
                        schedule.triggers[1] = (time.Hour == 0) ? (0x1800 + time.Minute) : ((time.Hour << 8) + time.Minute);
                    }
                    else
                    {
                        schedule.triggers[1] = 0;
                    }

                    // The weekday index used for mWeeklyMap, running from 0 for Sunday to 6 for
                    // Saturday.
                    index = 0; // Sun

                    break;
                case "cdMon":
                    cd2.WeeklyBackup = state;
                    cd9.WeeklyBackup = state;
                    cd16.WeeklyBackup = state;
                    cd23.WeeklyBackup = state;
                    cd30.WeeklyBackup = state;

                    // Monday uses bit value 0x04 and slot 2; each later weekday moves the bit
                    // value and the slot up by one step.
                    WeeklyDay = (((this.mBackupMask & 0x04) != 0) ? this.backupType :
                                    "Incremental") + " " + AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayMon);
                    item.Content = WeeklyDay + cdMon.tbScheduleTime.Text;

                    if (enabled)
                    {
                        // Get the time from the picker
                        var time = DateTime.Parse("5/1/2008 " + cdMon.tbScheduleTime.Text,
                            System.Threading.Thread.CurrentThread.CurrentCulture);
                        schedule.triggers[2] = (time.Hour == 0) ? (0x1800 + time.Minute) : ((time.Hour << 8) + time.Minute);
                    }
                    else
                    {
                        schedule.triggers[2] = 0;
                    }

                    index = 1; // Mon
                    break;
                case "cdTue":
                    cd3.WeeklyBackup = state;
                    cd10.WeeklyBackup = state;
                    cd17.WeeklyBackup = state;
                    cd24.WeeklyBackup = state;
                    cd31.WeeklyBackup = state;

                    WeeklyDay = (((this.mBackupMask & 0x08) != 0) ? this.backupType :
                                    "Incremental") + " " + AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayTue);
                    item.Content = WeeklyDay + cdTue.tbScheduleTime.Text;

                    if (enabled)
                    {
                        // Get the time from the picker
                        var time = DateTime.Parse("5/1/2008 " + cdTue.tbScheduleTime.Text,
                            System.Threading.Thread.CurrentThread.CurrentCulture);
                        schedule.triggers[3] = (time.Hour == 0) ? (0x1800 + time.Minute) : ((time.Hour << 8) + time.Minute);
                    }
                    else
                    {
                        schedule.triggers[3] = 0;
                    }

                    index = 2; // Tue
                    break;
                case "cdWed":
                    cd4.WeeklyBackup = state;
                    cd11.WeeklyBackup = state;
                    cd18.WeeklyBackup = state;
                    cd25.WeeklyBackup = state;

                    // Wednesday is bit value 0x10, slot 4 and map index 3, following the same
                    // pattern.
                    WeeklyDay = (((this.mBackupMask & 0x10) != 0) ? this.backupType :
                                    "Incremental") + " " + AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayWed);
                    item.Content = WeeklyDay + cdWed.tbScheduleTime.Text;

                    if (enabled)
                    {
                        // Get the time from the picker
                        var time = DateTime.Parse("5/1/2008 " + cdWed.tbScheduleTime.Text,
                            System.Threading.Thread.CurrentThread.CurrentCulture);
                        schedule.triggers[4] = (time.Hour == 0) ? (0x1800 + time.Minute) : ((time.Hour << 8) + time.Minute);
                    }
                    else
                    {
                        schedule.triggers[4] = 0;
                    }

                    index = 3; // Wed
                    break;
                case "cdThu":
                    cd5.WeeklyBackup = state;
                    cd12.WeeklyBackup = state;
                    cd19.WeeklyBackup = state;
                    cd26.WeeklyBackup = state;

                    WeeklyDay = (((this.mBackupMask & 0x20) != 0) ? this.backupType :
                                    "Incremental") + " " + AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayThu);
                    item.Content = WeeklyDay + cdThu.tbScheduleTime.Text;

                    if (enabled)
                    {
                        // Get the time from the picker
                        var time = DateTime.Parse("5/1/2008 " + cdThu.tbScheduleTime.Text,
                            System.Threading.Thread.CurrentThread.CurrentCulture);
                        schedule.triggers[5] = (time.Hour == 0) ? (0x1800 + time.Minute) : ((time.Hour << 8) + time.Minute);
                    }
                    else
                    {
                        schedule.triggers[5] = 0;
                    }

                    index = 4; // Thu
                    break;
                case "cdFri":
                    cd6.WeeklyBackup = state;
                    cd13.WeeklyBackup = state;
                    cd20.WeeklyBackup = state;
                    cd27.WeeklyBackup = state;

                    WeeklyDay = (((this.mBackupMask & 0x40) != 0) ? this.backupType :
                                    "Incremental") + " " + AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayFri);
                    item.Content = WeeklyDay + cdFri.tbScheduleTime.Text;

                    if (enabled)
                    {
                        // Get the time from the picker
                        var time = DateTime.Parse("5/1/2008 " + cdFri.tbScheduleTime.Text,
                            System.Threading.Thread.CurrentThread.CurrentCulture);
                        schedule.triggers[6] = (time.Hour == 0) ? (0x1800 + time.Minute) : ((time.Hour << 8) + time.Minute);
                    }
                    else
                    {
                        schedule.triggers[6] = 0;
                    }

                    index = 5; // Fri
                    break;
                case "cdSat":
                    cd7.WeeklyBackup = state;
                    cd14.WeeklyBackup = state;
                    cd21.WeeklyBackup = state;
                    cd28.WeeklyBackup = state;

                    // Saturday, the last weekday, uses bit value 0x80, slot 7 and map index 6.
                    WeeklyDay = (((this.mBackupMask & 0x80) != 0) ? this.backupType :
                                    "Incremental") + " " + AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySat);
                    item.Content = WeeklyDay + cdSat.tbScheduleTime.Text;

                    if (enabled)
                    {
                        // Get the time from the picker
                        var time = DateTime.Parse("5/1/2008 " + cdSat.tbScheduleTime.Text,
                            System.Threading.Thread.CurrentThread.CurrentCulture);
                        schedule.triggers[7] = (time.Hour == 0) ? (0x1800 + time.Minute) : ((time.Hour << 8) + time.Minute);
                    }
                    else
                    {
                        schedule.triggers[7] = 0;
                    }

                    index = 6; // Sat
                    break;
                default:
                    // Any other name is taken as a day cell. The two-letter prefix is dropped and
                    // the rest parsed, so "cd17" gives Day "17" and index 16. A name without a
                    // number there makes ToInt32 throw.
                    Day = controlName.Remove(0, 2);
                    index = System.Convert.ToInt32(Day) - 1;
                    break;
            }

            // Month-day cells set Day and weekday cells set WeeklyDay. The daily case sets
            // neither, so it skips both branches and reaches only the recount.
            if (Day != string.Empty)
            {
                // Remove the Monthly item
                string DayOfMonth = AppStrings.Scheduler_MonthlyAt.Replace("#", Day);

                // Matches on each ListBoxItem's ToString, which includes its content text. The
                // first match is removed, and the loop stops there.
                for (int i = 0; i < this.lbMonthly.Items.Count; ++i)
                {
                    if (this.lbMonthly.Items[i].ToString().IndexOf(DayOfMonth) != -1)
                    {
                        this.lbMonthly.Items.RemoveAt(i);
                        this.AllListBoxCount--;
                        this.MonthlyTriggerCount--;
                        this.mMonthlyMap[index] = 0;
                        break;
                    }
                }

                // Clears slot day + 7 (day 17 is slot 24) before any re-add, so a disable leaves
                // it 0 and an enable writes it again below.
                schedule.triggers[System.Convert.ToInt32(Day) + 7] = 0;

                // Add back this day
                if (enabled)
                {
                    // Addition binds tighter than the shift, so this tests bit 8 + index: day 17
                    // tests 1 << 24 = 0x1000000.
                    var isFullBackup = ((this.mBackupMask & (1ul << 8 + index)) != 0) ? this.backupType : "Incremental";

                    var calControl = this.gridCalendar.FindName(controlName);
                    item.Content = isFullBackup + " " + DayOfMonth + (calControl as CalendarDate).tbScheduleTime.Text;

                    // Insert based on Day
                    int mapOfs = 0;

                    // The insert position is the number of earlier days that have entries. For
                    // example, with days 3 and 10 marked (indices 2 and 9), enabling day 5 (index
                    // 4) counts one and inserts at position 1, between them.
                    for (int i = 0; i < index; ++i)
                    {
                        if (this.mMonthlyMap[i] != 0)
                        {
                            mapOfs++;                            
                        }
                    }
                    this.lbMonthly.Items.Insert(mapOfs, item);

                    this.AllListBoxCount++;
                    this.MonthlyTriggerCount++;
                    this.mMonthlyMap[index] = 1;

                    // Unlike the daily and weekly cases, the text is parsed with no date prefix;
                    // only its hour and minute are kept.
                    var time = DateTime.Parse((calControl as CalendarDate).tbScheduleTime.Text,
                        System.Threading.Thread.CurrentThread.CurrentCulture);
                    // Same hour << 8 plus minute encoding, into slot day + 7, with midnight stored
                    // as 0x1800 plus the minute.
                    schedule.triggers[System.Convert.ToInt32(Day) + 7] = (time.Hour == 0) ? (0x1800 + time.Minute) : ((time.Hour << 8) + time.Minute);
                }
            }
            else if (WeeklyDay != string.Empty)
            {
                // Remove the weekly item
                for (int i = 0; i < this.lbWeekly.Items.Count; ++i)
                {
                    // Entries whose text contains the weekday label are removed; each removal
                    // lowers both counts and clears the day's map mark.
                    if (this.lbWeekly.Items[i].ToString().IndexOf(WeeklyDay) != -1)
                    {
                        this.lbWeekly.Items.RemoveAt(i);
                        this.AllListBoxCount--;
                        this.WeeklyTriggerCount--;
                        this.mWeeklyMap[index] = 0;
                    }
                }

                // Add back this day
                if (enabled)
                {
                    // Insert based on Day
                    int mapOfs = 0;

                    // Same insert-position count as the monthly case, over the weekdays before
                    // this one. For example, with Monday and Friday marked, enabling Wednesday
                    // inserts at position 1.
                    for (int i = 0; i < index; ++i)
                    {
                        if (this.mWeeklyMap[i] != 0)
                        {
                            mapOfs++;                            
                        }
                    }
                    this.lbWeekly.Items.Insert(mapOfs, item);

                    this.AllListBoxCount++;
                    this.WeeklyTriggerCount++;
                    this.mWeeklyMap[index] = 1;
                }
            }

            // The count follows the slots that hold a time, so a callback that repeats a cell's
            // state does not move it.
            schedule.triggerCount = Array.FindAll(schedule.triggers, trigger => trigger != 0).Length;
        }

        /// <summary>
        /// Sets every cell back to the off text with its caption, zeroes the full-backup mask,
        /// unchecks shutdown, and empties the job's trigger array and count through
        /// ResetJobSchedule.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // A trigger of 0 puts the off text into each cell. The false flag takes effect only
            // when CtrlBackupJobList.mEdit is set; otherwise the cell is marked full.
            this.SetCalendarDays(0, this.cdDaily.Name, AppStrings.Scheduler_DailyAt + ":",
                        1, false);

            // Weekly
            this.SetCalendarDays(0, this.cdSun.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySun) + ":",
                2, false);

            this.SetCalendarDays(0, this.cdMon.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayMon) + ":",
                4, false);

            this.SetCalendarDays(0, this.cdTue.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayTue) + ":",
                8, false);

            this.SetCalendarDays(0, this.cdWed.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayWed) + ":",
                0x10, false);

            this.SetCalendarDays(0, this.cdThu.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayThu) + ":",
                0x20, false);

            this.SetCalendarDays(0, this.cdFri.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayFri) + ":",
                0x40, false);

            this.SetCalendarDays(0, this.cdSat.Name,
                AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySat) + ":",
                0x80, false);

            // Monthly
            this.SetCalendarDays(0,
                this.cd1.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "1") + ":",
                0x100, false);

            this.SetCalendarDays(0,
                this.cd2.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "2") + ":",
                0x200, false);

            this.SetCalendarDays(0,
                this.cd3.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "3") + ":",
                0x400, false);

            this.SetCalendarDays(0,
                this.cd4.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "4") + ":",
                0x800, false);

            this.SetCalendarDays(0,
                this.cd5.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "5") + ":",
                0x1000, false);

            this.SetCalendarDays(0,
                this.cd6.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "6") + ":",
                0x2000, false);

            this.SetCalendarDays(0,
                this.cd7.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "7") + ":",
                0x4000, false);

            this.SetCalendarDays(0,
                this.cd8.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "8") + ":",
                0x8000, false);

            this.SetCalendarDays(0,
                this.cd9.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "9") + ":",
                0x10000, false);

            this.SetCalendarDays(0,
                        this.cd10.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "10") + ":",
                0x20000, false);

            this.SetCalendarDays(0,
                        this.cd11.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "11") + ":",
                0x40000, false);

            this.SetCalendarDays(0,
                        this.cd12.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "12") + ":",
                0x80000, false);

            this.SetCalendarDays(0,
                        this.cd13.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "13") + ":",
                0x100000, false);
            // 14
            this.SetCalendarDays(0,
                        this.cd14.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "14") + ":",
                0x200000, false);
            // 15
            this.SetCalendarDays(0,
                        this.cd15.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "15") + ":",
                0x400000, false);
            // 16
            this.SetCalendarDays(0,
                        this.cd16.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "16") + ":",
                0x800000, false);
            // 17
            this.SetCalendarDays(0,
                        this.cd17.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "17") + ":",
                0x1000000, false);
            // 18
            this.SetCalendarDays(0,
                        this.cd18.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "18") + ":",
                0x2000000, false);
            // 19
            this.SetCalendarDays(0,
                        this.cd19.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "19") + ":",
                0x4000000, false);
            // 20
            this.SetCalendarDays(0,
                        this.cd20.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "20") + ":",
                0x8000000, false);
            // 21
            this.SetCalendarDays(0,
                        this.cd21.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "21") + ":",
                0x10000000, false);
            // 22
            this.SetCalendarDays(0,
                        this.cd22.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "22") + ":",
                0x20000000, false);
            // 23
            this.SetCalendarDays(0,
                this.cd23.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "23") + ":",
                0x40000000, false);
            // 24
            this.SetCalendarDays(0,
                this.cd24.Name,
                AppStrings.Scheduler_MonthlyAt.Replace("#", "24") + ":",
                0x80000000, false);
            // 25
            this.SetCalendarDays(0,
                        this.cd25.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "25") + ":",
                0x100000000, false);
            // 26
            this.SetCalendarDays(0,
                        this.cd26.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "26") + ":",
                0x200000000, false);
            // 27
            this.SetCalendarDays(0,
                        this.cd27.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "27") + ":",
                0x400000000, false);
            // 28
            this.SetCalendarDays(0,
                        this.cd28.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "28") + ":",
                0x800000000, false);
            // 29
            this.SetCalendarDays(0,
                        this.cd29.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "29") + ":",
                0x1000000000, false);
            // 30
            this.SetCalendarDays(0,
                        this.cd30.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "30") + ":",
                0x2000000000, false);
            // 31
            this.SetCalendarDays(0,
                        this.cd31.Name,
                        AppStrings.Scheduler_MonthlyAt.Replace("#", "31") + ":",
                0x4000000000l, false);

            // SetCalendarDays does not read mBackupMask, so clearing it after the cells are reset
            // does not change what they show.
            this.mBackupMask = 0;
            chkScheduleShutdown.IsChecked = false;

            // Zeroes the stored triggers and the count for the current job, and resets the
            // scheduler page's list total.
            ResetJobSchedule();
        }

        /// <summary>
        /// Rewrites the label of an existing list entry after a slot's time or full/incremental
        /// choice changes. triggerIndex is the single-bit value stored by SetCalendarDays: 0x01
        /// daily, 0x02 to 0x80 weekdays, 0x100 and up month days. The entry must already be in its
        /// list box, because indexing an empty result throws.
        /// </summary>
        public void UpdateTriggerList(ulong triggerIndex, bool isFull, string time)
        {
            if (triggerIndex == 0x01)
            {
                // Daily
                var item = this.lbDaily.Items[0] as ListBoxItem;
                // The daily label takes its time from the daily cell's text rather than from the
                // time argument, and it assumes the daily list box holds its entry at index 0.
                item.Content = (isFull ? this.backupType : "Incremental") + " " + AppStrings.Scheduler_DailyAt + cdDaily.tbScheduleTime.Text;
            }
            else if (triggerIndex <= 0x80)
            {
                // Stays empty if triggerIndex is not one of the seven weekday bit values handled
                // below.
                string foundDay = string.Empty;

                switch (triggerIndex)
                {
                    case 0x02:
                        foundDay = AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySun);
                        break;
                    case 0x04:
                        foundDay = AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayMon);
                        break;
                    case 0x08:
                        foundDay = AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayTue);
                        break;
                    case 0x10:
                        foundDay = AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayWed);
                        break;
                    case 0x20:
                        foundDay = AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayThu);
                        break;
                    case 0x40:
                        foundDay = AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayFri);
                        break;
                    case 0x80:
                        foundDay = AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySat);
                        break;
                }

                // The label is held in a one-element array, and the query keeps the weekly items
                // whose text contains it.
                string[] subDay = { foundDay };
                var subItems = from item in
                                           from ListBoxItem item in this.lbWeekly.Items
                                           where subDay[0] != null && (item.ToString().Contains(subDay[0]))
                                           select item
                               select item;

                // ToList runs the query, and only the first match is relabelled.
                List<ListBoxItem> items = subItems.ToList();

                // Weekly
                var listItem = items[0];
                listItem.Content = (isFull ? this.backupType : "Incremental") + " " + foundDay + time;
            }
            else
            {
                // Get the index
                int monthIndex = 0;
                // Counts right shifts until the value reaches 0x100, the bit for day 1. For
                // example, 0x400 shifts twice, giving monthIndex 2 and day 3. triggerIndex must be
                // a single bit at or above 0x100 for the loop to reach 0x100.
                ulong testBit = triggerIndex;

                // Extra bits
                while (testBit != 0x100)
                {
                    testBit >>= 1;
                    monthIndex++;
                }

                // Finds the monthly entry by the day number with a space on each side, such as " 3
                // ". This relies on the monthly caption placing the number between spaces.
                var items = from item in lbMonthly.Items.Cast<ListBoxItem>()
                            where item.ToString().Contains(" " + (monthIndex + 1).ToString() + " ")
                            select item;
                var index = items.ToList<ListBoxItem>();
                var listItem = index.ToList()[0];
                listItem.Content = (isFull ? this.backupType : "Incremental") + " " +
                            AppStrings.Scheduler_MonthlyAt.Replace("#", (monthIndex + 1).ToString()) + time;
            }

        }

        // Simply to totally clear the schedule (used when no selections are available)
        public void ResetJobSchedule()
        {
            // Resets the current job's schedule in place: count 0 and all trigger slots 0, which
            // is the off state everywhere in this control.
            var schedule = MainWindow.mJobs.mCurrentJob.Schedule;

            // reset schedule
            schedule.triggerCount = 0; // Num triggers

            // Indices 0 to 38 cover the daily slot, the seven weekdays and the 31 month days.
            for (int i = 0; i <= 38; ++i)
            {
                schedule.triggers[i] = 0;
            }

            // Assigns the same schedule object back to the job's Schedule property.
            MainWindow.mJobs.mCurrentJob.Schedule = schedule;
            // Goes through the main window's scheduler page, so the reset reaches that instance
            // and its bindings.
            mMainWin.mSchedulerPage.AllListBoxCount = 0;

        } // ResetJobSchedule

        /// <summary>
        /// Retained for savings by older BackupSettings clients,
        /// only those where the nSchedule fullbackupmask is zero
        /// </summary>
        public void FlushAndRebuildSchedule()
        {
            // The locals are declared outside the try, so the catch and the writing steps after it
            // can use them. A null scheduleNode tells the later steps that the job's schedule
            // element was never reached.
            BackupSettings.Model.BackupSchedule schedule = null;
            System.Xml.XmlDocument xmlDoc = null;
            System.Xml.XmlNode jobNode = null;
            System.Xml.XmlNode scheduleNode = null;
            // Holds the job's shutdown flag as it was before the end of this method sets it from
            // the checkbox, so a change can be detected.
            bool onComplete = false;

            // The SingleGlobalInstance created with "BackupJobs" and 3000 is held over the read,
            // both saves and the pipe message. It is disposed when the using block ends, including
            // on the early return below.
            using (new SingleGlobalInstance("BackupJobs", 3000))
            {
                try
                {
                    // With no current job, nothing is written. Because return leaves the whole
                    // method, the shutdown flag at the end is not touched either.
                    if (MainWindow.mJobs.mCurrentJob == null)
                        return;

                    schedule = MainWindow.mJobs.mCurrentJob.Schedule;

                    // Get copies of the current jobs.xml values before changing
                    xmlDoc = new System.Xml.XmlDocument();
                    // The path comes from Logging.GetBackupJobsPath, and the same path is used for
                    // both saves.
                    xmlDoc.Load(Logging.GetBackupJobsPath());

                    jobNode = xmlDoc.DocumentElement["job"];
                    // Walks sibling nodes from the first job until the id text equals the current
                    // job's GUID. If none matches, jobNode becomes null, the next access throws,
                    // and the catch below logs it with scheduleNode still null.
                    while (jobNode["id"].InnerText != MainWindow.mJobs.mCurrentJobGuid.ToString())
                        jobNode = jobNode.NextSibling;

                    scheduleNode = jobNode["schedule"];
                    // The clones are taken before RemoveAll so these four elements survive the
                    // wipe. If any of them is missing, indexing it yields null, Clone throws, and
                    // control goes to the catch.
                    System.Xml.XmlNode nameNode = scheduleNode["name"].Clone();
                    System.Xml.XmlNode typeNode = scheduleNode["type"].Clone();
                    System.Xml.XmlNode fullmaskNode = scheduleNode["fullbackupmask"].Clone();
                    System.Xml.XmlNode triggercountNode = scheduleNode["triggercount"].Clone();

                    // RemoveAll drops every child of the schedule element, old trigger elements
                    // included, so only the elements appended after this remain.
                    scheduleNode.RemoveAll();

                    scheduleNode.AppendChild(nameNode);      // replace pre-rigged current name
                    scheduleNode.AppendChild(typeNode);      // replace pre-rigged current type
                    
                    // The mask is written as hex with a 0x prefix; for example, bits 0 and 8 set
                    // give "0x101".
                    fullmaskNode.InnerText = "0x" + mBackupMask.ToString("X");
                    scheduleNode.AppendChild(fullmaskNode);

                    // We want to see an empty triggers list in jobs.xml
                    triggercountNode.InnerText = "0";
                    // The first save has a zero count and no trigger elements. When triggers
                    // exist, they are added and the count is rewritten before the second save.
                    scheduleNode.AppendChild(triggercountNode);

                    // After this save the job's schedule element holds only name, type, mask and a
                    // zero count.
                    xmlDoc.Save(Logging.GetBackupJobsPath());
                }
                catch (Exception e1)
                {
                    // The error is only logged. If the schedule element was never found and there
                    // are triggers to write, the method stops; with no triggers it goes on to the
                    // reset path, which does not use the XML.
                    MainWindow.mAppLog.LogError("FlushAndRebuildSchedule: Exception error removing schedule triggers=" + e1.Message);

                    // Without the job's schedule element there is nowhere to write the triggers.
                    if (scheduleNode == null && schedule.triggerCount > 0)
                        return;
                }

                // Was "RunOnComplete" checked?
                onComplete = MainWindow.mJobs.mCurrentJob.IsShutdownOnComplete;

                // Write the new schedule trigger entries
                if (schedule.triggerCount > 0)
                {
                    try
                    {
                        // Each trigger group has its own try, so a failure on one element is
                        // logged and the remaining elements are still written.
                        if (schedule.triggers[0] != 0)
                        {
                            var dailyNode = xmlDoc.CreateElement("daily");
                            // Writes the slot back as HH:MM straight from the stored fields, so
                            // 0x0E1E becomes "14:30" and the midnight form 0x180F becomes "24:15".
                            dailyNode.InnerText = (schedule.triggers[0] >> 8).ToString("D2") + ":" + (schedule.triggers[0] & 0x00FF).ToString("D2");
                            scheduleNode.AppendChild(dailyNode);
                        }
                    }
                    catch (Exception e1)
                    {
                        MainWindow.mAppLog.LogError("FlushAndRebuildSchedule: Exception error updating daily schedule trigger=" + e1.Message);
                    }

                    // Steps the enum with ++ from Sun to Sat. The switch maps each value to its
                    // trigger slot (1 to 7) and its element name.
                    for(var dayOfWeek = BackupConfig.JobScheduleDayOfWeek.Sun;
                                    dayOfWeek <= BackupConfig.JobScheduleDayOfWeek.Sat; 
                                    ++dayOfWeek)
                    {
                        try
                        {
                            System.Xml.XmlElement dayNode = null;
                            // Stays 0 when the day's slot is empty, and the test after the switch
                            // uses that to skip the day. Slot 0 is the daily slot, so it never
                            // names a weekday here.
                            int triggerIndex = 0;

                            switch (dayOfWeek)
                            {
                                case BackupConfig.JobScheduleDayOfWeek.Sun:
                                    if (schedule.triggers[1] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("sunday");
                                        triggerIndex = 1;
                                    }
                                    break;
                                case BackupConfig.JobScheduleDayOfWeek.Mon:
                                    if (schedule.triggers[2] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("monday");
                                        triggerIndex = 2;
                                    }
                                    break;
                                case BackupConfig.JobScheduleDayOfWeek.Tue:
                                    if (schedule.triggers[3] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("tuesday");
                                        triggerIndex = 3;
                                    }
                                    break;
                                case BackupConfig.JobScheduleDayOfWeek.Wed:
                                    if (schedule.triggers[4] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("wednesday");
                                        triggerIndex = 4;
                                    }
                                    break;
                                case BackupConfig.JobScheduleDayOfWeek.Thu:
                                    if (schedule.triggers[5] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("thursday");
                                        triggerIndex = 5;
                                    }
                                    break;
                                case BackupConfig.JobScheduleDayOfWeek.Fri:
                                    if (schedule.triggers[6] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("friday");
                                        triggerIndex = 6;
                                    }
                                    break;
                                case BackupConfig.JobScheduleDayOfWeek.Sat:
                                    if (schedule.triggers[7] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("saturday");
                                        triggerIndex = 7;
                                    }
                                    break;
                            }
                            if (triggerIndex != 0)
                            {
                                // Same HH:MM format as the daily element, appended after any
                                // elements already present.
                                dayNode.InnerText = (schedule.triggers[triggerIndex] >> 8).ToString("D2") + ":" + (schedule.triggers[triggerIndex] & 0x00FF).ToString("D2");
                                scheduleNode.AppendChild(dayNode);
                            }
                        }
                        catch (Exception e1)
                        {
                            MainWindow.mAppLog.LogError("FlushAndRebuildSchedule: Exception error=" + e1.Message + " -> weekly schedule trigger=" + dayOfWeek.ToString());
                        }
                    }

                    // Slots 8 to 38 are month days 1 to 31. The element name is "day" plus the
                    // slot minus 7, so slot 24 becomes day17.
                    for (int triggerIndex = 8; triggerIndex <= 38; ++triggerIndex)
                    {
                        try
                        {
                            System.Xml.XmlElement dayNode = null;
                            // As in the weekly loop, 0 means the slot is empty and no element is
                            // added.
                            int triggerIndexReal = 0;

                            switch (triggerIndex)
                            {
                                case 8:
                                    if (schedule.triggers[8] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day1");
                                        triggerIndexReal = 8;
                                    }
                                    break;
                                case 9:
                                    if (schedule.triggers[9] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day2");
                                        triggerIndexReal = 9;
                                    }
                                    break;
                                case 10:
                                    if (schedule.triggers[10] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day3");
                                        triggerIndexReal = 10;
                                    }
                                    break;
                                case 11:
                                    if (schedule.triggers[11] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day4");
                                        triggerIndexReal = 11;
                                    }
                                    break;
                                case 12:
                                    if (schedule.triggers[12] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day5");
                                        triggerIndexReal = 12;
                                    }
                                    break;
                                case 13:
                                    if (schedule.triggers[13] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day6");
                                        triggerIndexReal = 13;
                                    }
                                    break;
                                case 14:
                                    if (schedule.triggers[14] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day7");
                                        triggerIndexReal = 14;
                                    }
                                    break;
                                case 15:
                                    if (schedule.triggers[15] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day8");
                                        triggerIndexReal = 15;
                                    }
                                    break;
                                case 16:
                                    if (schedule.triggers[16] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day9");
                                        triggerIndexReal = 16;
                                    }
                                    break;
                                case 17:
                                    if (schedule.triggers[17] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day10");
                                        triggerIndexReal = 17;
                                    }
                                    break;
                                case 18:
                                    if (schedule.triggers[18] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day11");
                                        triggerIndexReal = 18;
                                    }
                                    break;
                                case 19:
                                    if (schedule.triggers[19] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day12");
                                        triggerIndexReal = 19;
                                    }
                                    break;
                                case 20:
                                    if (schedule.triggers[20] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day13");
                                        triggerIndexReal = 20;
                                    }
                                    break;
                                case 21:
                                    if (schedule.triggers[21] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day14");
                                        triggerIndexReal = 21;
                                    }
                                    break;
                                case 22:
                                    if (schedule.triggers[22] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day15");
                                        triggerIndexReal = 22;
                                    }
                                    break;
                                case 23:
                                    if (schedule.triggers[23] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day16");
                                        triggerIndexReal = 23;
                                    }
                                    break;
                                case 24:
                                    if (schedule.triggers[24] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day17");
                                        triggerIndexReal = 24;
                                    }
                                    break;
                                case 25:
                                    if (schedule.triggers[25] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day18");
                                        triggerIndexReal = 25;
                                    }
                                    break;
                                case 26:
                                    if (schedule.triggers[26] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day19");
                                        triggerIndexReal = 26;
                                    }
                                    break;
                                case 27:
                                    if (schedule.triggers[27] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day20");
                                        triggerIndexReal = 27;
                                    }
                                    break;
                                case 28:
                                    if (schedule.triggers[28] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day21");
                                        triggerIndexReal = 28;
                                    }
                                    break;
                                case 29:
                                    if (schedule.triggers[29] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day22");
                                        triggerIndexReal = 29;
                                    }
                                    break;
                                case 30:
                                    if (schedule.triggers[30] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day23");
                                        triggerIndexReal = 30;
                                    }
                                    break;
                                case 31:
                                    if (schedule.triggers[31] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day24");
                                        triggerIndexReal = 31;
                                    }
                                    break;
                                case 32:
                                    if (schedule.triggers[32] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day25");
                                        triggerIndexReal = 32;
                                    }
                                    break;
                                case 33:
                                    if (schedule.triggers[33] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day26");
                                        triggerIndexReal = 33;
                                    }
                                    break;
                                case 34:
                                    if (schedule.triggers[34] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day27");
                                        triggerIndexReal = 34;
                                    }
                                    break;
                                case 35:
                                    if (schedule.triggers[35] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day28");
                                        triggerIndexReal = 35;
                                    }
                                    break;
                                case 36:
                                    if (schedule.triggers[36] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day29");
                                        triggerIndexReal = 36;
                                    }
                                    break;
                                case 37:
                                    if (schedule.triggers[37] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day30");
                                        triggerIndexReal = 37;
                                    }
                                    break;
                                case 38:
                                    if (schedule.triggers[38] != 0)
                                    {
                                        dayNode = xmlDoc.CreateElement("day31");
                                        triggerIndexReal = 38;
                                    }
                                    break;
                            }
                            if (triggerIndexReal != 0)
                            {
                                // Same HH:MM format, from the slot's high and low bytes.
                                dayNode.InnerText = (schedule.triggers[triggerIndexReal] >> 8).ToString("D2") + ":" + (schedule.triggers[triggerIndexReal] & 0x00FF).ToString("D2");
                                scheduleNode.AppendChild(dayNode);
                            }
                        }
                        catch (Exception e1)
                        {
                            MainWindow.mAppLog.LogError("FlushAndRebuildSchedule: Exception error=" + e1.Message + " -> monthly schedule trigger=" + triggerIndex.ToString());
                        }
                    }
                    
                    // Rebuild the non-user-defined schedule nodes entries
                    scheduleNode["type"].InnerText = "0x" + MainWindow.mJobs.mCurrentJob.Schedule.type.ToString("X");
                    // These elements were appended back before the first save, so they exist here.
                    // The type comes from the job's Schedule, the mask from mBackupMask, and the
                    // count from the in-memory schedule.
                    scheduleNode["fullbackupmask"].InnerText = "0x" + mBackupMask.ToString("X");
                    scheduleNode["triggercount"].InnerText = schedule.triggerCount.ToString();

                    // Second save, with the trigger elements following name, type, mask and count.
                    xmlDoc.Save(Logging.GetBackupJobsPath());

                    // Sent only after the file holds the triggers: an NSCH message naming the job
                    // GUID with /U, and the send is logged.
                    var msg = new PipeServer.MessageStruct();
                    msg.id = PipeServer.MessageFlag.NSCH;
                    msg.message = "/GUID " + MainWindow.mJobs.mCurrentJobGuid.ToString() + " /U";
                    MainWindow.mServicePipe.SendMessage(msg);
                    MainWindow.mAppLog.LogText("SendMessage=CreateSchedule");


                } // schedule.triggerCount > 0
                else
                {
                    // With no triggers, the in-memory schedule is zeroed and the job flushed, then
                    // the mask on the job's schedule object is cleared. The service gets the same
                    // kind of message, with /R instead of /U.
                    ResetJobSchedule();
                    MainWindow.mJobs.mCurrentJob.FlushJobChanges();

                    MainWindow.mJobs.mCurrentJob.Schedule.fullBackupMask = 0;

                    var msg = new PipeServer.MessageStruct();
                    msg.id = PipeServer.MessageFlag.NSCH;
                    msg.message = "/GUID " + MainWindow.mJobs.mCurrentJobGuid.ToString() + " /R";
                    MainWindow.mServicePipe.SendMessage(msg);
                    MainWindow.mAppLog.LogText("SendMessage=CreateSchedule");

                }
            }

            // Runs after the using block has ended. IsChecked is a nullable bool, and comparing it
            // with true turns null into false.
            MainWindow.mJobs.mCurrentJob.IsShutdownOnComplete = (chkScheduleShutdown.IsChecked == true) ? true : false;

            // If this job has changed onComplete, update our job object
            if (MainWindow.mJobs.mCurrentJob.IsShutdownOnComplete != onComplete)
            {
                // Flushes only when the flag differs from the value read inside the block, so an
                // unchanged flag causes no extra flush.
                MainWindow.mJobs.mCurrentJob.FlushJobChanges();
            }

        } // FlushAndRebuildSchedule
    } // Class CtrlScheduler
} // Namespace
