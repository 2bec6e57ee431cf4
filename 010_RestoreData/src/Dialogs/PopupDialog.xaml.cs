/*
 * A borderless modal message box owned by the main window. The first constructor sets the header
 * and message and picks the button layout: OK alone, OK/Cancel, or relabelled Yes/No. The second
 * sets only the header. Either button closes the dialog and sets the DialogResult that the caller
 * reads.
 */
using System.Windows;
using System.Windows.Controls;
using RestoreData.Resources;

using MessageBox     = System.Windows.MessageBox;
using MessageButtons = System.Windows.MessageBoxButton;
using MessageType    = System.Windows.MessageBoxImage;

namespace  RestoreData.Dialogs
{
    public partial class PopupDialog : Window
    {
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        public PopupDialog(string header, string caption, bool okCancel, bool yesNo = false )
        {
            this.Owner = Application.Current.MainWindow;

            InitializeComponent();

            if (okCancel == false)
            {
                // With Cancel hidden, OK is stretched across three grid columns to take over the
                // row.
                Grid.SetColumnSpan(btnOk, 3);
                btnCancel.Visibility = Visibility.Hidden;
            }
            if (yesNo == true)
            {
                // yesNo only relabels the buttons with localized text, so passing it with okCancel
                // false shows a lone "Yes".
                btnOk.Content = AppStrings.Button_Yes;
                btnCancel.Content = AppStrings.Button_No;
            }

            tbHeader.Text = header;
            tbMessage.Text = caption;
        }

        /// <summary>
        /// Header-only form: the message text and both buttons keep whatever the XAML defines.
        /// </summary>
        public PopupDialog(string header)
        {
            this.Owner = Application.Current.MainWindow;

            InitializeComponent();

            tbHeader.Text = header;
         }
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // True means OK or Yes was chosen; btnNo_Click yields false for Cancel or No.
            this.DialogResult = true;
            this.Close();
        }
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        private void Window_MouseMove(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Allows Dragging of Borderless Window
            this.DragMove();
        }
    }
}
