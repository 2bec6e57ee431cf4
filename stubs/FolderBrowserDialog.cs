// Stands in for the FolderBrowser library (FolderBrowser.FolderBrowserDialog and its
// BrowserViewModel), a folder picker window that is not served as a package. It hands on to the
// WinForms folder dialog. Only the members BackupSettings uses are here.
using System;
using System.Windows;
using System.Windows.Interop;

namespace FolderBrowser
{
    public static class BrowserViewModel
    {
        /// <summary>
        /// The smallest capacity (bytes) the folder's drive must hold, set by the dialog that asked for it.
        /// </summary>
        public static ulong _MinCapacity = 0;
    }

    public class FolderBrowserDialog
    {
        private readonly bool mShowFormat;
        private readonly Func<bool, char, string> mFormatCallback;

        public Window Owner { get; set; }
        public string DisplayFolder { get; set; }
        public bool IsEnabled { get; set; } = true;

        public FolderBrowserDialog(bool showFormat)
        {
            mShowFormat = showFormat;
        }

        /// <summary>
        /// A browser that asks for a drive with at least requestedBytes, and that can have the
        /// chosen folder's drive formatted through formatCallback(readOnly, driveLetter):
        /// readOnly gives the drive's name, otherwise the drive is formatted.
        /// </summary>
        public FolderBrowserDialog(bool showFormat, ulong requestedBytes, Func<bool, char, string> formatCallback)
        {
            mShowFormat = showFormat;
            mFormatCallback = formatCallback;
            BrowserViewModel._MinCapacity = requestedBytes;
        }

        public bool? ShowDialog()
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.ShowNewFolderButton = true;
                if (!String.IsNullOrEmpty(DisplayFolder))
                    dialog.SelectedPath = DisplayFolder;

                System.Windows.Forms.DialogResult result;
                if (Owner != null)
                {
                    System.Windows.Forms.NativeWindow owner = new System.Windows.Forms.NativeWindow();
                    owner.AssignHandle(new WindowInteropHelper(Owner).Handle);
                    result = dialog.ShowDialog(owner);
                    owner.ReleaseHandle();
                }
                else
                {
                    result = dialog.ShowDialog();
                }

                if (result != System.Windows.Forms.DialogResult.OK || String.IsNullOrEmpty(dialog.SelectedPath))
                    return false;

                DisplayFolder = dialog.SelectedPath;

                // The browser's format button: a local drive goes to the format callback, which
                // asks the user itself.
                if (mShowFormat && mFormatCallback != null && DisplayFolder.Length > 1 && DisplayFolder[1] == ':')
                {
                    if (!String.IsNullOrEmpty(mFormatCallback(false, Char.ToUpper(DisplayFolder[0]))))
                        IsEnabled = false;
                }
                return true;
            }
        }
    }
}
