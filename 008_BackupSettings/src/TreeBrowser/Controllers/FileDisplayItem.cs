/*
 * Wraps one file's FileInfo with two bindable nullable flags, IsChecked for the checkbox and
 * IsEnabled for graying its text, both starting false. Each setter stores the value and raises
 * PropertyChanged only when it differs from the stored one.
 */
using Alphaleonis.Win32.Filesystem;
using System.ComponentModel;

namespace BackupSettings.TreeBrowser.Controllers
{
    public class FileDisplayItem : INotifyPropertyChanged
    {
        // info - never change
        public FileInfo Info { get; set; }


        // used by  checkbox
        public bool? IsChecked
        {
            get => mIsChecked;

            set
            {
                // For nullable values null equals null, so repeating null raises nothing, while
                // going from false to null counts as a change.
                if (value == mIsChecked)
                    return;

                mIsChecked = value;

                OnPropertyChanged(nameof(IsChecked));
            }
        }

        private bool? mIsChecked = false;


        // used for graying out when the user checks an enclosing filder
        public bool? IsEnabled
        {
            get => mIsEnabled;

            set
            {
                if (value == mIsEnabled)
                    return;

                mIsEnabled = value;

                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        private bool? mIsEnabled = false;


        // helper
        void OnPropertyChanged (string prop)
        {
            // The null-conditional call skips raising when nothing has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        public event PropertyChangedEventHandler PropertyChanged;

    }//class
}//ns
