using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Modeless "please wait" window: a message and a running progress bar, shown with Show() while
    /// the service works, and closed by the caller when the reply comes.
    /// </summary>
    public class MessageWindow : Window
    {
        public MessageWindow(string message)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Title = global::Shared.SkinSettingsAccess.ProductName;

            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 400, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 16, MinWidth = 250 });
            Content = new Border { BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, Child = panel };
        }
    }
}
