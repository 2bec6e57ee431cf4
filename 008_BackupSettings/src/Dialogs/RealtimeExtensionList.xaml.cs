/*
 * A modal editor for the list of file extensions used in real-time protection. It shows the
 * extension tree control next to a text box for typing an extension. PromptUserForExtensions
 * copies the list file to a temporary file before showing the dialog. If the user accepts with
 * changes, the copy is deleted. Otherwise the copy is moved back over the list, which undoes any
 * edits. Extensions typed in the box become patterns: "docx" is added or removed as "*.docx".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BackupUtilities;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.Controls;

namespace BackupSettings.Dialogs
{
	public partial class RealtimeExtensionList : Window
	{
        private Popup_ExtensionList mExtTree;
        private static MainWindow mMainWin = System.Windows.Application.Current.MainWindow as MainWindow;

		public RealtimeExtensionList()
		{
			this.InitializeComponent();
            // The tree control is created in code and placed at row 1, column 1 of ExtGrid. Focus
            // then goes to the text box so the user can type at once.
            mExtTree = new Popup_ExtensionList();
            Grid.SetRow(mExtTree, 1);
            Grid.SetColumn(mExtTree, 1);
            ExtGrid.Children.Add(mExtTree);
            FocusManager.SetFocusedElement(this, tbxExt);
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Window MainWin = Application.Current.MainWindow;

            // Centres the dialog over the main window. With the main window at Left 100 and width
            // 800, a 400-wide dialog gets Left 300.
            this.Left = MainWin.Left + (MainWin.Width - this.ActualWidth) / 2;
            this.Top = MainWin.Top + (MainWin.Height - this.ActualHeight) / 2;
        }

        // Return TRUE = changes were made and accepted, FALSE = nothing to update
        public Boolean PromptUserForExtensions()
        {
            // If the list file is missing but a copy from an earlier run remains, the list is
            // first restored from that copy.
            if (!File.Exists(Logging.GetCdpExtensionListPath()) && File.Exists(Logging.GetCdpExtensionListTempPath()))
            {
                File.Copy(Logging.GetCdpExtensionListTempPath(), Logging.GetCdpExtensionListPath());
            }

            // The old copy is deleted and replaced with a fresh snapshot of the current list,
            // which is used for rollback.
            File.Delete(Logging.GetCdpExtensionListTempPath());
            File.Copy(Logging.GetCdpExtensionListPath(), Logging.GetCdpExtensionListTempPath());

            // Accepting with changes keeps the edited list and drops the snapshot.
            if (ShowDialog().GetValueOrDefault())
            {
                File.Delete(Logging.GetCdpExtensionListTempPath());
                return true;
            }
            // user cancelled or nothing changed
            else
            {
                // Cancel, or OK with no change, replaces the list with the snapshot, undoing any
                // edits made while the dialog was open.
                if(File.Exists(Logging.GetCdpExtensionListTempPath()))
                {
                    File.Delete(Logging.GetCdpExtensionListPath());
                    File.Move(Logging.GetCdpExtensionListTempPath(), Logging.GetCdpExtensionListPath());
                }

                return false;
            }
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        private void Ok_ClickHandler(object sender, System.Windows.RoutedEventArgs e)
        {
            // Changes are flushed only when the static WasChangeMade flag is set. Otherwise the
            // dialog returns false, and the caller treats that as nothing to update.
            if (Popup_ExtensionList.WasChangeMade)
            {
                mExtTree.FlushSelectionChanges();
                this.DialogResult = true;
            }
            else
            {
                this.DialogResult = false;
            }

        }

        private void Cancel_ClickHandler(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Add_ClickHandler(object sender, System.Windows.RoutedEventArgs e)
        {
            mExtTree.AddExtension("*." + tbxExt.Text);
            tbxExt.Text = string.Empty;
            FocusManager.SetFocusedElement(this, tbxExt);
        }

        private void Remove_ClickHandler(object sender, System.Windows.RoutedEventArgs e)
        {
            mExtTree.RemoveExtension("*." + tbxExt.Text);
            tbxExt.Text = string.Empty;
            FocusManager.SetFocusedElement(this, tbxExt);
        }

        private void tbxExt_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // This assumes the invalid character was the last one typed, so it removes the final
            // character, puts the caret at the end and beeps. Setting Text raises this handler
            // again with the shortened text.
            if (tbxExt.Text.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                tbxExt.Text = tbxExt.Text.Substring(0, tbxExt.Text.Length - 1);
                tbxExt.Select(tbxExt.Text.Length, 0);
                System.Console.Beep();
            }

            // Add and Remove are enabled only when the box holds some text.
            if (tbxExt.Text == "")
            {
                btnAdd.IsEnabled = false;
                btnRemove.IsEnabled = false;
            }
            else
            {
                btnAdd.IsEnabled = true;
                btnRemove.IsEnabled = true;
            }
        }
	}
}
