/*
 * Dispatches each byte message arriving from the service pipe to the window's pages, keyed on the
 * flag in the first byte. Most replies are first decoded into a PipeServer.MessageStruct by
 * GetServerMessage and read as text markers such as "/REBOOT" or digit codes. UI work is
 * marshalled onto the WPF dispatcher: synchronous Invoke where later steps need its result,
 * BeginInvoke where they do not. Some handlers answer through mServicePipe, such as the format
 * result and the backup launch command. Pages such as mFormatterPage, mBootTargetPage and mDevice
 * are shared fields that the handlers read and replace.
 */
using Shared;
using BackupSettings.DataAccess;
using BackupSettings.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using BackupUtilities;
using BackupSettings.Dialogs;
using BackupSettings.DataAccess;
using BackupSettings.Resources;
using System.Windows.Threading;
using System.CodeDom.Compiler;
using System.Linq.Expressions;
using System.ComponentModel.Design;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Ink;
using Microsoft.Win32.SafeHandles;


namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Called with one raw pipe message whose first byte is a PipeServer.MessageFlag. It opens
		/// with two separate flag checks and then two if/else chains, the second starting at
		/// DeviceChange. An empty or null array makes the first index throw, and the outer catch
		/// logs it.
		/// </summary>
		public void MessageReceived(byte[] message)
		{
			try
			{
				// Each progress update has its own try, so a failed update is logged with its
				// message kind and the later checks still run.
				if (message[0] == (byte)PipeServer.MessageFlag.ProgressUpdate)
				{
					try
					{
						mFormatterPage.UpdateProgress(message);
					}
					catch (Exception ex)
					{
						mAppLog.LogText("MessageReceived: ProgessUpdate message exeption error=" + ex.Message);
					}
				}
				if (message[0] == (byte)PipeServer.MessageFlag.EncryptProgress)
				{
					try
					{
						mFormatterPage.UpdateEncryptionProgress(message);
					}
					catch (Exception ex)
					{
						mAppLog.LogText("MessageReceived: EncryptProgress message exeption error=" + ex.Message);
					}
				}
				if (message[0] == (byte)PipeServer.MessageFlag.InstallRdDriverDone)
				{
					mAppLog.LogText("MessageReceived=RemovableMediaDriverDone");
					// BeginInvoke returns at once, so the decoded struct is captured by the lambda
					// and read later on the UI thread.
					PipeServer.MessageStruct ms = GetServerMessage(message);
					Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
					{
						if (ms.message.IndexOf("/REBOOT") != -1)
						{
							MessageBox.Show(Application.Current.MainWindow, AppStrings.FlashBoot_RebootRequired, SkinSettingsAccess.ProductName, MessageBoxButton.OK);
						}
						if (mDevice.IsVhdDevice)
						{
							mVhdManagerPage.VhdInitialized(false);
						}
						else
						{
							mBootTargetPage.DriverInstalled();
						}
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.FormatDriveAtClient)
				{
					mAppLog.LogText("MessageReceived=FormatDriveAtClient");
					// A format request arrives as a ProgressStruct rather than a MessageStruct, so
					// the message must be at least that struct's size to copy.
					int size = Marshal.SizeOf(typeof(PipeServer.ProgressStruct));
					IntPtr ptr = Marshal.AllocHGlobal(size);
					Marshal.Copy(message, 0, ptr, size);
					PipeServer.ProgressStruct ps = (PipeServer.ProgressStruct)Marshal.PtrToStructure(ptr, typeof(PipeServer.ProgressStruct));
					Marshal.FreeHGlobal(ptr);
					// Invoke blocks the pipe thread until the user finishes with the format
					// dialog, so the reply below is sent before the next message is handled.
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
					{
						PipeServer.MessageStruct ms = new PipeServer.MessageStruct();
						try
						{
							this.WindowState = WindowState.Minimized;
							MessageBox.Show(AppStrings.Errors_FormatterFailed, SkinSettingsAccess.ProductName);
							// The reply defaults to /CANCEL and becomes /OK only when
							// SHFormatDrive returns none of its error, cancel or no-format codes.
							ms.message = "/CANCEL";
							// The character at index 3 of filename is read as a drive letter and
							// turned into a zero-based drive number, so 'D' gives 3.
							var retValue = NativeMethods.SHFormatDrive(new WindowInteropHelper(this).Handle, ps.filename[3] - (uint)'A', NativeMethods.SHFormatFlags.SHFMT_ID_DEFAULT, 1);
							if (retValue < uint.MaxValue - 2)
							{
								ms.message = "/OK";
							}
						}
						catch (Exception ex)
						{
							mAppLog.LogText("MessageReceived: FormatDriveAtClient message exeption error=" + ex.Message);
						}
						finally
						{
							// The finally block always sends CloseFormatProgress and restores the
							// window, whether the format succeeded, was cancelled or threw.
							ms.id = PipeServer.MessageFlag.CloseFormatProgress;
							mServicePipe.SendMessage(ms);
							this.WindowState = WindowState.Normal;
						}
					}));
				}
				if (message[0] == (byte)PipeServer.MessageFlag.DeviceChange)
				{
					mAppLog.LogText("MessageReceived=DeviceChange");
					// Background priority lets pending UI work finish before the device list is
					// rebuilt.
					Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
					{
						if (TabItemFullSystem != null && TabItemFullSystem.IsSelected)
							mFullSystemSchedulerPage.Initialize();

						// The reload only goes on when the VHD manager, destination or on-connect
						// tab is selected, or a job browser is open.
						if (!(TabItemVhdManager.IsSelected || TabItem3Destination.IsSelected || Dialogs.BackupJobBrowser.mInst != null || TabItem8OnConnect.IsSelected))
							return;
						// int.MaxValue marks "no selection", and the remembered signature is used
						// later to restore the choice if that device still exists.
						int selectedIndex = int.MaxValue;
						string selectSig = string.Empty;
						try
						{
							if (mBootTargetPage.listView1.SelectedItem != null)
							{
								selectedIndex = mBootTargetPage.listView1.SelectedIndex;
								selectSig = (mBootTargetPage.listView1.SelectedItem as Model.Devices).DeviceSignature;
							}
						}
						catch (Exception ex)
						{
							mAppLog.LogText("MessageReceived: DeviceChange get selected device section exeption error=" + ex.Message);
							return;
						}
						try
						{
							BackupJobRepository.Instance.LoadBackupJobs();
						}
						catch (Exception ex)
						{
							mAppLog.LogText("MessageReceived: DeviceChange LoadBackupJobs exeption error=" + ex.Message);
							return;
						}
						Dictionary<string, Devices> oldSig = null;
						try
						{
							// Signatures from before the reload are copied, so newly attached
							// devices can be found by comparing against this snapshot.
							oldSig = new Dictionary<string, Devices>(devices.mDeviceSigLookup);
							devices._devices.Clear();
							devices._devices = devices.LoadDevices(mBootTargetPage.mIsFlashDriveList, false, mBootTargetPage.mIsCurrentDriveSource);
							devices.ConvertJobItemsFromStringsToLetters();
							// mDevice becomes the first device in the new list that is valid and
							// has the BootableDevice status bit set. If none has, it keeps its old
							// value.
							foreach (Devices device in devices._devices)
							{
								if ((device.ConnectionStatus & (uint)PipeServer.DeviceStatus.BootableDevice) == (uint)PipeServer.DeviceStatus.BootableDevice && device.IsValid)
								{
									mDevice = device;
									break;
								}
							}
						}
						catch (Exception ex)
						{
							mAppLog.LogText("MessageReceived: DeviceChange LoadDevices exeption error=" + ex.Message);
						}

						if (mLaunchOptionsPage != null)
						{
							Devices device = null;
							try
							{
								// VHD system backups look up the VHD host's signature and other
								// jobs the target's. A missing key throws, and the catch falls
								// back to mDevice.
								device = (mJobs.mCurrentJob.IsVhdSystemBackup ? devices.mAllDeviceSigLookup[mJobs.mCurrentJob.VhdHost] : devices.mAllDeviceSigLookup[mJobs.mCurrentJob.TargetSignature]);
							}
							catch (Exception ex)
							{
								device = mDevice;
								mAppLog.LogText("MessageReceived: DeviceChange UpdateDeviceConnectStatus exeption error=" + ex.Message);
							}
							mLaunchOptionsPage.UpdateDeviceConnectStatus(device != null && device.IsDeviceConnected);
						}
						if (TabItemVhdManager.IsSelected)
							return;

						int newIndex = int.MaxValue;
						try
						{
							// newIndex ends as the last position whose signature was absent
							// before. With old {A, B} and new list [A, C, B] it is 1. If oldSig
							// stayed null because loading failed, ContainsKey throws and the
							// handler returns.
							for (int x = 0; x < devices._devices.Count; x++)
							{
								if (!oldSig.ContainsKey(devices._devices[x].DeviceSignature))
									newIndex = x;
							}
						}
						catch (Exception ex)
						{
							mAppLog.LogText("MessageReceived: DeviceChange LoadDevices exeption error=" + ex.Message);
							return;
						}

						try
						{
							// Clearing DataContext first makes the list view rebind even if the
							// same list instance is assigned again. The detail labels are then
							// reset to the no-device state.
							mBootTargetPage.listView1.DataContext = null;
							mBootTargetPage.listView1.DataContext = devices._devices;
							mBootTargetPage.lblPage2TargetInterface.Text = "";
							mBootTargetPage.lblPage2Model.Text = AppStrings.Page2_tbNoDevSel;
							mBootTargetPage.lblPage2Capacity.Text = "";
							mBootTargetPage.lblPage2UsedSpace.Text = "";
							mBootTargetPage.lblPage2Letters.Text = "";
						}
						catch (Exception ex)
						{
							mAppLog.LogText("MessageReceived: DeviceChange set UI exeption error=" + ex.Message);
							return;
						}

						if (devices.mConnectedCount > 0)
						{
							try
							{
								// A remembered selection whose signature disappeared in the reload
								// is dropped, so it cannot win below.
								if (!devices.mDeviceSigLookup.ContainsKey(selectSig))
								{
									selectedIndex = int.MaxValue;
									selectSig = string.Empty;
								}
								int indexToSelect = int.MaxValue;
								// The order of choice is: the previous selection when the current
								// drive is the source, then a newly attached device, then the
								// page's own default index.
								if (mBootTargetPage.mIsCurrentDriveSource && selectedIndex != int.MaxValue && devices.mDeviceSigLookup.ContainsKey(selectSig))
								{
									indexToSelect = selectedIndex;
								}
								else if (newIndex != int.MaxValue)
								{
									indexToSelect = newIndex;
								}
								else
								{
									indexToSelect = mBootTargetPage.GetSelectedDeviceIndex(false);
								}
								TargetDeviceSelector selector = new TargetDeviceSelector(indexToSelect);
								// Selection is deferred by a one-shot 300 ms timer. Keeping the
								// timer in the page's field holds a reference to it until it
								// fires.
								mBootTargetPage.mDeviceSelectorTimer = new System.Threading.Timer(selector.SelectTarget, null, 300, Timeout.Infinite);
							}
							catch (Exception ex)
							{
								mAppLog.LogText("MessageReceived: DeviceChange select target device section exeption error=" + ex.Message);
								return;
							}
						}
						try
						{
							if (Dialogs.BackupJobBrowser.mInst != null)
							{
								Dialogs.BackupJobBrowser.mInst.BrowserUpdateDriveList();
							}
						}
						catch (Exception ex)
						{
							mAppLog.LogError("MessageReceived: DeviceChange BrowserUpdateDriveList exeption error=" + ex.Message);
						}
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.GetBitlockerStatusDone)
				{
					mAppLog.LogText("MessageReceived=EncryptGetDeviceStatusDone");
					PipeServer.MessageStruct ms = GetServerMessage(message);
					// The status code is the text before the first space, and the character at
					// index 2 flags a secondary password, so "3 1" gives status 3 and true. Text
					// with no space makes Substring throw, and the outer catch logs it.
					var bitlockerStatus = (BackupUtilities.BackupConfig.BitLockerStatus)Convert.ToInt32(ms.message.Substring(0, ms.message.IndexOf(" ")));

					bool secondaryHasPassword = ms.message.Substring(2, 1) == "1";
					mEncryptionPage?.UpdateDeviceSettings(bitlockerStatus, secondaryHasPassword);
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.LockVolumeDone)
				{
					mAppLog.LogText("MessageReceived=EncryptLockVolumesDone");
					PipeServer.MessageStruct ms = GetServerMessage(message);
					// The same one-character status parsing is used by the lock, unlock,
					// change-password and auto-unlock replies, so "0..." gives 0. A non-digit
					// throws FormatException to the outer catch.
					var status = Convert.ToUInt32(ms.message.Substring(0, 1));
					mEncryptionPage?.LockVolumes(status);
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.UnlockVolumeDone)
				{
					mAppLog.LogText("MessageReceived=EncryptUnlockVolumesDone");
					PipeServer.MessageStruct ms = GetServerMessage(message);
					var status = Convert.ToUInt32(ms.message.Substring(0, 1));
					mEncryptionPage?.UnlockVolumes(status);
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.ChangeVolumePasswordDone)
				{
					mAppLog.LogText("MessageReceived=EncryptChangePasswordDone");

					PipeServer.MessageStruct ms = GetServerMessage(message);
					var status = Convert.ToUInt32(ms.message.Substring(0, 1));
					mEncryptionPage?.ChangePassword(status);
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.SetVolumeAutoUnlockDone)
				{
					mAppLog.LogText("MessageReceived=EncryptToggleAutoUnlockDone");
					PipeServer.MessageStruct ms = GetServerMessage(message);
					var status = Convert.ToUInt32(ms.message.Substring(0, 1));
					mEncryptionPage?.AutoUnlockStatus(status);
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.UpdateVHDStatus)
				{
					PipeServer.MessageStruct ms = GetServerMessage(message);
					// Only the exact text "1" counts as true. Whichever VHD or on-connect tab is
					// selected refreshes at SystemIdle priority.
					var status = (ms.message == "1" ? true : false);
					mAppLog.LogText("MessageReceived=UpdateVhdStatusDone");
					Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new ThreadStart(() =>
					{
						if (TabItemVhdManager != null && TabItemVhdManager.IsSelected)
						{
							mVhdManagerPage.LoadVhdList();
						}
						else if (TabItemVhdRestore != null && TabItemVhdRestore.IsSelected)
						{
							ThreadedLoadVhdRestoreList.LoadVhdRestoreListCallback(null, null);
						}
						else if (TabItem8OnConnect != null && TabItem8OnConnect.IsSelected)
						{
							mLaunchOptionsPage.UpdateVhdHostStatus(status);
						}
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.SysWinPeModeDone)
				{
					PipeServer.MessageStruct ms = GetServerMessage(message);
					mAppLog.LogText("MessageReceived=IsBootingSafeModeDone");
					var status = (ms.message == "1" ? true : false);
					Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new ThreadStart(() =>
					{
						if (TabItem8OnConnect != null && TabItem8OnConnect.IsSelected)
						{
							mLaunchOptionsPage.UpdateSafeModeStatus(status);
						}
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.CreateVHDDone)
				{
					mAppLog.LogText("MessageReceived=CreateVhdDone");
					PipeServer.MessageStruct ms = GetServerMessage(message);
					// Send priority with Invoke runs this ahead of other queued UI work and blocks
					// until it is done.
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(() =>
					{
						if (ms.message.IndexOf("/StatusOK") != -1)
						{
							mVhdManagerPage.VhdInitialized(false);
						}
						else
						{
							// Scheduled runs close the application on failure instead of showing a
							// dialog. Interactive runs show a capacity or generic error text, then
							// call VhdInitialized with true.
							if (ArgsIsScheduledBackup)
							{
								CloseApp();
							}
							else
							{
								string title = SkinSettingsAccess.ProductName;
								string text = ms.message.IndexOf("/StatusHostCapacity") != -1 ? "VHD host capacity limit has been reached.\n\nPlease edit the backup job schedule for more information." : "Error creating VHD";
								Dialogs.PopupDialog pd = new Dialogs.PopupDialog(title, text);
								pd.ShowDialog();
								mVhdManagerPage.VhdInitialized(true);
							}
						}
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.AttachVHDDone)
				{
					mAppLog.LogText("MessageReceived=AttachVhdDone");
					Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new ThreadStart(() =>
					{
						if (TabItemVhdRestore != null && TabItemVhdRestore.IsSelected)
						{
							ThreadedLoadVhdRestoreList.LoadVhdRestoreListCallback(null, null);
						}
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.IsDataVaultCreatedDone)
				{
					mAppLog.LogText("MessageReceived=IsDataVaultCreatedDone");
					PipeServer.MessageStruct ms = GetServerMessage(message);
					// The first character of the text decides the flag, and '1' means the vault
					// exists.
					bool isCreated = ms.message[0] == '1';
					// If the page is not built yet, the handler waits once for 500 ms. If it is
					// still null, the result is dropped.
					if (mSysDataBackupPage == null)
					{
						Thread.Sleep(500);
					}
					if (mSysDataBackupPage != null)
					{
						mSysDataBackupPage.SetDefaultOption(isCreated);
					}
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.DefaultPartitionsDone)
				{
					// "/NEWSIG" means the target's signature changed, so a fresh DeviceList is
					// read. mCurrentDevice is updated only when it reports a non-empty signature.
					if (GetServerMessage(message).message.IndexOf("/NEWSIG") != -1)
					{
						BackupUtilities.DeviceList deviceList = new BackupUtilities.DeviceList(true, mAppLog);
						mAppLog.LogText("MessageReceived: Target signature changed: " + deviceList.mDstSignature);
						if (deviceList.mDstSignature != string.Empty)
						{
							mCurrentDevice = deviceList.mDstSignature;
						}
					}
					mAppLog.LogText("MessageReceived=DefaultPartitionsDone");
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(() =>
					{
						// Clears any wait cursor set while partitioning ran, then refreshes either
						// the VHD page or the formatter's partition display.
						Mouse.OverrideCursor = null;
						if (TabItemVhdManager.IsSelected)
						{
							if (mDevice != null)
							{
								mDevice.ConnectionStatus = (uint)PipeServer.DeviceStatus.Formatted;
							}
							mVhdManagerPage.InitializeVhdPage();
						}
						else
						{
							mFormatterPage.SetPartitionDisplay();
						}
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.WaitingForBackup)
				{
					mAppLog.LogText("MessageReceived=WaitingForBackup");
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
					{
						mFormatterPage?.ResetTargetFormatter();
						if (mSysDataBackupPage != null)
						{
							mSysDataBackupPage.mNewStatusNeeded = true;
						}
						DisplayUiPage(UiPage.BackupInProgressPage);
					}));
					PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
					msg.id = PipeServer.MessageFlag.LaunchBackup;
					// The launch command is built up as "/GUID <guid> /SYS " plus optional parts,
					// for example "/GUID g /SYS  /shutdown /TASK". Each dispatcher step is a
					// synchronous Invoke, so every part is appended before the message is sent.
					msg.message = "/GUID " + mJobs.mCurrentJobGuid.ToString() + " /SYS ";
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(() =>
					{
						if (mDevice.IsVhdDevice)
						{
							if (mDevice.DeviceModel != null)
							{
								// For a VHD target with a known model, the model is written to the
								// backup device's entry, and mDevice takes that entry's signature
								// before the path is added.
								BackupUtilities.DeviceList deviceList = new BackupUtilities.DeviceList(false, mAppLog);
								deviceList.UpdateDevice(deviceList.mBackupDevice.deviceSignature, "model", mDevice.DeviceModel);
								mDevice.DeviceSignature = deviceList.mBackupDevice.deviceSignature;
							}
							msg.message += "/VHD \"" + CtrlVhdManager.mVhdPath + "\"";
						}
					}));
					if (mJobs.mCurrentJob.IsShutdownOnComplete)
					{
						msg.message += " /shutdown";
					}
					if (ArgsIsScheduledBackup)
					{
						msg.message += " /TASK";
					}
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(() =>
					{					
						// "/VAULT" is added only with executive-software config, when the vault
						// option is selected and the page reports no existing vault. A null page
						// adds nothing.
						if ((mBackupConfig.ConfigExecutiveSoftware) && (mSysDataBackupPage?.IsDataVaultSelected ?? false))
						{
							if (!(mSysDataBackupPage?.mDataVaultExists ?? true))
							{
								msg.message += " /VAULT";
							}
						}
					}));
					mFullBackup = 0;
					mServicePipe.SendMessage(msg);
					mAppLog.LogText("SendMessage=LaunchBackup");

					// close pop up window asking to open files window for some file systems
					if (mJobs.mCurrentJob.IsSystemBackup)
					{
						// Any running popup-closing thread is stopped before a new one starts with
						// 8000, so only one runs at a time.
						CloseAutoPlay.StopClosePopupThread();
						CloseAutoPlay.StartClosePopupThread(8000);
					}
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.ScanningProgress)
				{
					mAppLog.LogText("MessageReceived=ScanningProcessDone");
					Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new ThreadStart(() =>
					{
						// The text is decoded on the dispatcher at ApplicationIdle priority. The
						// totals update then runs on a new thread, so the dispatcher thread is not
						// held by it.
						PipeServer.MessageStruct ms = GetServerMessage(message);
						Thread scanningProgress = new Thread(() =>
						{
							mBackupInProgressPage.SetBackupDisplayFileAndByteTotals(ms.message, mJobs.mCurrentJobGuid);
						});
						scanningProgress.Start();
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.BackupRestoreReadyToStart)
				{
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
					{
						if (mBackupInProgressPage != null)
						{
							// Both the ready-to-start and service-ready replies only enable the
							// pause button, and only if the in-progress page exists.
							mBackupInProgressPage.btnTab5Pause.IsEnabled = true;
						}
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.ServiceIsReady)
				{
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
					{
						if (mBackupInProgressPage != null)
						{
							mBackupInProgressPage.btnTab5Pause.IsEnabled = true;
						}
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.ProgressForShadowCopy)
				{
					// These three progress kinds call the in-progress page directly on the pipe
					// thread. A null page throws to the outer catch.
					mBackupInProgressPage.UpdateProgressForShadowCopy();
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.ProgressForRegistryBackup)
				{
					mBackupInProgressPage.UpdateProgressForRegistryBackup();
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.ProgressForPurgingVersions)
				{
					mBackupInProgressPage.UpdateProgressForPurgingVersions();
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.BackupComplete)
				{
					mAppLog.LogText("MessageReceived=BackupComplete");
					BackupUtilities.BackupConfig.Instance.IsInitialBackupCompleted = true;
					string error = string.Empty;
					// GetErrorMessage returns true for any text containing "error" in any case.
					// Only the exact lowercase text "partition error" is mapped to the localized
					// string.
					if (GetErrorMessage(message, out error))
					{
						Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
						{
							if (error == "partition error")
							{
								error = AppStrings.Errors_PartitionError;
							}
							if (!string.IsNullOrEmpty(error))
							{
								Mouse.OverrideCursor = Cursors.Arrow;
								new Dialogs.PopupDialog(SkinSettingsAccess.ProductName, error).ShowDialog();
								// NoClosePrompt is set before Close so the window closes after the
								// error popup without asking again.
								NoClosePrompt = true;
								Close();
							}
						}));
					}

					bool resultsAlreadyDisplayed = false;
					// The results tab state is read synchronously on the UI thread. If results are
					// already shown, the repeated completion message is ignored.
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(() =>
					{
						if (TabItem7Results.IsSelected)
						{
							resultsAlreadyDisplayed = true;
						}
					}));

					if (resultsAlreadyDisplayed)
					{
						return;
					}

					if (mBackupInProgressPage == null)
					{
						mAppLog.LogText("MessageReceived=BackupComplete -> Rejected");
						return;
					}
					if (!mJobs.mCurrentJob.IsInitialBackupComplete)
					{
						mJobs.mCurrentJob.IsInitialBackupComplete = true;
					}
					// The raw completion bytes are stored in mPageManagerMessage before switching
					// to the results page.
					mPageManagerMessage = message;
					DisplayUiPage(UiPage.BackupResultsPage);
					// Under a WinPE config, mShutdownStatus is set after the results page is
					// shown.
					if (mBackupConfig.ConfigWinPE)
					{
						mShutdownStatus = true;
					}
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.FlashGetDeviceName)
				{
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
					{
						mAppLog.LogText("MessageReceived=FlashDriveActivated");
						CtrlBootTarget.CopyPeToFlash copyPeToFlash = new CtrlBootTarget.CopyPeToFlash(this, mBootTargetPage);
						// Copying WinPE files is started by a one-shot 300 ms timer kept in the
						// boot target page's field.
						mBootTargetPage.mPeToFlashTimer = new System.Threading.Timer(copyPeToFlash.CopyWinPeFiles, null, 300, Timeout.Infinite);
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.FormatVhdHostDone)
				{
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
					{
						mAppLog.LogText("MessageReceived=VhdHostFormatted");
						mVhdManagerPage.VhdHostFormatDone();
					}));
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.UpdateParentWindow)
				{
					mAppLog.LogText("MessageReceived=UpdateUIForNextBackupItem");
					// The reply is a DebugLogMessage with no text set.
					PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
					msg.id = PipeServer.MessageFlag.DebugLogMessage;
					mServicePipe.SendMessage(msg);
					mAppLog.LogText("SendMessage=UpdateUIForNextBackupItem");
				}
				else if (message[0] == (byte)PipeServer.MessageFlag.ToggleSafeModeDone)
				{
					mAppLog.LogText("MessageReceived=ToggleSafeModeDone");
					PipeServer.MessageStruct ms = GetServerMessage(message);
					var status = Convert.ToUInt32(ms.message.Substring(0, 1));
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
					{
						// Status 0 means success here, so it is shown as enabled safe mode along
						// with a notice that takes effect after reboot. Any other code shows a
						// failure popup.
						mLaunchOptionsPage.UpdateSafeModeStatus(status == 0 ? true:false);
						if(status == 0)
							new Dialogs.PopupDialog(SkinSettingsAccess.ProductName, "Command succeeded.\r\nSafe Mode access will be changed after the next reboot.").ShowDialog();
						else
							new Dialogs.PopupDialog(SkinSettingsAccess.ProductName, "Command failed.").ShowDialog();

					}));
				}
			}
			catch(Exception ex)
			{
				mAppLog.LogError("MessageReceived: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// Decodes the bytes like GetServerMessage and also returns the text through error. The
		/// result is true when the lowercased text contains "error", so "Partition Error" gives
		/// true.
		/// </summary>
		private bool GetErrorMessage(byte[] message, out string error)
		{
			int size = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
			IntPtr ptr = Marshal.AllocHGlobal(size);
			Marshal.Copy(message, 0, ptr, size);
			PipeServer.MessageStruct ms = (PipeServer.MessageStruct)Marshal.PtrToStructure(ptr, typeof(PipeServer.MessageStruct));
			Marshal.FreeHGlobal(ptr);
			error = ms.message;
			return error.ToLower().Contains("error");
		}

		/// <summary>
		/// Copies the first Marshal.SizeOf(MessageStruct) bytes into unmanaged memory and marshals
		/// them into the struct, then frees that memory. The message must be at least that long.
		/// </summary>
		private PipeServer.MessageStruct GetServerMessage(byte[] message)
		{
			int size = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
			IntPtr ptr = Marshal.AllocHGlobal(size);
			Marshal.Copy(message, 0, ptr, size);
			PipeServer.MessageStruct ms = (PipeServer.MessageStruct)Marshal.PtrToStructure(ptr, typeof(PipeServer.MessageStruct));
			Marshal.FreeHGlobal(ptr);
			return ms;
		}
	}
}
