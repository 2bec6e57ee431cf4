using BackupUtilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BackupSettings.Model
{
    /// <summary>
    /// Device list details to be used in Grid/List data binding.
    /// </summary>
    public class Devices : INotifyPropertyChanged, IDataErrorInfo
    {
        #region Public methods

        /// <summary>
        /// Helper to create an empty list of Backup Build object. 
        /// </summary>
        /// <returns>Device data object with no configured user values.</returns>
        public static Devices CreateNewDevice ( )
        {
            // Numbers are 0 and flags false. Model, capacity string and interface return "" from
            // their initial backing fields, and the other strings are null.
            return new Devices ( );
        }

        /// <summary>
        // Create a list of detected physical device data object to be held in a collection and device data object to be used for data binding.
        /// </summary>
        /// <param name="devId">Device Id</param>
        /// <param name="altId">Alternated device id</param>
        /// <param name="devSig"> Device signature (16-byte alpha only)</param>
        /// <param name="devModel">Device model name</param>
        /// <param name="devLetters">Device drive letter(s)</param>
        /// <param name="devCapacity">Device capacity</param>
        /// <param name="devCapacityStr">Device Capacity string</param>
        /// <param name="devBytesPerSector">Device bytes per sector</param>
        /// <param name="ScheduleString">Device associated job title.</param>
        /// <param name="WriteCache">Device write cache</param>
        /// <param name="devUsedSpace">Device used space</param>
        /// <param name="devInterface">Device interface string</param>
        /// <param name="devType">Device type</param>
        /// <param name="devConnected">Device is physically connected to the host</param>
        /// <param name="devProtected">Device is protected from being written to, erased  or wiped</param>
        /// <param name="devAutoLaunch">Device auto launch</param>
        /// <param name="devDriverInstalled">Device driver is installed for this detected device, if it is detected.</param>
        /// <param name="devSource">Device open source? Reference from build file</param>
        /// <param name="devTarget">Device is the target? Reference from build file</param>
        /// <param name="devVhdHostCapacity">Host capacity for vhd device if host is being setup as backup target.</param>
        /// <param name="devDisable">Don't backup this host (effective netboot to infinity)</param>
        /// <returns>Return the populated selected device for the selected build.</returns>
        static public Devices CreateDevice ( string devId, string altId, string devSig, string devModel, string devLetters, string devCapacity, string devCapacityStr, string devBytesPerSector,
            string ScheduleString, string WriteCache, string devUsedSpace, string devInterface, string devType, string devConnected, string devProtected, string devAutoLaunch, string devDriverInstalled,
            string devSource, string devTarget, string devVhdHostCapacity, string devDisable )
        {
            // Capacity, bytes per sector, used space, type and connection status arrive as
            // hexadecimal strings, so devCapacity "3A" becomes 58. A null string yields 0, and an
            // empty or malformed one throws. The DeviceModel, DeviceCapacityStr and
            // DeviceInterface setters replace an empty string with a resource placeholder.
            // DeviceType is a plain cast, so bits the enum does not name are kept.
            Devices retDeviceData = new Devices { DeviceId = devId, AlternateId = altId, DeviceSignature = devSig, DeviceModel = BackupUtil.CleanupDeviceString ( ref devModel ),
                DeviceLetters = devLetters, DeviceCapacity = Convert.ToUInt64 ( devCapacity, 16 ), DeviceCapacityStr = devCapacityStr, DeviceBytesPerSector = Convert.ToUInt32 ( devBytesPerSector, 16 ),
                ScheduleString = ScheduleString, WriteCache = Convert.ToUInt32 ( WriteCache, 16 ), DeviceUsedSpace = Convert.ToUInt64 ( devUsedSpace, 16 ),
                DeviceInterface = devInterface, DeviceType = ( DeviceInterfaces ) Convert.ToUInt32 ( devType, 16 ), ConnectionStatus = Convert.ToUInt32 ( devConnected, 16 ),
            };

            // Only bit 0 marks a connected device: status "3" gives connected and "2" does not.
            // The other bits stay in ConnectionStatus.
            retDeviceData.IsDeviceConnected = ( ( retDeviceData.ConnectionStatus & 0x1 ) == 0x1 );
            // Flags are true only for the exact string "1". These setters may raise
            // PropertyChanged, but no handler can be attached to a fresh instance yet.
            retDeviceData.IsDeviceProtected = ( devProtected == "1" ? true : false );
            retDeviceData.DeviceAutoLaunch = ( devAutoLaunch == "1" ? true : false );
            retDeviceData.IsDriverInstalled = ( devDriverInstalled == "1" ? true : false );
            retDeviceData.DeviceSource = ( devSource == "1" ? true : false );
            retDeviceData.DeviceTarget = ( devTarget == "1" ? true : false );
            // This matches the field default, so no change event fires.
            retDeviceData.IsDeviceSelected = false;
            // Parsed as hexadecimal like the other numeric fields, and a null string yields 0.
            retDeviceData.VhdHostCapacity = Convert.ToUInt64 ( devVhdHostCapacity, 16 );
            retDeviceData.IsDisableHost = devDisable == "1" ? true : false;

            return retDeviceData;
        }

        #endregion

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handlers run synchronously on the calling thread. With none attached, nothing happens.
        /// </summary>
        void OnPropertyChanged ( string propertyName )
        {
            if ( PropertyChanged != null )
                PropertyChanged ( this, new PropertyChangedEventArgs ( propertyName ) );
        }

        #endregion
        /// <summary>
        /// Provides the drive letter(s) that are available on the device.
        /// </summary>
        /// <returns>A list of root directories, one for each drive letter that is not a space.</returns>
        public IList<Alphaleonis.Win32.Filesystem.DirectoryInfo> GetDriveLetterList()
        {
            // Only spaces are filtered here, unlike GetDriveLetters. Each remaining character
            // becomes a root such as "D:\". Because ToList runs at once, a null DeviceLetters
            // throws at call time.
            return DeviceLetters.Where(x => x != ' ').Select(x => new Alphaleonis.Win32.Filesystem.DirectoryInfo(x + ":\\")).ToList();
        }
        /// <summary>
        /// This enumerator will provide usable drive letter(s) only. It will bypass null and vacant block padding.
        /// </summary>
        /// <returns>A letter in character form</returns>
        public IEnumerable GetDriveLetters ( )
        {
            // The iterator body runs lazily. Nothing executes until the result is enumerated, so a
            // null DeviceLetters throws only on the first iteration.
            foreach ( Char character in DeviceLetters )
            {
                switch ( character )
                {
                    // Skips null characters and space padding, so "C\0 D" yields 'C' and 'D'.
                    case ( char ) ( 0x0 ):
                        continue;
                    case ' ':
                        continue;
                    default:
                        yield return ( character );
                        break;
                }
            }
        }
        /// <summary>
        /// This enumerator will provide all drive letter characters including space padding, skipping only null characters.
        /// This enumerator has to be used sparingly and correctly! 
        /// This is a debugging tool and programmatically should not be used. 
        /// </summary>
        /// <returns></returns>
        public IEnumerable GetPartitionLetters ( )
        {
            foreach ( Char character in DeviceLetters )
            {
                switch ( character )
                {
                    case ( char ) ( 0x0 ):
                        // This break leaves only the switch, so a null character is skipped and
                        // the loop carries on. Spaces are still returned: "C \0D" yields 'C', ' ',
                        // 'D'.
                        break;
                    default:
                        yield return ( character );
                        break;
                }
            }
        }
        #region Private & Protected methods

        /// <summary>
        /// Protected, so instances come from CreateNewDevice, CreateDevice or a derived class.
        /// </summary>
        protected Devices ( )
        {
        }

        #endregion
        #region Public Properties

        // Default Display Property

        /// <summary>
        /// Provide a binding option for UI element to check/uncheck when user selects device in the source device list (left most device dialog). 
        ///  This one must be conforming with the INotifyProperty model.
        /// </summary>
        bool _selectedItem;
        public bool IsDeviceSelected
        {
            get
            {
                return _selectedItem;
            }

            set
            {
                // The early return keeps bindings from getting an event when the value has not
                // changed.
                if ( _selectedItem == value )
                    return;

                _selectedItem = value;
                OnPropertyChanged ( "IsDeviceSelected" );
            }
        }
        /// <summary>
        /// Device identifier stored from the build. This is a GUID random 'ish string that is generated from the OS' sorting method
        /// when enumerating/listing the device.
        /// </summary>
        public string DeviceId { get; set; }
        /// <summary>
        /// The device alternate id. This value is generated from the OS enumeration.
        /// </summary>
        public string AlternateId { get; set; }
        /// <summary>
        /// Device signature.
        /// This field is mandatory as it is used to protect the overwriting and erasing devices accidently when saving a build GUI session.
        /// </summary>
        public string DeviceSignature { get; set; }

        private string _deviceModel = string.Empty;
        public string DeviceModel
        {
            get
            {
                return ( _deviceModel );
            }

            set
            {
                // Only an exact empty string gets the placeholder, and null is stored as null. The
                // backing field starts as empty without passing through this setter, so an
                // instance never assigned returns "" rather than the placeholder.
                if ( value == string.Empty )
                {
                    _deviceModel = BackupSettings.Resources.AppStrings.Misc_DeviceUnidentified;
                    return;
                }

                _deviceModel = value;
            }
        }

        /// <summary>
        /// Device Letter if a drive letter is assigned to it, or a list of drive letter mapped to it. If this is removable
        /// it does not mean a volume is present or in drive letter exist. This formatting is driven by SYS Info API scan as
        /// it will go through all drive letter mapping and drive type to compile this list
        /// </summary>
        public string DeviceLetters { get; set; }
        /// <summary>
        /// The medium physical capacity (but is the last drive letter, 1 or 2 partition excluded)
        /// </summary>
        public UInt64 DeviceCapacity { get; set; }
        /// <summary>
        /// Device capacity string in human readable format.
        /// </summary>
        private string _deviceCapacityStr = string.Empty;
        public string DeviceCapacityStr
        {
            get
            {
                return ( _deviceCapacityStr );
            }

            set
            {
                // Follows the same rule as DeviceModel, with App_Unidentified as the placeholder.
                if ( value == string.Empty )
                {
                    _deviceCapacityStr = BackupSettings.Resources.AppStrings.App_Unidentified;
                    return;
                }
                _deviceCapacityStr = value;
            }
        }
        /// <summary>
        /// The host interface for the device type being accessed. 
        /// </summary>
        public string HostInterface { get; set; }
        /// <summary>
        /// If this device has a schedule, we compile the schedule string as a refresher based on the saved schedule identifier in the device access method handlers.
        /// The device may not have a schedule associated to it, so it is null. Likewise it could have several but it has to be different.
        /// </summary>
        public string ScheduleString { get; set; }
        /// <summary>
        /// Determines if write cache is enabled on this host device. Write cache is an optimization to buffer write operations  in cache before committing to the device.
        /// </summary>
        public UInt32 WriteCache { get; set; }
        /// <summary>
        /// The host bytes per sector, or block size.
        /// </summary>
        public UInt32 DeviceBytesPerSector { get; set; }
        /// <summary>
        /// The host used space of the device.
        /// </summary>
        public UInt64 DeviceUsedSpace { get; set; }
        /// <summary>
        /// Device general interface type.
        /// </summary>
        private string _deviceInterface = string.Empty;
        public string DeviceInterface
        {
            get
            {
                return ( _deviceInterface );
            }

            set
            {
                // Because empty becomes the placeholder, ValidateDeviceInterface can only flag
                // null or whitespace-only values.
                if ( value == string.Empty )
                {
                    _deviceInterface = BackupSettings.Resources.AppStrings.App_Unidentified;
                    return;
                }
                _deviceInterface = value;
            }
        }

        /// <summary>
        /// Set by the OS sys info api scan, is this device account for auto launching on a plugin event.
        /// </summary>
        public bool DeviceAutoLaunch { get; set; }
        /// <summary>
        /// Determines or marks if a driver is installed or not for the device being scanned, or if the device is not scanned yet.
        /// </summary>
        public bool IsDriverInstalled { get; set; }
        /// <summary>
        /// The device physical interface type.
        /// </summary>
        public DeviceInterfaces DeviceType { get; set; }
        /// <summary>
        /// The connection to the host status. Bit 0x01 set means attached to the host.
        /// </summary>
        public UInt32 ConnectionStatus { get; set; }

        public UInt64 VhdHostCapacity { get; set; }
        public bool IsDisableHost { get; set; }
        #endregion

        #region Public Properties (internal use only)

        /// <summary>
        /// Set on the last unprocessed source device scan if the device is physically available to the host.
        /// </summary>
        bool _isDeviceConnected;

        public bool IsDeviceConnected
        {
            get
            {
                return ( _isDeviceConnected );
            }

            set
            {
                // Same early return as IsDeviceSelected, so only a real change notifies bindings.
                if ( _isDeviceConnected == value )
                    return;

                _isDeviceConnected = value;
                OnPropertyChanged ( "IsDeviceConnected" );
            }
        }

        /// <summary>
        /// This one is over-written-restore protect flag.
        /// </summary>
        bool _isDeviceProtected;

        public bool IsDeviceProtected
        {
            get
            {
                return ( _isDeviceProtected );
            }

            set
            {
                if ( _isDeviceProtected == value )
                    return;

                _isDeviceProtected = value;
                OnPropertyChanged ( "IsDeviceProtected" );
            }
        }

        /// <summary>
        /// Is this device removable media (Non-FDD/FD) class
        /// </summary>
        public bool IsRemovableMedia
        {
            get
            {
                // Each of these tests requires all bits of the named DeviceInterfaces value to be
                // set in DeviceType.
                return ( ( DeviceType & DeviceInterfaces.REMOVABLE ) == DeviceInterfaces.REMOVABLE );
            }
        }

        public bool IsVhdDevice
        {
            get
            {
                return ( ( DeviceType & DeviceInterfaces.VHD ) == DeviceInterfaces.VHD );
            }
        }
        /// <summary>
        /// Is this device SATA class
        /// </summary>
        public bool IsSataDevice
        {
            get
            {
                return ( ( DeviceType & DeviceInterfaces.SATA ) == DeviceInterfaces.SATA );
            }
        }
        /// <summary>
        /// Is this device USB class
        /// </summary>
        public bool IsUsbDevice
        {
            get
            {
                return ( ( DeviceType & DeviceInterfaces.USB ) == DeviceInterfaces.USB );
            }
        }
        /// <summary>
        /// Is this device SD class
        /// </summary>
        public bool IsSdDevice
        {
            get
            {
                return ( ( DeviceType & DeviceInterfaces.SD ) == DeviceInterfaces.SD );
            }
        }
        /// <summary>
        /// Is this device external class
        /// </summary>
        public bool IsExtBootDevice
        {
            get
            {
                // True if any one of the USB, SD or FireWire bits is set.
                return ( ( DeviceType & DeviceInterfaces.USB ) == DeviceInterfaces.USB ||
                         ( DeviceType & DeviceInterfaces.SD ) == DeviceInterfaces.SD ||
                         ( DeviceType & DeviceInterfaces.FIREWIRE ) == DeviceInterfaces.FIREWIRE );
            }
        }
        /// <summary>
        /// Is this device identified as backup to boot compatable
        /// </summary>
        public bool IsDeviceBootable
        {
            get
            {
                return ( ( DeviceType & DeviceInterfaces.BOOTABLE ) == DeviceInterfaces.BOOTABLE );
            }

            set
            {
                // Setting false clears the BOOTABLE bit and setting true sets it. All other
                // DeviceType bits are left untouched. No PropertyChanged is raised, so bound views
                // do not refresh on their own.
                if ( value == false )
                {
                    DeviceType &= ~DeviceInterfaces.BOOTABLE;
                    return;
                }

                DeviceType |= DeviceInterfaces.BOOTABLE;
            }
        }

        /// <summary>
        /// Is the device a source device we can clone from.
        /// </summary>
        public bool IsFullSystemDevice
        {
            get
            {
                // Reads and writes the same BOOTABLE bit as IsDeviceBootable, so changing either
                // property changes both.
                return ( ( DeviceType & DeviceInterfaces.BOOTABLE ) == DeviceInterfaces.BOOTABLE );
            }

            set
            {
                if ( value == false )
                {
                    DeviceType &= ~DeviceInterfaces.BOOTABLE;
                    return;
                }

                DeviceType |= DeviceInterfaces.BOOTABLE;
            }
        }
        /// <summary>
        /// Phsically attached as firewire device
        /// </summary>
        public bool IsFirewireDevice
        {
            get
            {
                return ( ( DeviceType & DeviceInterfaces.FIREWIRE ) == DeviceInterfaces.FIREWIRE );
            }
        }
        /// <summary>
        /// Is the device a network device class
        /// </summary>
        public bool IsNetworkDevice
        {
            get
            {
                return ( ( DeviceType & DeviceInterfaces.NETWORK ) == DeviceInterfaces.NETWORK );
            }
        }

        /// <summary>
        /// Is the device a GPT partitioned device
        /// </summary>
        public bool IsGptDevice
        {
            get
            {
                // Tests for the GUID text shape, where the first hyphen sits at index 8
                // ("xxxxxxxx-xxxx-..."). A signature of 10 characters or fewer counts as non-GPT,
                // and a null one throws.
                return ( DeviceSignature.Length > 10 && DeviceSignature [ 8 ] == '-' );
            }
        }

        /// <summary>
        /// Is the device a dynamic disk device
        /// </summary>
        public bool IsDynamicDevice
        {
            get
            {
                return ( ( DeviceType & DeviceInterfaces.DYNAMIC ) == DeviceInterfaces.DYNAMIC );
            }
        }

        /// <summary>
        /// Do not bind... this one is used me to determine unavailable sources
        /// were a device cannot be used to restore to.
        /// </summary>
        public bool UnavailableDevice
        {
            get
            {
                return ( ( DeviceType & DeviceInterfaces.UNAVAILBLE ) == DeviceInterfaces.UNAVAILBLE );
            }
        }

        /// <summary>
        ///  This is a UI only property that are bound to check boxes only. If the source device is listed in the build file
        /// it then will be selected as a device to use in the dialog.
        /// </summary>
        public bool DeviceSource { get; set; }
        /// <summary>
        ///  This is a UI only property that are bound to check boxes only. If the target device is listed in the build file
        /// it then will be selected as a device to use in the dialog.
        /// </summary>
        public bool DeviceTarget { get; set; }
        /// <summary>
        /// Provide a default string for the drive letter user interface. 
        /// This will loop through the drive letters C to Z detected and append a colon, backslash and space to each.
        /// </summary>
        public string DriveLetterDisplay
        {
            get
            {
                // Starts as null, so when no letter falls in C..Z the result is null, not empty.
                string d = null;
                for ( int i = 0; i < DeviceLetters.Length; i++ )
                {
                    // Only uppercase C to Z pass, so A, B, lowercase letters, spaces and nulls are
                    // dropped. "CE" gives "C:\ E:\ " with a trailing space. A null DeviceLetters
                    // throws.
                    if ( DeviceLetters [ i ] >= 'C' && DeviceLetters [ i ] <= 'Z' )
                        d += DeviceLetters [ i ].ToString ( ) + ":\\" + " ";
                }
                return ( d );
            }
        }
        /// <summary>
        ///  Provide a default device string for the user interface selected device window. 
        /// </summary>
        public string DeviceDisplay
        {
            get
            {
                // A null part concatenates as empty, so the separating space is always present.
                return ( DeviceInterface + " " + DeviceCapacityStr );
            }
        }
        #endregion

        #region IDataErrorInfo members

        /// <summary>
        /// No object-level error is ever reported. Errors come only from the per-property indexer.
        /// </summary>
        string System.ComponentModel.IDataErrorInfo.Error
        {
            get
            {
                return ( null );
            }
        }

        string System.ComponentModel.IDataErrorInfo.this [ string propertyName ]
        {
            get
            {
                // Validated only when the name exactly matches "deviceid" or "interface", case
                // included. Any other name returns null, meaning no error.
                return ( GetValidationError ( propertyName ) );
            }
        }

        #endregion

        #region Validation

        /// <summary>
        /// Returns true if this object has no validation errors.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Returns false at the first listed property that reports an error.
                foreach ( string property in ValidatedProperties )
                    if ( GetValidationError ( property ) != null )
                        return ( false );

                return ( true );
            }
        }

        /// <summary>
        /// Look up your input data for errors
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        string GetValidationError ( string propertyName )
        {
            if ( Array.IndexOf ( ValidatedProperties, propertyName ) < 0 )
                return null;

            string error = null;

            switch ( propertyName )
            {
                case "deviceid":
                    error = ValidateDeviceID ( );
                    break;

                case "interface":
                    error = ValidateDeviceInterface ( );
                    break;
            }

            return error;
        }

        // Validation Logic
        /// <summary>
        /// Reports an error when the device has no ID.
        /// </summary>
        /// <returns></returns>
        string ValidateDeviceID ( )
        {
            // Null, empty and whitespace-only IDs all count as missing.
            if ( IsStringMissing ( DeviceId ) )
                return Properties.Strings.Device_Error_MissingDeviceID;

            return null;
        }

        /// <summary>
        /// Reports an error when the device has no interface string.
        /// </summary>
        /// <returns></returns>
        string ValidateDeviceInterface ( )
        {
            if ( IsStringMissing ( DeviceInterface ) )
                return Properties.Strings.Device_Error_MissingDeviceInterface;

            return null;
        }

        static bool IsStringMissing ( string value )
        {
            return ( String.IsNullOrEmpty ( value ) || value.Trim ( ) == String.Empty );
        }

        // All the Data validation error messages are placed in a collection  as a map against data error type.
        readonly static string [ ] ValidatedProperties = { "deviceid","interface" };
        #endregion
    }
}
