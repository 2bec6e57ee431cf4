using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.Resources;
using BackupUtilities;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-backupinprogress.xaml
	/// The page shown while the service runs a backup: totals from the scan, file and byte
	/// progress from the progress pipe, and the pause button.
	/// </summary>
	public partial class CtrlBackupInProgress : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		public FlashingCaption mFlashingTextBinding = new FlashingCaption();
		public FlashingProgressCaption mFlashingTextProgress = new FlashingProgressCaption();

		/// <summary>
		/// ulong.MaxValue until the scan reports the totals.
		/// </summary>
		public ulong mFileTotal = 0xFFFFFFFFFFFFFFFF;
		public ulong mFolderTotal = 0;
		/// <summary>
		/// The bytes the run will copy; the progress bar runs from 0 to this.
		/// </summary>
		public ulong mUsedCapacity = 0;

		public CtrlBackupInProgress()
		{
			InitializeComponent();
			InProgressCaption.DataContext = mFlashingTextBinding;
			ProgressCaption.DataContext = mFlashingTextProgress;
		}

		/// <summary>
		/// The Next button shows Cancel on this page: closing the window asks to cancel the run.
		/// </summary>
		public void InProgressNextHandler()
		{
			mMainWin.Close();
		}

		/// <summary>
		/// The scan totals, sent by the service as "files folders bytes", or as "/T files folders
		/// bytes" when an incremental run reads them from its queue.
		/// </summary>
		public void SetBackupDisplayFileAndByteTotals(string totals, Guid jobGuid)
		{
			try
			{
				string[] parts = totals.Replace("/T ", string.Empty).Trim().Split(' ');
				mFileTotal = Convert.ToUInt64(parts[0]);
				mFolderTotal = Convert.ToUInt64(parts[1]);
				mUsedCapacity = Convert.ToUInt64(parts[2]);
				MainWindow.mAppLog.LogText("SetBackupDisplayFileAndByteTotals: Job=" + jobGuid + " totals=" + totals);

				Dispatcher.BeginInvoke(new Action(() =>
				{
					tbTab6FileTotal.Text = string.Format("{0:#,##0}", mFileTotal);
					tbTab6ByteTotal.Text = mUsedCapacity.ToFileSize();
					pbTab6TransferProgress.Maximum = mUsedCapacity == 0 ? 1 : mUsedCapacity;
				}));
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("SetBackupDisplayFileAndByteTotals: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// A system backup copies the used space of the source device, which is known before any
		/// scan: it becomes the byte total.
		/// </summary>
		public void SetFullBackupCapacityInfo()
		{
			try
			{
				Dispatcher.Invoke(new Action(() =>
				{
					if (MainWindow.mJobs.mCurrentJob == null || !MainWindow.mJobs.mCurrentJob.IsSystemBackup || mMainWin.devices.mSourceDevicePtr == null)
					{
						return;
					}

					mUsedCapacity = mMainWin.devices.mSourceDevicePtr.DeviceUsedSpace * 512ul;
					tbTab6ByteTotal.Text = mUsedCapacity.ToFileSize();
					pbTab6TransferProgress.Maximum = mUsedCapacity == 0 ? 1 : mUsedCapacity;
				}));
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("SetFullBackupCapacityInfo: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// A ProgressStruct from the progress pipe: the file being copied and the running totals.
		/// </summary>
		public void ProgressMessageReceived(byte[] message)
		{
			try
			{
				int size = Marshal.SizeOf(typeof(PipeServer.ProgressStruct));
				if (message.Length < size)
				{
					return;
				}
				IntPtr ptr = Marshal.AllocHGlobal(size);
				Marshal.Copy(message, 0, ptr, size);
				PipeServer.ProgressStruct ps = (PipeServer.ProgressStruct)Marshal.PtrToStructure(ptr, typeof(PipeServer.ProgressStruct));
				Marshal.FreeHGlobal(ptr);

				Dispatcher.BeginInvoke(new Action(() =>
				{
					ulong bytes = ps.bytesBackedup;
					int percent = mUsedCapacity == 0 ? 0 : (int)Math.Min(100, bytes * 100 / mUsedCapacity);
					tbTab6FileNames.Text = ps.filename;
					tbTab6FileCurrent.Text = string.Format("{0:#,##0}", ps.filesBackedup);
					tbTab6ByteCurrent.Text = bytes.ToFileSize();
					tbTab6TotalPercent.Text = percent + "%";
					pbTab6TransferProgress.Value = Math.Min(bytes, mUsedCapacity);
					mMainWin.TaskbarItemInfo.ProgressValue = percent / 100.0;
				}));
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("ProgressMessageReceived: Exception error=" + ex.Message);
			}
		}

		public void UpdateProgressForShadowCopy()
		{
			SetStage(AppStrings.Page5_tbShadowCopy);
		}

		public void UpdateProgressForRegistryBackup()
		{
			SetStage(AppStrings.Page5_tbRegBackup);
		}

		public void UpdateProgressForPurgingVersions()
		{
			SetStage(AppStrings.Page6_tbPurgeVersions);
		}

		private void SetStage(string text)
		{
			Dispatcher.BeginInvoke(new Action(() => mFlashingTextProgress.FlashingText = text));
		}

		/// <summary>
		/// Pause and Resume of the running backup.
		/// </summary>
		private void btnTab5Pause_Click(object sender, RoutedEventArgs e)
		{
			bool pause = MainWindowBindingSettings.Instance.PauseDisplayed;
			var message = new PipeServer.MessageStruct { id = pause ? PipeServer.MessageFlag.PauseBackup : PipeServer.MessageFlag.ResumeBackup };
			MainWindow.mServicePipe.SendMessage(message);
			MainWindow.mAppLog.LogText("btnTab5Pause_Click: SendMessage=" + message.id);
			MainWindowBindingSettings.Instance.PauseDisplayed = !pause;
		}
	}
}
