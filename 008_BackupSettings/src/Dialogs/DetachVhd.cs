using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupSettings.Resources;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Asks what to do with a VHD of the list: detach it, or delete it. ShowDialog is true when an
    /// action was chosen; mDeleteVhd tells which.
    /// </summary>
    public class DetachVhd : Window
    {
        public bool mDeleteVhd = false;

        public DetachVhd(string vhdPath, bool detachEnabled, bool deleteEnabled)
        {
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Title = global::Shared.SkinSettingsAccess.ProductName;

            Button btnDetach = new Button { Content = AppStrings.Vhd_Detach, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0), IsEnabled = detachEnabled, IsDefault = true };
            Button btnDelete = new Button { Content = AppStrings.Vhd_Delete, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0), IsEnabled = deleteEnabled };
            Button btnCancel = new Button { Content = "Cancel", MinWidth = 75, Margin = new Thickness(5, 0, 0, 0), IsCancel = true };
            btnDetach.Click += (s, e) => { mDeleteVhd = false; DialogResult = true; };
            btnDelete.Click += (s, e) => { mDeleteVhd = true; DialogResult = true; };

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(btnDetach);
            buttons.Children.Add(btnDelete);
            buttons.Children.Add(btnCancel);

            StackPanel panel = new StackPanel { Margin = new Thickness(15) };
            panel.Children.Add(new TextBlock { Text = vhdPath, TextWrapping = TextWrapping.Wrap, MaxWidth = 450, Margin = new Thickness(0, 0, 0, 15) });
            panel.Children.Add(buttons);
            Content = panel;
        }
    }
}
