using System;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.Shared;
using BackupUtilities;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-reducetransfer.xaml
	/// When the source data does not fit the target, the user leaves out the temporary folders,
	/// the downloads or the recycle bin until the left-out total covers what is needed.
	/// </summary>
	public partial class CtrlReduceTransfer : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		/// <summary>
		/// The root of the Windows drive, e.g. "C:\", whose recycle bin is measured and emptied.
		/// </summary>
		public static string mBootDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
		public FlashingCaption mFlashingTextBinding = new FlashingCaption();
		/// <summary>
		/// Set once the left-out total differs from what the formatter planned with.
		/// </summary>
		public bool mSelectedTotalChanged = false;
		/// <summary>
		/// Keeps the recycle bin size current while the page is in use.
		/// </summary>
		public Timer mTrashCanTimer = new Timer(5000);

		public CtrlReduceTransfer()
		{
			InitializeComponent();
			ReduceTransferCaption.DataContext = mFlashingTextBinding;
			mTrashCanTimer.Elapsed += (s, e) => UpdateRecycleBinTotal();
			mTrashCanTimer.Start();
			UpdateRecycleBinTotal();
			UpdateDisplayTotals();
		}

		/// <summary>
		/// Shows the page again on an existing instance with the current totals.
		/// </summary>
		public void Init()
		{
			UpdateDisplayTotals();
			mMainWin.DisplayUiPage(UiPage.ReduceTransferPage);
		}

		/// <summary>
		/// The totals of the scan: what is left out so far and what must be left out.
		/// </summary>
		public void UpdateDisplayTotals()
		{
			var scan = ScanningForDataExclusion.Inst;
			tbSelectedTotal.Text = scan.mSelectedTotal.ToFileSize();
			tbExclusionTotal.Text = scan.mExclusionTotal.ToFileSize();
			tbRemoveTempTotal.Text = scan.mTempFolderTotal.ToFileSize();
			tbDownloadTotal.Text = scan.mDownloadSize.ToFileSize();
			mMainWin.btnNext.IsEnabled = scan.mSelectedTotal >= scan.mExclusionTotal;
		}

		/// <summary>
		/// The downloads can be left out only while the temporary folders are kept.
		/// </summary>
		public void ToggleDownloadFolder(bool enable)
		{
			chkDownloadFolder.IsEnabled = enable;
			if (!enable)
			{
				chkDownloadFolder.IsChecked = false;
			}
		}

		/// <summary>
		/// Next: the temporary folders chosen go into the exclusion list, and the partitions are
		/// planned again with the smaller total.
		/// </summary>
		public void ReduceTransferNextHandler()
		{
			try
			{
				if (chkRemoveTemp.IsChecked == true || chkDownloadFolder.IsChecked == true)
				{
					BackupConfig.Instance.CreateExclusionList(dirOnly: false);
				}
				mMainWin.LaunchFormatterScreen();
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("ReduceTransferNextHandler: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// A new target starts from nothing left out.
		/// </summary>
		public void ResetTreeSelections()
		{
			chkRemoveTemp.IsChecked = false;
			chkDownloadFolder.IsChecked = false;
			chkEmptyRecycleBin.IsChecked = false;
			ScanningForDataExclusion.Inst.mSelectedTotal = 0;
			mSelectedTotalChanged = false;
			BackupSettings.TreeBrowser.Controllers.DirectorySelectorController.mRootItemStatic = null;
			UpdateDisplayTotals();
		}

		/// <summary>
		/// Empties the recycle bin of the Windows drive when the user chose to, as the backup
		/// starts.
		/// </summary>
		public void EmptyTrashCan()
		{
			if (chkEmptyRecycleBin.IsChecked != true)
			{
				return;
			}
			int result = NativeMethods.SHEmptyRecycleBin(IntPtr.Zero, mBootDrive, NativeMethods.SHERB_NOCONFIRMATION | NativeMethods.SHERB_NOPROGRESSUI | NativeMethods.SHERB_NOSOUND);
			MainWindow.mAppLog.LogText("EmptyTrashCan: SHEmptyRecycleBin result=" + result);
		}

		private void UpdateRecycleBinTotal()
		{
			try
			{
				ulong size = Logging.GetPlatform() == Logging.Platform.WIN64
					? NativeMethods.InvokeSHQueryRecycleBin64(mBootDrive)
					: NativeMethods.InvokeSHQueryRecycleBin32(mBootDrive);
				Dispatcher.BeginInvoke(new Action(() =>
				{
					if (chkEmptyRecycleBin.IsChecked != true)
					{
						ScanningForDataExclusion.Inst.mRecycleBinTotal = size;
					}
					tbRecycleBinTotal.Text = size.ToFileSize();
				}));
			}
			catch (Exception ex)
			{
				mTrashCanTimer.Stop();
				MainWindow.mAppLog.LogError("UpdateRecycleBinTotal: Exception error=" + ex.Message);
			}
		}

		private void ChangeSelectedTotal(bool add, ulong size)
		{
			var scan = ScanningForDataExclusion.Inst;
			scan.mSelectedTotal = add ? scan.mSelectedTotal + size : (scan.mSelectedTotal > size ? scan.mSelectedTotal - size : 0);
			mSelectedTotalChanged = true;
			UpdateDisplayTotals();
		}

		private void chkRemoveTemp_Changed(object sender, RoutedEventArgs e)
		{
			ChangeSelectedTotal(chkRemoveTemp.IsChecked == true, ScanningForDataExclusion.Inst.mTempFolderTotal);
			ToggleDownloadFolder(chkRemoveTemp.IsChecked == false);
		}

		private void chkDownloadFolder_Changed(object sender, RoutedEventArgs e)
		{
			ChangeSelectedTotal(chkDownloadFolder.IsChecked == true, ScanningForDataExclusion.Inst.mDownloadSize);
		}

		private void chkEmptyRecycleBin_Changed(object sender, RoutedEventArgs e)
		{
			ChangeSelectedTotal(chkEmptyRecycleBin.IsChecked == true, ScanningForDataExclusion.Inst.mRecycleBinTotal);
		}
	}
}
