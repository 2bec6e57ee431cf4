/*
 * Each public method loads EncryptionEngine.dll from the application path, creates an
 * EncryptionEngine.BitLockerObject through reflection and invokes the engine method of the same
 * name, passing its arguments through and casting the result. No engine object is kept between
 * calls: each call resolves the assembly and creates a fresh instance. Any exception is caught and
 * logged to the shared static log, and the method then returns a fallback such as false, 0, an
 * empty string or NotAvailable. The pipe given to the constructor is passed on only by
 * EncryptBackupDeviceVolumes.
 */
using System;
using System.Reflection;
using Alphaleonis.Win32.Filesystem;

using BackupUtilities;
using Microsoft.Win32;

namespace BackupServer {
	class EncryptionEngineAccess {
		/// <summary>
		/// Stays null when the parameterless constructor is used, and EncryptBackupDeviceVolumes
		/// then passes null to the engine as its first argument.
		/// </summary>
		public PipeServer mServicePipe;
		/// <summary>
		/// Static, so every instance writes to the same server log.
		/// </summary>
		public static Logging mLog = new Logging( Logging.LogFile.GServerLog );

		public EncryptionEngineAccess() {
			mServicePipe = null;
		}
		public EncryptionEngineAccess(PipeServer servicePipe) {
			mServicePipe = servicePipe;
		}

		public void GetStatus() {
			try {
				// GetStatus is the only method that checks for the DLL before loading it. The
				// other methods let the load throw and fall into their catch block when the DLL is
				// missing.
				if( File.Exists( Logging.GetAppPath( false ) + "\\EncryptionEngine.dll" )) {
					Assembly bitLockAssembly = Assembly.LoadFile( Logging.GetAppPath( false ) + "\\EncryptionEngine.dll" );
					Type type = bitLockAssembly.GetType( "EncryptionEngine.BitLockerObject" );
					object obj = Activator.CreateInstance( type );
					object[] args = null;  
					// The engine's result is discarded, so callers get nothing back from this
					// method.
					type.InvokeMember( "GetStatus", BindingFlags.InvokeMethod, null, obj, args );
				}
				else {
					// Records on the shared config singleton that BitLocker cannot be used, so
					// other code reading BackupConfig.Instance can see it.
					BackupConfig.Instance.BitLockerNotSupported = true;
					mLog.LogError( "EncryptionEngineAccess::GetStatus: EncryptionEngine.dll not found!" );
				}
			}
			catch( Exception ex ) {
				mLog.LogError( "EncryptionEngineAccess::GetStatus: Exception error=" + ex.Message );
			}
		}

		public bool EnableTpmProtector( String driveLetters ) {
			try {
				mLog.LogText( "EncryptionEngineAccess::EnableTpmProtector: driverLetters=" + driveLetters );

				Assembly bitLockAssembly = Assembly.LoadFile( Logging.GetAppPath( false ) + "\\EncryptionEngine.dll" );
				Type type = bitLockAssembly.GetType( "EncryptionEngine.BitLockerObject" );
				object obj = Activator.CreateInstance( type );
				// A null or non-bool result throws on the cast and is caught below, so the caller
				// gets false.
				return (bool)type.InvokeMember( "EnableTpmProtector",
				                                BindingFlags.InvokeMethod, null, obj, new object[] { driveLetters } );
			}
			catch( Exception ex ) {
				mLog.LogError( "EncryptionEngineAccess::EnableTpmProtector: Exception error=" + ex.Message );
			}
			return false;
		}

		public String GetWinHomeEncryptionKey(Char letter) {
			// Pro editions return an empty string without touching the engine, so only other
			// editions reach the reflective call.
			if( OSVersionInfo.IsWin7Pro || OSVersionInfo.IsWin8Pro || OSVersionInfo.IsWin10Pro || OSVersionInfo.IsWin11Pro )
				return string.Empty;

			try {
				Assembly bitLockAssembly = Assembly.LoadFile( Logging.GetAppPath( false ) + "\\EncryptionEngine.dll" );
				Type type = bitLockAssembly.GetType( "EncryptionEngine.BitLockerObject" );
				object obj = Activator.CreateInstance( type );
				// A null result passes the string cast and is returned as null, not as
				// string.Empty.
				return (String)type.InvokeMember( "GetWinHomeEncryptionKey", 
													BindingFlags.InvokeMethod, null, obj, new object[] { letter } );
			}
			catch( Exception ex ) {
				mLog.LogError( "EncryptionEngineAccess::GetWinHomeEncryptionKey: Exception error=" + ex.Message );
			}
			return string.Empty;
		}

		public bool EncryptBackupDeviceVolumes( String driveLetters, String encPass,
												String encNumPath, UInt32 encLevel, bool encAutoUnlock, bool synchronous ) {
			try {
				Assembly bitLockAssembly = Assembly.LoadFile( Logging.GetAppPath( false ) + "\\EncryptionEngine.dll" );
				Type type = bitLockAssembly.GetType( "EncryptionEngine.BitLockerObject" );
				object obj = Activator.CreateInstance( type );
				// The argument order must match the engine method's parameter list exactly,
				// because InvokeMember binds by position and type, with the pipe first.
				return (bool)type.InvokeMember( "EncryptBackupDeviceVolumes",
												BindingFlags.InvokeMethod,
												null, obj,
												new object[] { mServicePipe, driveLetters, encPass, encNumPath, 
																		encLevel, encAutoUnlock, synchronous } );
			}
			catch( Exception ex ) {
				mLog.LogError( "EncryptionEngineAccess::EncryptBackupDeviceVolumes: Exception error=" + ex.Message );
			}
			return false;
		}

		public bool LockBackupDeviceVolumes( String driveLetters ) {
			try {
				mLog.LogText( "EncryptionEngineAccess::LockBackupDeviceVolumes: driverLetters=" + driveLetters );

				Assembly bitLockAssembly = Assembly.LoadFile( Logging.GetAppPath( false ) + "\\EncryptionEngine.dll" );
				Type type = bitLockAssembly.GetType( "EncryptionEngine.BitLockerObject" );
				object obj = Activator.CreateInstance( type );
				return (bool)type.InvokeMember( "LockBackupDeviceVolumes", 
												BindingFlags.InvokeMethod, null, obj, 
												new object[] { driveLetters } );
			}
			catch( Exception ex ) {
				mLog.LogError( "EncryptionEngineAccess::LockBackupDeviceVolumes: Exception error=" + ex.Message );
			}
			return false;
		}

		public int UnlockBackupDeviceVolumes( String driveLetters, String password ) {
			try {
				mLog.LogText( "EncryptionEngineAccess::UnlockBackupDeviceVolumes: driverLetters=" + driveLetters );

				Assembly bitLockAssembly = Assembly.LoadFile( Logging.GetAppPath( false ) + "\\EncryptionEngine.dll" );
				Type type = bitLockAssembly.GetType( "EncryptionEngine.BitLockerObject" );
				object obj = Activator.CreateInstance( type );
				// The unboxing cast needs the engine to return an int. Anything else throws and
				// ends in the 0 fallback below.
				return (int)type.InvokeMember( "UnlockBackupDeviceVolumes", 
												BindingFlags.InvokeMethod, null, obj, 
												new object[] { driveLetters, password } );
			}
			catch( Exception ex ) {
				mLog.LogError( "EncryptionEngineAccess::UnlockBackupDeviceVolumes: Exception error=" + ex.Message );
			}
			// Returns 0 on error, non-zero otherwise (0x10000000 - Locked, 0x10000008 - User logged in and can change values)
			return 0;
		}

		public bool ToggleAutoUnlock( String driveLetters, bool autoUnlock ) {
			try {
				mLog.LogText( "EncryptionEngineAccess::ToggleAutoUnlock: driverLetters=" + driveLetters + ", autoUnlock=" + autoUnlock.ToString() );

				Assembly bitLockAssembly = Assembly.LoadFile( Logging.GetAppPath( false ) + "\\EncryptionEngine.dll" );
				Type type = bitLockAssembly.GetType( "EncryptionEngine.BitLockerObject" );
				object obj = Activator.CreateInstance( type );
				return (bool)type.InvokeMember( "ToggleAutoUnlock", 
												BindingFlags.InvokeMethod, null, obj, 
												new object[] { driveLetters, autoUnlock } );
			}
			catch( Exception ex ) {
				mLog.LogError( "EncryptionEngineAccess::ToggleAutoUnlock: Exception error=" + ex.Message );
			}
			return false;
		}

		public BackupConfig.BitLockerStatus	GetDeviceStatus( String driveLetters, ref String letterStatus, ref bool autoUnlock ) {
			try {
				// This array is wrapped in another object[] at the call, so the engine receives it
				// as one array parameter. Whatever the engine writes into args[1] is read back
				// afterwards as the updated letter status.
				Object[] args = { driveLetters, letterStatus };

				// Logs the autoUnlock value passed in, not the result, which is only computed
				// after the engine call.
				mLog.LogText( "EncryptionEngineAccess::GetDeviceStatus: driverLetters=" + driveLetters + ", autoUnlock=" + autoUnlock.ToString() );

				// Bit mask 0x01-0x08	Bit 0x01 = Device Encrypted (C:), Bit 0x02 = First Device Locked Status. Current values for a given drive letter is passed as the second array object (which is also returned)
				Assembly bitLockAssembly = Assembly.LoadFile( Logging.GetAppPath( false ) + "\\EncryptionEngine.dll" );
				Type type = bitLockAssembly.GetType( "EncryptionEngine.BitLockerObject" );
				object obj = Activator.CreateInstance( type );
				int	status = (int)type.InvokeMember( "GetDeviceStatus", 
														BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
														null, obj, new object[] { args } );

				// If the engine leaves args[1] null, ToString throws, and the method returns
				// NotAvailable with letterStatus unchanged.
				letterStatus = args[1].ToString();

				// Auto unlock is bit 0x04
				autoUnlock = (status & 0x000004) == 0x000004;
				// Removes the auto-unlock bit so the remaining value can match a case. For
				// example, a raw status of 5 sets autoUnlock to true and reduces to 1, which gives
				// EncryptedUnlocked.
				if( autoUnlock == true )
					status -= 0x0004;
				// Any value not listed, such as 3 after the bit is removed, skips every case and
				// reaches the NotAvailable fallback.
				switch( status ) {
					case -1:		// user has now lock control
						return BackupConfig.BitLockerStatus.NotAvailable;

					case 0:			// Is encrypted and view only (no control over lock status)
						return BackupConfig.BitLockerStatus.EncryptedLocked;

					case 1:			// User has control over lock status
						return BackupConfig.BitLockerStatus.EncryptedUnlocked;

					case 2:			// Encrypted with numeric passsword and manual unlock
						return BackupConfig.BitLockerStatus.EncryptedEncryptedNumeric;
				}
			}
			catch( Exception ex ) {
				mLog.LogError( "EncryptionEngineAccess::GetDeviceStatus: Exception error=" + ex.Message );
			}
			// Reached both on exceptions and on unmatched status values. By then letterStatus and
			// autoUnlock may already hold new values from this call.
			return BackupConfig.BitLockerStatus.NotAvailable;
		}

		public bool ChangePassword( String driveLetters, String newPassword ) {
			try {
				mLog.LogText( "EncryptionEngineAccess::EncryptBackupDeviceVolumes: driverLetters=" + driveLetters );

				Assembly bitLockAssembly = Assembly.LoadFile( Logging.GetAppPath( false ) + "\\EncryptionEngine.dll" );
				Type type = bitLockAssembly.GetType( "EncryptionEngine.BitLockerObject" );
				object obj = Activator.CreateInstance( type );
				// Like the other bool wrappers, this returns false both when the engine reports
				// failure and when loading or invoking throws, so callers cannot tell the two
				// apart.
				return (bool)type.InvokeMember( "ChangePassword",
												BindingFlags.InvokeMethod, null, obj, 
												new object[] { driveLetters, newPassword } );
			}
			catch( Exception ex ) {
				mLog.LogError( "EncryptionEngineAccess::ChangePassword: Exception error=" + ex.Message );
			}
			return false;
		}

		public bool CreateNumericPassword( String driveLetters, String path ) {
			try {
				mLog.LogText( "EncryptionEngineAccess::CreateNumericPassword: driverLetters=" + driveLetters + ", path=" + path );

				Assembly bitLockAssembly = Assembly.LoadFile( Logging.GetAppPath( false ) + "\\EncryptionEngine.dll" );
				Type type = bitLockAssembly.GetType( "EncryptionEngine.BitLockerObject" );
				object obj = Activator.CreateInstance( type );
				// The path is passed to the engine unchanged, and no check is made here that it
				// exists.
				return (bool)type.InvokeMember( "CreateNumericPassword", 
												BindingFlags.InvokeMethod, null, obj, 
												new object[] { driveLetters, path } );
			}
			catch( Exception ex ) {
				mLog.LogError( "EncryptionEngineAccess::CreateNumericPassword: Exception error=" + ex.Message );
			}
			return false;
		}
	}
}
