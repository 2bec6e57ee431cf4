/*
 * Holds change-notifying objects for WPF bindings: two holders for a caption's text, and one
 * shared settings object with window flags and a font choice. Each setter raises PropertyChanged
 * with the property's name. Most setters skip the event when the value is unchanged, but
 * FlashingCaption.FlashingText and IsDoneButton raise it on every set. The constructor picks
 * FontType once from the current culture. IsIsoFolderAvailable checks the disk on each read.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using System.ComponentModel;
using BackupSettings.Properties;
using BackupUtilities;

namespace BackupSettings
{
    /// <summary>
    /// Raises PropertyChanged on every set, even when the same text is assigned again.
    /// </summary>
    public class FlashingCaption : INotifyPropertyChanged
    {
        public string _FlashingText = String.Empty;

        public string FlashingText
        {
            get { return _FlashingText; }

            set
            {
                _FlashingText = value;
                OnPropertyChanged("FlashingText");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Same as FlashingCaption, except that assigning the current text again raises no event.
    /// </summary>
    public class FlashingProgressCaption : INotifyPropertyChanged
    {
        public string _FlashingText = String.Empty;

        public string FlashingText
        {
            get { return _FlashingText; }

            set
            {
                if (_FlashingText != value)
                {
                    _FlashingText = value;
                    OnPropertyChanged("FlashingText");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    [ValueConversion(typeof(Boolean), typeof(Visibility))]
    public class MainWindowBindingSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every instance writes to the same WaitSetup log.
        /// </summary>
        public static Logging mLog = new Logging(Logging.LogFile.WaitSetup);

        private static MainWindowBindingSettings Inst = null;
        /// <summary>
        /// Builds the shared object on first read. The public constructor can still create other,
        /// separate instances.
        /// </summary>
        public static MainWindowBindingSettings Instance
        {
            get
            {
                if (Inst == null)
                {
                    Inst = new MainWindowBindingSettings();
                }
                return Inst;
            }
        }

        /// <summary>
        /// Only this flag starts true. The other flags start false.
        /// </summary>
        private bool _pauseDisplayed = true;
        private bool _noVhdPresent = false;
        private bool _isFormattingStarted = false;
        private bool _isIsoFolderAvailable = false;
        /// <summary>
        /// -1 matches none of the DoneButtonType values, which run from 0 to 3.
        /// </summary>
        private int _isDoneButton = -1;

        public enum DoneButtonType
        {
            Next = 0,
            Center = 1,
            CenterCancel = 2,
            WithBack = 3
        }

        /// <summary>
        /// The font is chosen from the culture's LCID. en-US (1033) gets 2 (Tahoma) on Windows XP
        /// and 0 (Segoe UI) elsewhere. ja-JP (1041) gets 1 (Meiryo). Any other culture, such as
        /// en-GB (2057), gets 0.
        /// </summary>
        public MainWindowBindingSettings()
        {
            switch (CultureInfo.CurrentCulture.LCID)
            {
                case 1033:
                    if (OSVersionInfo.IsWinXp32or64)
                    {
                        this.FontType = 2;
                        mLog.LogText("MainWindowBindingSettings: English font setting for WinXP -> Tahoma");
                    }
                    else
                    {
                        this.FontType = 0;
                        mLog.LogText("MainWindowBindingSettings: English font setting for non-WinXP -> Segoe UI");
                    }
                    break;
                case 1041:
                    this.FontType = 1;
                    mLog.LogText("MainWindowBindingSettings: Japanese font setting -> Meiryo");
                    break;
                default:
                    this.FontType = 0;
                    mLog.LogText("MainWindowBindingSettings: Default font setting -> Segoe UI");
                    break;
            }
        }

        /// <summary>
        /// Plain auto-property with no PropertyChanged event, so a later change does not update the
        /// bindings.
        /// </summary>
        public int FontType
        {
            get;
            set;
        }

        public bool NoVhdsPresent
        {
            get
            {
                return _noVhdPresent;
            }
            set
            {
                if (_noVhdPresent != value)
                {
                    _noVhdPresent = value;
                    OnPropertyChanged("NoVhdsPresent");
                }
            }
        }
        public bool IsFormattingStarted
        {
            get
            {
                return _isFormattingStarted;
            }
            set
            {
                if (_isFormattingStarted != value)
                {
                    _isFormattingStarted = value;
                    OnPropertyChanged("IsFormattingStarted");
                }
            }
        }
        public bool PauseDisplayed
        {
            get
            {
                return _pauseDisplayed;
            }
            set
            {
                if (_pauseDisplayed != value)
                {
                    _pauseDisplayed = value;
                    OnPropertyChanged("PauseDisplayed");
                }
            }
        }
        /// <summary>
        /// The getter ignores any value that was set and recomputes the result from the disk on
        /// each read. It also overwrites the stored field, so the setter compares against the last
        /// computed value.
        /// </summary>
        public bool IsIsoFolderAvailable
        {
            get
            {
                _isIsoFolderAvailable = false;
                string strLoc = Logging.GetWinPeIsoPath();
                // An empty path counts as unavailable and is never passed to Directory.Exists.
                if (strLoc != String.Empty && Alphaleonis.Win32.Filesystem.Directory.Exists(strLoc))
                {
                    _isIsoFolderAvailable = true;
                }
                return _isIsoFolderAvailable;
            }
            set
            {
                if (_isIsoFolderAvailable != value)
                {
                    _isIsoFolderAvailable = value;
                    OnPropertyChanged("IsIsoFolderAvailable");
                }
            }
        }
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public int IsDoneButton
        {
            get
            {
                return _isDoneButton; 
            }
            set
            {
                _isDoneButton = value;
                OnPropertyChanged("IsDoneButton");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
