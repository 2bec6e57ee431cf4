using System;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.DataAccess;
using BackupSettings.Model;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-vhdrestore.xaml
	/// The VHD backups a restore can start from; the device chosen next is restored from it.
	/// </summary>
	public partial class CtrlVhdRestore : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

		public CtrlVhdRestore()
		{
			InitializeComponent();
			VhdRepository.Instance.LoadVhds();
			lvVhdView.DataContext = VhdRepository.Instance._vhds;
			mMainWin.btnNext.IsEnabled = lvVhdView.SelectedItem != null;
		}

		private void lvVhdView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			mMainWin.btnNext.IsEnabled = lvVhdView.SelectedItem != null;
		}

		/// <summary>
		/// The chosen VHD's device becomes the source, and the target to restore onto follows.
		/// </summary>
		public void VhdRestoreNextHandler()
		{
			try
			{
				Vhds vhd = lvVhdView.SelectedItem as Vhds;
				if (vhd == null)
				{
					return;
				}

				if (!string.IsNullOrEmpty(vhd.VhdDeviceSignature) && mMainWin.devices.mAllDeviceSigLookup.ContainsKey(vhd.VhdDeviceSignature))
				{
					mMainWin.devices.mSourceDevicePtr = mMainWin.devices.mAllDeviceSigLookup[vhd.VhdDeviceSignature];
					mMainWin.devices.mSourceDeviceSig = vhd.VhdDeviceSignature;
				}
				MainWindow.mAppLog.LogText("VhdRestoreNextHandler: Restore from " + vhd.VhdPath);
				mMainWin.DisplayUiPage(UiPage.BootTargetPage);
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("VhdRestoreNextHandler: Exception error=" + ex.Message);
			}
		}
	}
}
