/*
 * A modal message window that shows a header and message and reports the click through
 * DialogResult: true for Yes or OK, false for No or a Close without a click.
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
			// A failure to set the owner is ignored so the dialog still opens; the header-only
			// constructor has no such guard.
			try
			{
				Owner = Application.Current.MainWindow;
			}
			catch (Exception)
			{
			}
			InitializeComponent();
			DataContext = ((!yesNo) ? ((object)false) : ((object)true));
			// In OK-only mode the button takes column 3, where No would sit.
			Grid.SetColumn(btnYes, yesNo ? 2 : 3);
			btnYes.Content = (yesNo ? "Yes" : "OK");
			btnNo.Visibility = ((!yesNo) ? Visibility.Hidden : Visibility.Visible);
			tbHeader.Text = header;
			tbMessage.Text = caption;
		}

		public PopupDialog(string header)
		{
			Owner = Application.Current.MainWindow;
			InitializeComponent();
			DataContext = false;
			tbHeader.Text = header;
			Grid.SetColumn(btnYes, 3);
			btnYes.Content = "OK";
			btnNo.Visibility = Visibility.Hidden;
		}

		private void btnYes_Click(object sender, RoutedEventArgs e)
		{
			base.DialogResult = true;
			Close();
		}

		private void btnNo_Click(object sender, RoutedEventArgs e)
		{
			base.DialogResult = false;
			Close();
		}
	}
}
