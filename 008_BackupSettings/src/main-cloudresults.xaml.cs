/*
 * Shows the split of scanned data and details of the target device. The constructor binds the
 * flashing caption and shows the selected total and the rest of the source total. UpdateDeviceInfo
 * copies the main window's current device into the image, model, capacity and used-space fields.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.DataAccess;

using BackupSettings.Resources;
using BackupUtilities;
using System.Windows.Threading;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-cloudresults.xaml
	/// </summary>
	public partial class CtrlCloudResults : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		private static BackupConfig mBackupConfig = BackupConfig.Instance;
		public FlashingCaption mFlashingTextBinding = new FlashingCaption();

		public CtrlCloudResults()
		{
			InitializeComponent();
			CloudCaption.DataContext = mFlashingTextBinding;
			tbCloudTotal.Text = ExtensionMethods.ToFileSize(Shared.ScanningForDataExclusion.Inst.mSelectedTotal);
			tbSystemTotal.Text = ExtensionMethods.ToFileSize(Shared.ScanningForDataExclusion.Inst.mSourceDataTotal - Shared.ScanningForDataExclusion.Inst.mSelectedTotal);
		}

		public void UpdateDeviceInfo()
		{
			imgTarget.DataContext = mMainWin.mDevice;
			tbModel.Text = mMainWin.mDevice.DeviceModel;
			tbCapacity.Text = mMainWin.mDevice.DeviceCapacityStr;
			// Used space is counted in 512-byte units, so 2048 gives 1,048,576 bytes before
			// formatting.
			tbUsedSpace.Text = ExtensionMethods.ToFileSize(mMainWin.mDevice.DeviceUsedSpace * 512ul);
		}
	}
}
