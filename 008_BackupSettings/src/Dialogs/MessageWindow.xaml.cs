using System.Windows;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Modeless "please wait" window: a message and a running progress bar, shown with Show() while
    /// the service works, and closed by the caller when the reply comes.
    /// </summary>
    public partial class MessageWindow : Window
    {
        public MessageWindow(string message)
        {
            InitializeComponent();
            Title = global::Shared.SkinSettingsAccess.ProductName;
            tbMessage.Text = message;
        }
    }
}
