/*
 * A view model for one storage device, built from hex and "1"/"0" strings by CreateDevice.
 * DeviceType is a bit-flag enum, and most Is… properties test one flag in it. IsDeviceBootable and
 * IsFullSystemDevice can also set or clear the bootable bit. DeviceLetters is a character string
 * that the drive-letter helpers filter in different ways for lists, enumeration and display.
 * Change notification is raised only for IsDeviceSelected, IsDeviceConnected and
 * IsDeviceProtected. IDataErrorInfo checks DeviceId and DeviceInterface for missing text.
 */
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using RestoreData.Resources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace  RestoreData.Model
{ 
    public  class Devices : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Returns a device with no fields set: the plain string properties are null, so the
        /// drive-letter members and IsGptDevice throw until they are assigned.
        /// </summary>
        public static Devices CreateNewDevice()
        {
            var device = new Devices();
            return device;
        }
        public static Devices CreateDevice(string devId, string altId, 
                                           string devSig, string devModel, string devLetters, 
                                           string devCapacity, string devCapacityStr, 
                                           string  devBytesPerSector,
                                           string ScheduleString, string WriteCache,
                                           string  devUsedSpace, string devInterface, 
                                           string  devType, string devConnected, 
                                           string  devProtected, string devAutoLaunch, 
                                           string  devDriverInstalled, string devSource, string devTarget)
        {
            // Numeric arguments are parsed as hexadecimal, so "1A" becomes 26, and non-hex text
            // throws FormatException. Assignments go through the property setters, so an empty
            // model, capacity string or interface is replaced by its unidentified text.
            var device = new Devices()
            {
                DeviceId       = devId,
                AlternateId    = altId,
                DeviceSignature = devSig,
                DeviceModel     = BackupUtil.CleanupDeviceString(ref devModel),
                DeviceLetters   = devLetters,
                DeviceCapacity  = Convert.ToUInt64(devCapacity, 16),
                DeviceCapacityStr = devCapacityStr,
                DeviceBytesPerSector = Convert.ToUInt32(devBytesPerSector, 16),
                ScheduleString  = ScheduleString,
                WriteCache      = Convert.ToUInt32(WriteCache, 16),
                DeviceUsedSpace = Convert.ToUInt64(devUsedSpace,16),
                DeviceInterface = devInterface,
                DeviceType      = (DeviceInterfaces) Convert.ToUInt32(devType,16),
                ConnectionStatus = Convert.ToUInt32(devConnected,16)
            };

            // Only bit 0 of the status decides connection: "3" means connected, "2" does not.
            device.IsDeviceConnected = ((device.ConnectionStatus & 0x00000001) == 0x00000001);
            // Only the exact string "1" counts as true; "true", " 1" or null all give false.
            device.IsDeviceProtected = (devProtected == "1") ? true : false;
            device.DeviceAutoLaunch  = (devAutoLaunch == "1") ? true : false;
            device.IsDriverInstalled  = (devDriverInstalled == "1") ? true : false;
            device.DeviceSource   = (devSource == "1") ? true : false;
            device.DeviceTarget   = (devTarget == "1") ? true : false;
            device.IsDeviceSelected = false;

            return device;
        }

        /// <summary>
        /// Protected, so outside code creates instances through the two factory methods.
        /// </summary>
        protected Devices() : base()
        {
            ;
        }

        private bool       _selectedItem;
        /// <summary>
        /// Raises PropertyChanged only on an actual change, so setting the same value again does
        /// not refresh bindings.
        /// </summary>
        public bool IsDeviceSelected
        {
            get { return _selectedItem; }
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    OnPropertyChanged("IsDeviceSelected");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copying the delegate is not needed here because the check and Invoke use the same field;
        /// with no subscribers, nothing is raised.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        #region Properties

        public string DeviceId
        {
            get;
            set;
        }

        public string AlternateId
        {
            get;
            set;
        }
        public string DeviceSignature
        {
            get;
            set;
        }
        private string _deviceModel = string.Empty;
        public string DeviceModel
        {
            get
            {
                return _deviceModel;
            }
            set
            {
                // Only an exact empty string is replaced; null is stored as null.
                if (value == string.Empty)
                    _deviceModel = AppStrings.Misc_DeviceUnidentified;
                else
                    _deviceModel = value;
            }
        }
        public string DeviceLetters
        {
            get;
            set;
        }
        public UInt64 DeviceCapacity
        {
            get;
            set;
        }

        private string _deviceCapacityStr = string.Empty;
        public string DeviceCapacityStr
        {
            get { return _deviceCapacityStr; }
            set
            {
                // The same empty-to-unidentified rule as DeviceModel, using the application-level
                // unidentified text.
                if (value == string.Empty)
                    _deviceCapacityStr = AppStrings.App_Unidentified;
                else
                    _deviceCapacityStr = value;
            }
        }

        public string HostInterface
        {
            get;
            set;
        }

        public string ScheduleString
        {
            get;
            set;
        }
        public UInt32 WriteCache
        {
            get;
            set;
        }
        public UInt32 DeviceBytesPerSector
        {
            get;
            set;
        }

        public UInt64 DeviceUsedSpace
        {
            get;
            set;
        }

        private string _deviceInterface = string.Empty;
        public string DeviceInterface
        {
            get { return _deviceInterface;}
            set
            {
                if (value == string.Empty)
                    _deviceInterface = AppStrings.App_Unidentified;
                else
                    _deviceInterface = value;
            }
        }

        public bool DeviceAutoLaunch
        {
            get;
            set;
        }

        public bool IsDriverInstalled
        {
            get;
            set;
        }

        public DeviceInterfaces DeviceType
        {
            get;
            set;
        }
        public UInt32 ConnectionStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Keys are lowercase and compared case-sensitively in GetValidationError, so only the
        /// exact names "deviceid" and "interface" are validated.
        /// </summary>
        private static readonly string[] ValidatedProperties = { "deviceid", "interface"};
        #endregion


        #region Methods

        #region DriveLetter Methods
        public IList<DirectoryInfo> GetDriveLetterList()
        {
            // Drops only spaces, giving one root directory per character: "CD " yields C:\ and
            // D:\.
            return DeviceLetters.Where(x=>x != ' ').Select(x => new DirectoryInfo(x + ":\\")).ToList();
        }
        public IEnumerable GetDriveLetters()
        {
            foreach (char character in DeviceLetters)
            {
                // Inside the switch, continue applies to the foreach loop, so '\0' and space are
                // skipped. Each letter is yielded as a boxed char through the non-generic
                // IEnumerable.
                switch (character)
                {
                    case '\0':
                        continue;

                    case ' ':
                        continue;
                }
                yield return character;
            }
        }

        public IEnumerable GetPartitionLetters()
        {
            // Unlike GetDriveLetters, this drops only '\0' and keeps spaces.
            for (int i = 0; i < DeviceLetters.Length; i++)
            {
                if (DeviceLetters[i] != '\0')
                    yield return DeviceLetters[i];
            }
        }

        #endregion
        #endregion

        // ------------- Device Attributes
        public bool IsDeviceConnected
        {
            get { return _isDeviceConnected; }
            set
            {
                if (_isDeviceConnected == value)
                    return;

                _isDeviceConnected = value;
                OnPropertyChanged(("IsDeviceConnected"));
            }
        }

        public bool IsDeviceProtected
        {
            get { return _isDeviceProtected; }
            set
            {
                if (_isDeviceProtected == value)
                    return;

                _isDeviceProtected = value;
                OnPropertyChanged(("IsDeviceProtected"));
            }
        }

        private bool _isDeviceConnected;
        private bool _isDeviceProtected;

        public bool IsRemovableMedia
        {
            get
            {
                // Each flag test is true only when every bit of the flag is set in DeviceType.
                bool removableMedia = (((DeviceType & DeviceInterfaces.RemovableMedia) == DeviceInterfaces.RemovableMedia));
                return removableMedia;
            }
        }

        public bool IsVhdDevice
        {
            get
            {
                bool vhdDevice = (((DeviceType & DeviceInterfaces.IsVhdDevice) == DeviceInterfaces.IsVhdDevice));
                return vhdDevice;
            }
        }

        public bool IsSataDevice
        {
            get
            {
                bool isSata = (((DeviceType & DeviceInterfaces.IsSataDevice) == DeviceInterfaces.IsSataDevice));
                return isSata;
            }
        }

        public bool IsUsbDevice
        {
            get
            {
                bool isUsb = (((DeviceType & DeviceInterfaces.IsUsbDevice) == DeviceInterfaces.IsUsbDevice));
                return isUsb;
            }
        }

        public bool IsSdDevice
        {
            get
            {
                bool isSd = (((DeviceType & DeviceInterfaces.IsSdDevice) == DeviceInterfaces.IsSdDevice));
                return isSd;
            }
        }

        public bool IsDeviceBootable
        {
            get
            {
                bool isBootable = (((DeviceType & DeviceInterfaces.BootableDevice) == DeviceInterfaces.BootableDevice));
                return isBootable;
            }
            set
            {
                // Clears or sets only the bootable bit and raises no change notification.
                if (value == false)
                    DeviceType = (DeviceType & ~DeviceInterfaces.BootableDevice);
                else
                   DeviceType =  (DeviceType | DeviceInterfaces.BootableDevice);
            }
        }

        public bool IsFullSystemDevice
        {
            get
            {
                // Reads and writes the same BootableDevice bit as IsDeviceBootable, so changing
                // either property changes both.
                var systemDevice = (((DeviceType & DeviceInterfaces.BootableDevice) == DeviceInterfaces.BootableDevice));
                return systemDevice;
            }
            set
            {
                if (value == false)
                    DeviceType = (DeviceType & ~DeviceInterfaces.BootableDevice);
                else
                    DeviceType = (DeviceType | DeviceInterfaces.BootableDevice);
            }
        }

        public bool IsFirewireDevice
        {
            get
            {
                bool isFirewire = ((DeviceType & DeviceInterfaces.IsFirewireDevice) == DeviceInterfaces.IsFirewireDevice );
                return isFirewire;
            }
        }

        public bool IsNetworkDevice
        {
            get
            {
                bool isNetwork = (((DeviceType & DeviceInterfaces.IsNetworkDevice) == DeviceInterfaces.IsNetworkDevice));
                return isNetwork;
            }
        }

        public bool IsMappedNetworkDevice
        {
            get
            {
                bool isNetwork = (((DeviceType & DeviceInterfaces.IsMappedNetwork) == DeviceInterfaces.IsMappedNetwork));
                return isNetwork;
            }
        }

        public bool IsGptDevice
        {
            get
            {
                // Checks for the shape of a GUID string, with a hyphen after the first 8
                // characters, as opposed to a short signature. A null DeviceSignature throws.
                bool isValidSignature = DeviceSignature.Length > 10  && DeviceSignature[8] == '-' ;
                return isValidSignature;

            }
        }

        public bool IsDynamicDevice
        {
            get
            {
                bool isDynamicVolume = ((DeviceType & DeviceInterfaces.IsDynamicDevice) == DeviceInterfaces.IsDynamicDevice);
                return isDynamicVolume;
            }
        }

        public bool UnavailableDevice
        {
            get
            {
                bool isUnavailable = ((DeviceType & DeviceInterfaces.UnavailableDevice) == DeviceInterfaces.UnavailableDevice);
                return isUnavailable;
            }
        }

        public bool VhdDevice
        {
            get
            {
                bool isVhdVolume = ((DeviceType & DeviceInterfaces.IsVhdDevice) == DeviceInterfaces.IsVhdDevice);
                return isVhdVolume;
            }
        }

        #region JobItem - Source and Target
        public bool DeviceSource
        {
            get;
            set;
        }
        public bool DeviceTarget
        {
            get;
            set;
        }
        #endregion
        #region DeviceDisplay - Misc

        public string DriveLetterDisplay
        {
            get
            {
                // Starts as null, so a device with no letter from C to Z returns null rather than
                // an empty string.
                string letters = null;

                for (int i = 0; i < DeviceLetters.Length; i++ )
                {
                    // Only uppercase C to Z are shown: "ACD" becomes "C:\ D:\ " with a trailing
                    // space. A, B and lowercase letters are skipped.
                    if (DeviceLetters[i] >= 'C' && DeviceLetters[i] <= 'Z')
                        letters += DeviceLetters[i] + ":\\ ";
                }
                return letters;
            }
        }
        public string DeviceDisplay
        {
            get
            {
                var display = DeviceInterface + " " + DeviceCapacityStr;
                return display;
            }
        }
        public string DeviceImage
        {
            get
            {
                // Removable media is checked first, so a removable VHD gets the flash-drive image.
                if (IsRemovableMedia)
                    return "pack://application:,,,/AppImages;component/Images/HDD-flash.png";

                if (VhdDevice)
                    return "pack://application:,,,/AppImages;component/Images/HDD-small-vhd.png";

                return "pack://application:,,,/AppImages;component/Images/HDD-small.png";
            }
        }

        public string DeviceImageSelected
        {
            get
            {
                if (IsRemovableMedia)
                    return "pack://application:,,,/AppImages;component/Images/HDD-flash-chk.png";
                if (VhdDevice)
                    return "pack://application:,,,/AppImages;component/Images/HDD-chk-vhd.png";
                return "pack://application:,,,/AppImages;component/Images/HDD-chk.png";
            }
        }
        #endregion

        #region IDataErrorInfo Interface

        string IDataErrorInfo.Error
        {
            // There is no object-level error; validation is reported only per property through the
            // indexer.
            get { return null; }
        }

        string IDataErrorInfo.this[string propertyName]
        {
            get { return GetValidationError(propertyName); }
        }

        /// <summary>
        /// False as soon as either validated property has an error, using the same checks that the
        /// IDataErrorInfo indexer reports.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Validate all of the properties
                foreach (string property in ValidatedProperties)
                    if (GetValidationError(property) != null)
                        return false;

                return true;
            }
        }

        /// <summary>
        /// Names outside ValidatedProperties return null, which IDataErrorInfo treats as valid.
        /// </summary>
        string GetValidationError(string propertyName)
        {
            // Only the properties listed in ValidatedProperties are validated
            if (Array.IndexOf(ValidatedProperties, propertyName) < 0)
                return null;

            string error = null;

            // Switch out the validation based on the property requested
            switch (propertyName)
            {
                case "deviceid":
                    error = ValidateDeviceID();
                    break;

                case "interface":
                    error = ValidateDeviceInterface();
                    break;
            }

            return error;
        }
        string ValidateDeviceID()
        {
            if (IsStringMissing(DeviceId))
            {
                return BackupSettings.Properties.Strings.Device_Error_MissingDeviceID;
            }

            return null;
        }
        string ValidateDeviceInterface()
        {
            if (IsStringMissing(DeviceInterface))
            {
                return BackupSettings.Properties.Strings.Device_Error_MissingDeviceInterface;
            }

            return null;
        }
        static bool IsStringMissing(string value)
        {
            // Null, empty or whitespace-only text counts as missing, so "   " fails validation.
            return
                string.IsNullOrEmpty(value) ||
                value.Trim() == string.Empty;
        }
        #endregion
    };
}
