using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Shared;

namespace LicenseAgreement.Dialogs
{
    /// <summary>
    /// Message box of the licence agreement: a header and a message with OK, or Yes and No.
    /// </summary>
    public partial class PopupDialog : Window
    {
        /// <summary>
        /// With yesNo the dialog answers true for Yes and false for No; otherwise it shows OK.
        /// With contactSupport the support address of the skin follows the message (the messages
        /// it is used with end in "contact support").
        /// </summary>
        public PopupDialog(string header, string caption, bool yesNo, bool contactSupport)
        {
            // No owner while the main window has not been shown yet
            try
            {
                Owner = Application.Current.MainWindow;
            }
            catch (Exception) { }
            InitializeComponent();
            tbHeader.Text = header;
            tbMessage.Text = caption;
            btnYes.Content = yesNo ? "Yes" : "OK";
            // A lone OK takes the place of No
            Grid.SetColumn(btnYes, yesNo ? 1 : 2);
            btnNo.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            if (contactSupport)
            {
                string support = SkinSettingsAccess.resourceMap.ContainsKey("StringAppSupport") ? SkinSettingsAccess.resourceMap["StringAppSupport"] : string.Empty;
                linkSupport.Inlines.Add(support);
                linkSupport.NavigateUri = new Uri(support, UriKind.RelativeOrAbsolute);
                tbSupport.Visibility = Visibility.Visible;
            }
        }

        public PopupDialog(string header, string caption, bool yesNo) : this(header, caption, yesNo, false)
        {
        }

        public PopupDialog(string header, string caption) : this(header, caption, false, false)
        {
        }

        private void linkSupport_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
