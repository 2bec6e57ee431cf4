using System;

namespace BackupSettings
{
	/// <summary>
	/// The command line flags MainWindow.LoadAppArguments finds, one bit each, read through the
	/// Args* properties.
	/// </summary>
	[Flags]
	public enum AppArgumentType : uint
	{
		None = 0,
		LicenseOk = 0x0001,
		JobGuid = 0x0002,
		FullDataBackup = 0x0004,
		MonthlyFullSys = 0x0008,
		LoadVhdPage = 0x0010,
		VhdRestore = 0x0020,
		LoadJobEditor = 0x0040,
		SetShutdownOpt = 0x0080,
		PurgeVersionsOpt = 0x0100,
		WinPeAccess = 0x0200,
		PerformRestore = 0x0400,
		FullSysBackup = 0x0800,
		ScheduledBackup = 0x1000,
		DriverReboot = 0x2000
	}
}
