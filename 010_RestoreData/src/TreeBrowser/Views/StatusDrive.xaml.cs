using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using BackupUtilities;
using RestoreData.Dialogs;
using RestoreData.Resources;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Status of a backup target drive node: its label, whether it is connected, its size, and
    /// the change of the BitLocker password of the backup drive.
    /// </summary>
    public partial class StatusDrive : UserControl
    {
        private string mNewPassword;

        public StatusDrive(string path)
        {
            InitializeComponent();
            tbDrive.Text = path ?? "(Drive Disconnected)";
            try
            {
                if (path == null)
                {
                    tbStatus.Text = "Disconnected";
                    return;
                }
                var drive = new Alphaleonis.Win32.Filesystem.DriveInfo(path);
                if (drive.IsReady)
                {
                    tbLabel.Text = drive.VolumeLabel;
                    tbStatus.Text = "Connected";
                    tbCapacity.Text = ((ulong)drive.TotalSize).ToFileSize(2);
                    tbFree.Text = ((ulong)drive.TotalFreeSpace).ToFileSize(2);
                }
                else
                {
                    tbStatus.Text = "Disconnected";
                }
            }
            catch (Exception ex)
            {
                tbStatus.Text = "Disconnected";
                MainWindow.Instance.mAppLog.LogError("StatusDrive: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Sends the new password of the backup drive to the service, which answers with
        /// EncryptChangePassword1 ("1" when the password was changed).
        /// </summary>
        private void ChangePasswordClick(object sender, RoutedEventArgs e)
        {
            ChangePasswordDialog dlg = new ChangePasswordDialog();
            if (dlg.ShowDialog() != true)
                return;
            mNewPassword = dlg.pbPassword.Password;
            PipeServer.MessageStruct messageStruct = default(PipeServer.MessageStruct);
            messageStruct.message = "/ENCPASS \"" + mNewPassword + "\"";
            messageStruct.id = PipeServer.MessageFlag.EncryptChangePassword;
            MainWindow.Instance.mAppLog.LogText("StatusDrive: SendMessage=EncryptChangePassword");
            MainWindow.Instance.mServicePipe.SendMessage(messageStruct);
        }

        /// <summary>
        /// The service's answer: a changed password replaces the one stored for the backup drive, if
        /// any, encrypted with the company name, as the settings program stores it.
        /// </summary>
        public void ChangePasswordCompleted(bool changed)
        {
            if (changed)
            {
                new PopupDialog(AppStrings.Encrypt_BitLocker, AppStrings.Encrypt_msgPasswordChanged, false).ShowDialog();
                var deviceList = new DeviceList(false, true, MainWindow.Instance.mAppLog);
                var company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                    typeof(AssemblyCompanyAttribute), false)).Company;
                if (deviceList.mBackupDevice.bitlockerString != string.Empty)
                    deviceList.UpdateDevice(deviceList.mBackupDevice.deviceSignature, "schedulestring",
                        AESThenHMAC.SimpleEncryptWithPassword(mNewPassword, company, null));
            }
            else
            {
                new PopupDialog(AppStrings.Encrypt_BitLocker, AppStrings.Encrypt_msgCommandFail, false).ShowDialog();
            }
        }
    }
}
