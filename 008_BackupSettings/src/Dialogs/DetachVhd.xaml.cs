using System.Windows;
using BackupSettings.Resources;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Asks what to do with a VHD of the list: detach it, or delete it. ShowDialog is true when an
    /// action was chosen; mDeleteVhd tells which.
    /// </summary>
    public partial class DetachVhd : Window
    {
        public bool mDeleteVhd = false;

        public DetachVhd(string vhdPath, bool detachEnabled, bool deleteEnabled)
        {
            InitializeComponent();
            Title = global::Shared.SkinSettingsAccess.ProductName;
            tbVhdPath.Text = vhdPath;
            btnDetach.Content = AppStrings.Vhd_Detach;
            btnDetach.IsEnabled = detachEnabled;
            btnDelete.Content = AppStrings.Vhd_Delete;
            btnDelete.IsEnabled = deleteEnabled;
        }

        private void btnDetach_Click(object sender, RoutedEventArgs e)
        {
            mDeleteVhd = false;
            DialogResult = true;
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            mDeleteVhd = true;
            DialogResult = true;
        }
    }
}
