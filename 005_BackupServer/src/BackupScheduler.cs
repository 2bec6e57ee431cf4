namespace BackupServer {
using System;
using Alphaleonis.Win32.Filesystem;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;
using BackupUtilities;

/// <summary>
/// Registers and removes the product's Task Scheduler entries. Task names are built from
/// Logging.GetProductString, and the removal methods rebuild the same strings, so a name format
/// changed in one place must change in the other.
/// </summary>
public class BackupScheduler {
	public static BackupConfig	mBackupConfig = BackupConfig.Instance;

	public BackupScheduler() {
	}

	//*****************************************
	//	returns the error code from this call
	//*****************************************
	public Int32 CreateBackupJobSchedule( Guid jobGuid ) {
		// Stays 0 on success. On any exception it becomes that exception's HRESULT, and tasks
		// registered before the failure stay registered.
		Int32	err = 0;

		try {
			// Each job gets two tasks. Pass 0 is the incremental task and pass 1 the full task,
			// and each holds only the triggers whose fullBackupMask bit matches that pass.
			using (TaskService ts = new TaskService()) {
				// Create return (no data) or full system backups?
				BackupConfig.BackupSchedule bs = BackupConfig.Instance[jobGuid].Schedule;

				// With SM 3.5.7 we are now splitting the data only and full system into two diff. jobs...
				for(Int32 incFull = 0; incFull < 2; incFull++ ) {

					// Create a new task definition and assign properties
					TaskDefinition td = ts.NewTask();
					td.RegistrationInfo.Description = Logging.GetProductString + " Backup Schedule";

					// Task will be run as the current user, only when logged on.
					if( OSVersionInfo.IsWinXp32or64 == false )
						td.Principal.LogonType = TaskLogonType.InteractiveToken;
					td.Settings.DisallowStartIfOnBatteries = false;
					td.Settings.StopIfGoingOnBatteries = false;
					td.Settings.WakeToRun = true;

					// Run as 'highest available user privileges' to avoid UAC issue with BackupSettings.exe
					if( OSVersionInfo.IsWinXp32or64 == false )
						td.Principal.RunLevel = TaskRunLevel.Highest;

					// Create - or overwrite - the trigger collection
					CreateTriggerList( bs, td, incFull == 1 );

					// If one or more triggers are defined->try to create new scheduled task
					if( td.Triggers.Count > 0 ) {
						// A pass with no matching triggers registers nothing, and a task left
						// under that name by an earlier call stays in place.
						string s = Path.GetDirectoryName( System.Reflection.Assembly.GetExecutingAssembly().Location );

						// If using Vista or later use new ScheduleLauncher for backup (exe location now controlled within function)
						string exePath = null;
						// The quotes keep the path one argument when the install directory
						// contains spaces. The launcher must sit in the same directory as this
						// assembly.
						exePath = exePath = "\"" + s + "\\ScheduleLauncher.exe\"";

						string cmdLine = string.Empty;

						cmdLine = "/GUID " + jobGuid.ToString();
						// if here are setting to shutdown the system on completion
						if( BackupConfig.Instance[jobGuid].Schedule.IsShutdownOnComplete == true )
							cmdLine += " /shutdown";

						cmdLine += " /TASKSCHEDULER";
						// Only the full task gets an extra switch: /FULL for a data backup,
						// /FullSystem otherwise, e.g. "/GUID <guid> /shutdown /TASKSCHEDULER
						// /FULL".
						if( incFull == 1 )
							cmdLine = BackupConfig.Instance[jobGuid].Schedule.IsDataBackup ? cmdLine + " /FULL" : 
																					cmdLine + " /FullSystem";

						// Add an Action to the task. This starts backup scheduling
						td.Actions.Add( new ExecAction( exePath, cmdLine, s ));

						string taskPath = string.Empty;
						// RemoveBackupJobSchedule deletes by these exact names: "<product> -
						// <guid> - Incremental" and "<product> - <guid> - Full".
						taskPath = Logging.GetProductString + " - " + jobGuid.ToString() 
														+ " - " + (incFull == 0 ? "Incremental" : "Full");
						ts.RootFolder.RegisterTaskDefinition( taskPath, td );

						// ---> Refresh is required to properly display current time 
						TaskDefinition td2 = ts.GetTask( taskPath ).Definition;
						ts.RootFolder.RegisterTaskDefinition( taskPath, td2 );
					}
				}
			}
		}
		catch( Exception ex ) { 
			// For exceptions that do not come from COM, this is the exception's own HResult.
			err = System.Runtime.InteropServices.Marshal.GetHRForException( ex );
			BackupServer.mServerLog.LogError( "CreateBackupJobSchedule: ThreadProc Exception=" + err.ToString() );
		}
		return err;
	}

	/// <summary>
	/// Fills td with the triggers of one pass. Bit 0 of fullBackupMask marks the daily slot as
	/// full, 0x0002 to 0x0080 mark Sunday to Saturday, and 0x0100 up to bit 38 mark month days 1 to
	/// 31. The test amounts to isFull == isFullBackup, so each slot lands in exactly one of the two
	/// tasks.
	/// </summary>
	private void CreateTriggerList( BackupConfig.BackupSchedule bs, TaskDefinition td, bool isFull ) {
		// Bit 0 of the full backup mask belongs to the daily trigger
		UInt64 mask = 0x0001;

		// Is there a daily trigger defined? If yes add it to the collection
		Int32 tmInt = bs.triggers[0];
		// A slot value of 0 means no trigger for that slot.
		if( tmInt != 0 ) {
			Boolean isFullBackup = (bs.fullBackupMask & mask) == mask;

			if( (isFull == true && isFullBackup == true)
			||  (isFull == false && isFullBackup == false) ) {
				// The hour is in the high bits and the minutes in the low byte, so 0x0E1E gives
				// 14:30. Hour 24 maps to 00:00, so midnight can be stored as 0x1800, because
				// 0x0000 would read as "no trigger".
				Int32 hour = ((tmInt >> 8) == 24) ? 0 : (tmInt >> 8);
				Int32 mins = tmInt & 0x00ff;

				// The start boundary is today at the slot's time. Minutes above 59 or hours above
				// 24 make the DateTime constructor throw, and CreateBackupJobSchedule returns that
				// as an HRESULT.
				td.Triggers.Add( new DailyTrigger { DaysInterval = 1, StartBoundary = new DateTime( DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, hour, mins, 0 )} );
			}
		}

		// Add the triger for every week day that has a time associated with it
		mask <<= 1;
		// The weekday slot index is the enum's integer value. The mask starts at 0x0002 for Sunday
		// and shifts on every day, including skipped ones, so each bit stays tied to its day.
		for( BackupConfig.JobScheduleDayOfWeek day = BackupConfig.JobScheduleDayOfWeek.Sunday;
			day <= BackupConfig.JobScheduleDayOfWeek.Saturday; day++ ) {

			Boolean isFullBackup = (bs.fullBackupMask & mask) != 0;

			if( (isFull == true && isFullBackup == true)
				||  (isFull == false && isFullBackup == false) ) {
				tmInt = bs.triggers[(Int32)day];
				if( tmInt != 0 ) {
					Int32 hour = ((tmInt >> 8) == 24) ? 0 : (tmInt >> 8);
					Int32 mins = tmInt & 0x00ff;

					WeeklyTrigger wt = (WeeklyTrigger)td.Triggers.Add(
					                                                                          new WeeklyTrigger {
						                                                                          DaysOfWeek = GetDayOfWeek( day ),
						                                                                          WeeksInterval = 1,
						                                                                          StartBoundary = new DateTime( DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, hour, mins, 0 )
					                                                                          } );
				}
			}
			mask <<= 1;
		}

		// Add the monthly trigger(s) that have a time associated with it
		mask = 0x0100;
		// Slot 8 is day 1 and slot 38 is day 31 (monthDay - 7). The mask restarts at 0x0100 for
		// slot 8 and reaches bit 38, which does not fit in 32 bits.
		for( Byte monthDay = 8; monthDay <= 38; monthDay++ ) {
			Boolean isFullBackup = (bs.fullBackupMask & mask) != 0;

			if( (isFull == true && isFullBackup == true)
			||  (isFull == false && isFullBackup == false) ) {
				tmInt = bs.triggers[monthDay];
				if( tmInt != 0 ) {
					Int32 hour = ((tmInt >> 8) == 24) ? 0 : (tmInt >> 8);
					Int32 mins = tmInt & 0x00ff;

					MonthlyTrigger mt = (MonthlyTrigger)td.Triggers.Add( new MonthlyTrigger( monthDay - 7, MonthsOfTheYear.AllMonths )
					{ StartBoundary = new DateTime( DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, hour, mins, 0 )} );
				}
			}
			mask <<= 1;
		}
	}

	/// <summary>
	/// Always returns 0, and failures are only logged. An empty GUID removes every matching product
	/// task, while any other GUID removes only that job's two tasks.
	/// </summary>
	public Int32 RemoveBackupJobSchedule( Guid jobGuid, Boolean allBackupSchedules ) {
		Int32	err = 0;

		// Delete all SM schedules?
		using (TaskService ts = new TaskService()) {
			// If GUID is empty (00000000-0000...) then all backup job tasks should be deleted
			if( jobGuid == Guid.Empty ) {
				try {
					// Were using /ALL or /ALL_DATA to close the application and we can remove all our tasks
					String taskEnum = allBackupSchedules ? Logging.GetProductString + " - " : Logging.GetProductString;
					TaskCollection col = ts.RootFolder.Tasks;
					foreach (Task tmpTask in col) {
						if( tmpTask.Name.IndexOf( taskEnum ) != -1 )
							ts.RootFolder.DeleteTask( tmpTask.Name );
					}
				}
				catch( Exception ex ) {
					BackupServer.mServerLog.LogError( "RemoveBackupJobSchedule: Remove all application tasks exception=" 
										+ System.Runtime.InteropServices.Marshal.GetHRForException( ex ));
				}
			}
			else {	// Otherwise delete tasks for this job GUID only
				String taskpath = string.Empty;
				try {
					// If deleting the incremental task throws, the full task is not attempted,
					// because both share this try.
					taskpath = Logging.GetProductString + " - " + jobGuid.ToString() + " - Incremental";
					if( ts.GetTask( taskpath ) != null ) {
						ts.RootFolder.DeleteTask( taskpath );
						BackupServer.mServerLog.LogText( "RemoveBackupJobSchedule: DeleteTask -> " + taskpath );
					}

					// Next remove the 'full backup' schedule for this job GUID
					taskpath = Logging.GetProductString + " - " + jobGuid.ToString() + " - Full";
					if( ts.GetTask( taskpath ) != null ) {
						ts.RootFolder.DeleteTask( taskpath );
						BackupServer.mServerLog.LogText( "RemoveBackupJobSchedule: DeleteTask -> " + taskpath );
					}
				}
				catch( Exception ex ) {
					BackupServer.mServerLog.LogError( "RemoveBackupJobSchedule: Remove schedules for single job exception=" 
										+ System.Runtime.InteropServices.Marshal.GetHRForException( ex ));
				}
			}
		}
		return err;
	}

	/// <summary>
	/// Create scheduled task to run after user logs on...
	/// </summary>
	public void CreateLogonScheduledTask( String taskName, String workingDir, String args, String name ) {
		// If a task named taskName already exists, it is kept unchanged even when workingDir, args
		// or name differ.
		try {
			using (TaskService ts = new TaskService()) {
				// Look for our task already in the scheduler
				if( ts.GetTask( taskName ) != null )
					return;

				// Create a new task definition and assign properties
				TaskDefinition td = ts.NewTask();

				// Task will be run as the current user, only when logged on.
				if( OSVersionInfo.IsWinXp32or64 == false )
					td.Principal.LogonType = TaskLogonType.InteractiveToken;

				td.Settings.DisallowStartIfOnBatteries = false;
				td.Settings.StopIfGoingOnBatteries = false;
				// TimeSpan.Zero means no time limit. On XP a 999-hour limit is set instead.
				td.Settings.ExecutionTimeLimit = OSVersionInfo.IsWinXp32or64 ? new TimeSpan( 999, 0, 0 ) : TimeSpan.Zero;

				// Run as 'highest available user privileges' to avoid UAC issue with BackupSettings.exe
				if( OSVersionInfo.IsWinXp32or64 == false )
					td.Principal.RunLevel = TaskRunLevel.Highest;

				// Create a trigger that will fire when this user logs in.
				td.Triggers.Add( new LogonTrigger());

				// Create an action that will launch the named application whenever the trigger fires
				td.Actions.Add( new ExecAction( "\"" + workingDir + "\\" + name + "\"", args, workingDir ));

				// Register the task in the root folder
				ts.RootFolder.RegisterTaskDefinition( taskName, td );
			}
		}
		catch( Exception ex ) { 
			BackupServer.mServerLog.LogError( "CreateLogonScheduledTask: Exception: " + System.Runtime.InteropServices.Marshal.GetHRForException( ex ));
		}
	}

	public void CreateDelayedJobSchedule( Guid jobGuid ) {
		try {
			using (TaskService ts = new TaskService()) {
				// First check if we have an existing task schedule for this GUID?
				String delayTask = Logging.GetProductString + " - DELAY - " + jobGuid.ToString();
				if( ts.GetTask( delayTask ) != null ) {
					ts.RootFolder.DeleteTask( delayTask );
					BackupServer.mServerLog.LogText( "CreateDelayedJobSchedule: Deleted previous task" );
				}

				// Create a new task definition and assign properties
				TaskDefinition td = ts.NewTask();

				// Task will be run as the current user, only when logged on.
				if( OSVersionInfo.IsWinXp32or64 == false )
					td.Principal.LogonType = TaskLogonType.InteractiveToken;
				// This takes effect only through the EndBoundary set on the trigger below.
				td.Settings.DeleteExpiredTaskAfter = TimeSpan.FromMinutes( 1 );

				BackupServer.mServerLog.LogText( "CreateDelayedJobSchedule: Create new task" );

				td.Settings.DisallowStartIfOnBatteries = false;
				td.Settings.StopIfGoingOnBatteries = false;
				td.Settings.ExecutionTimeLimit = OSVersionInfo.IsWinXp32or64 ? new TimeSpan( 999, 0, 0 ) : TimeSpan.Zero;

				// Run as 'highest available user privileges' to avoid UAC issue with BackupSettings.exe
				if( OSVersionInfo.IsWinXp32or64 == false )
					td.Principal.RunLevel = TaskRunLevel.Highest;

				BackupServer.mServerLog.LogText( "CreateDelayedJobSchedule: Set task parameters" );

				// Set delay time of 5-minutes for the scheduled event
				using (TimeTrigger tt = new TimeTrigger()) {
					td.Triggers.Add( tt );
					// Called at 10:00, the trigger fires at 10:05 and expires at 12:05, and the
					// task is deleted about a minute later.
					tt.StartBoundary = DateTime.Now.AddMinutes( 5 );
					tt.EndBoundary = tt.StartBoundary.AddHours( 2 );
				}

				BackupServer.mServerLog.LogText( "CreateDelayedJobSchedule: Create task triggers" );

				// Get launcher app path from current location
				string delayPath = Path.GetDirectoryName( System.Reflection.Assembly.GetExecutingAssembly().Location );

				string exePath = string.Empty;
				string cmdLine = string.Empty;

				exePath = "\"" + delayPath + "\\BackupSettings.exe\"";
				// This task starts BackupSettings.exe rather than ScheduleLauncher.exe and passes
				// no full or shutdown switch.
				cmdLine = "/GUID " + jobGuid.ToString() + " /TASKSCHEDULER";

				// Add an Action to the task. This starts backup scheduling
				td.Actions.Add( new ExecAction( exePath, cmdLine, delayPath ));

				BackupServer.mServerLog.LogText( "CreateDelayedJobSchedule: Create task launch action" );
				ts.RootFolder.RegisterTaskDefinition( delayTask, td );

				BackupServer.mServerLog.LogText( "CreateDelayedJobSchedule: Register root folder task" );

				// ---> Refresh is required to properly display current time 
				TaskDefinition td2 = ts.GetTask( delayTask ).Definition;
				ts.RootFolder.RegisterTaskDefinition( delayTask, td2 );

				BackupServer.mServerLog.LogText( "CreateDelayedJobSchedule: Re-register task" );
			}
		}
		catch( Exception ex ) { 
			// Errors are only logged with ex.Message, and the caller gets no result.
			BackupServer.mServerLog.LogError( "CreateDelayedJobSchedule: Exception: " + ex.Message );
		}
	}

	/// <summary>
	/// Replaces any existing DRIVERREBOOT task with one that runs BackupSettings.exe with fixed
	/// switches at logon. RemoveDriverRebootSchedule deletes by the same name.
	/// </summary>
	public void CreateDriverRebootSchedule() {
		try {
			using (TaskService ts = new TaskService()) {
				// First check if we already have an existing driver reboot task
				String rebootTask = Logging.GetProductString + " - DRIVERREBOOT";
				if( ts.GetTask( rebootTask ) != null ) {
					ts.RootFolder.DeleteTask( rebootTask );
					BackupServer.mServerLog.LogText( "CreateDriverRebootSchedule: Deleted reboot task" );
				}

				// Create a new task definition and assign properties
				TaskDefinition td = ts.NewTask();

				// Task will be run as the current user, only when logged on.
				if( OSVersionInfo.IsWinXp32or64 == false )
					td.Principal.LogonType = TaskLogonType.InteractiveToken;

				td.Settings.DisallowStartIfOnBatteries = false;
				td.Settings.StopIfGoingOnBatteries = false;
				td.Settings.ExecutionTimeLimit = OSVersionInfo.IsWinXp32or64 ? new TimeSpan( 999, 0, 0 ) : TimeSpan.Zero;

				// Run as 'highest available user privileges' to avoid UAC issue with BackupSettings.exe
				if( OSVersionInfo.IsWinXp32or64 == false )
					td.Principal.RunLevel = TaskRunLevel.Highest;

				string wrkDir = Path.GetDirectoryName( System.Reflection.Assembly.GetExecutingAssembly().Location );

				// Create a trigger that will fire when this user logs in.
				td.Triggers.Add( new LogonTrigger());

				// Add an Action to the task. This always starts the application if user grants UAC
				td.Actions.Add( new ExecAction( "\"" + wrkDir + "\\BackupSettings.exe\"", "/LicenseOK /DriverReboot", wrkDir ));

				// Register the task in the root folder
				ts.RootFolder.RegisterTaskDefinition( rebootTask, td );

				// ---> Refresh is required to properly display current time 
				TaskDefinition td2 = ts.GetTask( rebootTask ).Definition;
				ts.RootFolder.RegisterTaskDefinition( rebootTask, td2 );

				BackupServer.mServerLog.LogText( "CreateDriverRebootSchedule: Exit" );
			}
		}
		catch( Exception ex ) { 
			BackupServer.mServerLog.LogError( "CreateDriverRebootSchedule: Exception: " + ex.Message );
		}
	}

	public void RemoveDriverRebootSchedule() {
		try {
			using (TaskService ts = new TaskService()) {
				// First check if we already have an existing driver reboot task
				String rebootTask = Logging.GetProductString + " - DRIVERREBOOT";
				if( ts.GetTask( rebootTask ) != null ) {
					ts.RootFolder.DeleteTask( rebootTask );
					BackupServer.mServerLog.LogText( "RemoveDriverRebootSchedule: Deleted reboot task" );
				}
			}
		}
		catch( Exception ex ) { 
			BackupServer.mServerLog.LogError( "RemoveDriverRebootSchedule: Exception: " + ex.Message );
		}
	}

	/// <summary>
	/// Values outside Sunday to Saturday map to AllDays. CreateTriggerList only passes values
	/// within that range.
	/// </summary>
	public static DaysOfTheWeek GetDayOfWeek(BackupConfig.JobScheduleDayOfWeek input) {
		switch( input ) {
			case BackupConfig.JobScheduleDayOfWeek.Sunday:		return DaysOfTheWeek.Sunday;
			case BackupConfig.JobScheduleDayOfWeek.Monday:		return DaysOfTheWeek.Monday;
			case BackupConfig.JobScheduleDayOfWeek.Tuesday:		return DaysOfTheWeek.Tuesday;
			case BackupConfig.JobScheduleDayOfWeek.Wednesday:	return DaysOfTheWeek.Wednesday;
			case BackupConfig.JobScheduleDayOfWeek.Thursday:	return DaysOfTheWeek.Thursday;
			case BackupConfig.JobScheduleDayOfWeek.Friday:		return DaysOfTheWeek.Friday;
			case BackupConfig.JobScheduleDayOfWeek.Saturday:	return DaysOfTheWeek.Saturday;
			default:											return DaysOfTheWeek.AllDays;
		}
	}
}
}
