/*
 * Shows a modal message box with either Yes/No buttons or a single OK button. It returns true from
 * ShowDialog for Yes or OK and false for No, and applies an alternate button style under one skin
 * setting.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BackupOptions
{
    /// <summary>
    /// Interaction logic for PopupDialog.xaml
    /// </summary>
    public partial class PopupDialog : Window
    {
        public PopupDialog(string header, string caption, bool yesNo)
        {
            try
            {
                // A failure to set the owner is swallowed, so the dialog can still be shown
                // without one.
                Owner = Application.Current.MainWindow;
            }
            catch (Exception) { }
            InitializeComponent();
            if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware && Shared.SkinSettingsAccess.IsPelbedorUi)
            {
                btnYes.Style = FindResource("PELBEDORButtonStyle") as Style;
                btnNo.Style = FindResource("PELBEDORButtonStyle") as Style;
            }
            // Yes/No mode moves Yes to column 2 beside a visible No. OK mode puts the single
            // button in column 3 and hides No.
            this.DataContext = yesNo ? true : false;
            Grid.SetColumn(btnYes, yesNo ? 2 : 3);
            btnYes.Content = yesNo ? "Yes" : "OK";
            btnNo.Visibility = yesNo ? Visibility.Visible : Visibility.Hidden;
            tbHeader.Text = header;
            tbMessage.Text = caption;
        }

        /// <summary>
        /// Header and message with a single OK button.
        /// </summary>
        public PopupDialog(string header, string caption) : this(header, caption, false)
        {
        }

        /// <summary>
        /// Builds a header-only OK dialog. The message text is left as the XAML defines it.
        /// </summary>
        public PopupDialog(string header)
        {
            Owner = Application.Current.MainWindow;
            InitializeComponent();
            this.DataContext = false;
            if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware && Shared.SkinSettingsAccess.IsPelbedorUi)
            {
                btnYes.Style = FindResource("PELBEDORButtonStyle") as Style;
            }
            tbHeader.Text = header;
            Grid.SetColumn(btnYes, 3);
            btnYes.Content = "OK";
            btnNo.Visibility = Visibility.Hidden;
        }

        // Handles events
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a modal window. The explicit Close also covers a dialog
            // that was shown without ShowDialog.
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
