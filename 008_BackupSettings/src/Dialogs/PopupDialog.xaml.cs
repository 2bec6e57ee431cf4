using System;
using System.Windows;
using System.Windows.Controls;
using BackupUtilities;
using BackupSettings.Resources;
using Shared;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Message box of the wizard: a header, a message, and OK or Yes/No. ShowDialog is true for
    /// OK and Yes. It may also be shown modeless (Show), then a button just closes it.
    /// </summary>
    public partial class PopupDialog : Window
    {
        public PopupDialog(string header, string text, bool yesNo)
        {
            // The main window owns the dialog once it is up; before that (or when the dialog is
            // made from another window's thread) it opens without an owner.
            try
            {
                Window mainWin = Application.Current?.MainWindow;
                if (mainWin != null && mainWin != this && mainWin.IsLoaded && mainWin.CheckAccess())
                {
                    Owner = mainWin;
                }
                else
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
            }
            catch (Exception) { }

            InitializeComponent();
            if (BackupConfig.Instance.ConfigCloningSoftware && SkinSettingsAccess.IsPelbedorUi)
            {
                btnYes.Style = FindResource("PELBEDORButtonStyle") as Style;
                btnNo.Style = FindResource("PELBEDORButtonStyle") as Style;
            }
            // A lone OK button takes the No button's place at the right.
            Grid.SetColumn(btnYes, yesNo ? 1 : 2);
            btnYes.Content = yesNo ? "Yes" : AppStrings.Button_OK;
            btnNo.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            tbHeader.Text = header;
            tbMessage.Text = text;
            Title = header;
        }

        /// <summary>Header and message with a single OK button.</summary>
        public PopupDialog(string header, string text) : this(header, text, false)
        {
        }

        /// <summary>Header only, with a single OK button; the caller fills tbMessage.</summary>
        public PopupDialog(string header) : this(header, string.Empty, false)
        {
        }

        private void CloseWith(bool result)
        {
            // DialogResult can only be set on a modal window.
            try
            {
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            CloseWith(true);
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            CloseWith(false);
        }
    }
}
