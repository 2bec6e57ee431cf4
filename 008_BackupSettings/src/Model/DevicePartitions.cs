using BackupUtilities;
using System;
using System.ComponentModel;

namespace BackupSettings.Model
{
    /// <summary>
    /// Physical/GPT partition list details to be used in Grid/List data binding.
    /// The data store was added to facilitate partition tree to be maintained and populated easily.
    /// </summary>
    public class DevicePartitions : IDataErrorInfo
    {
        #region Public methods

        /// <summary>
        /// Helper to create an empty list of Backup Build object. 
        /// </summary>
        /// <returns>Device data object with no configured user values.</returns>
        public static DevicePartitions CreateNewPartitionList ( )
        {
            // Every number is 0, every flag is false and every string is null.
            return new DevicePartitions ( );

        }

        /// <summary>
        // Create a list of physical/GPT partition data object to be held in a collection and disk device table object to be used for data binding.
        /// </summary>
        /// <param name="partNum"> Physical Partition number</param>
        /// <param name="partTableNum"> Partition table number</param>
        /// <param name="driveLetter">Letter the partition is addressed under (if any)</param>
        /// <param name="format">Format Lable (if any)</param>
        /// <param name="startBlock">Starting block on the device/block size</param>
        /// <param name="hidBlocks">Number of hidden blocks</param>
        /// <param name="partLength">Length of partition</param>
        /// <param name="partType">Partition Type</param>
        /// <param name="primary">Is primary partition</param>
        /// <param name="active">Is Active partition</param>
        /// <param name="maint">Is maint partition</param>
        /// <param name="staticSize">Is static size partition</param>
        /// <param name="label">Volume label</param>
        /// <param name="gptName">GPT, Microsoft partition name</param>
        /// <param name="gptAttrib">GPT attributes</param>
        /// <param name="gptId">GPT partition Id</param>
        /// <param name="gptType">GPT partition type</param>
        /// <returns>Return the partition data type for use in the data binding collection</returns>
        public static DevicePartitions CreatePartition ( string partNum, string partTableNum, string driveLetter, string format, string startBlock, string hidBlocks, string partLength, string partType, string primary, string active,
            string maint, string staticSize, string label, string gptName, string gptAttrib, string gptId, string gptType )
        {

            // Partition and table numbers are parsed as decimal. Start block, hidden blocks,
            // length, type and GPT attributes are parsed as hexadecimal, so startBlock "1A"
            // becomes 26. A null numeric string yields 0, and an empty or malformed one throws. A
            // value too large for the target type throws OverflowException: partType "10000" is
            // 65536, which does not fit in a UInt16.
            DevicePartitions retPartitionData = new DevicePartitions { PartitionNumber = Convert.ToUInt16 ( partNum ), PartitionTableNumber = Convert.ToUInt16 ( partTableNum ),
                DriveLetter = driveLetter, Format = format, StartBlock = Convert.ToUInt64 ( startBlock, 16 ), HiddenBlocks = Convert.ToUInt64 ( hidBlocks, 16 ), PartitionLength = Convert.ToUInt64 ( partLength, 16 ),
                PartitionType = Convert.ToUInt16 ( partType, 16 ), PrimaryPartition = ( primary == "1" ? true : false ), ActivePartition = ( active == "1" ? true : false ), Maintenance = ( ( maint == "1" ) || (gptName == "EFI system partition") ? true : false ),
                StaticSize = ( staticSize == "1" ? true : false ), VolumeLabel = label, GptName = gptName, GptAttributes = Convert.ToUInt64 ( gptAttrib, 16 ), GptId = gptId, GptType = gptType };

            return retPartitionData;
        }
        #endregion

        #region Private & Protected methods
        /// <summary>
        /// Protected, so instances come from the static factories or from a derived class.
        /// </summary>
        protected DevicePartitions ( )
        {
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
                // WPF passes the bound property name here. A null result means the binding shows
                // no error.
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
                // Checks only the names in ValidatedProperties and returns false at the first one
                // that reports an error.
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
            // Array.IndexOf matches names exactly and case-sensitively. A name not listed in
            // ValidatedProperties returns null, meaning no error.
            if ( Array.IndexOf ( ValidatedProperties, propertyName ) < 0 )
                return null;

            string error = null;

            switch ( propertyName )
            {
                case "partionnumber":
                    error = ValidatePartitionNumber ( );
                    break;

                    case "partiontablenumber":
                        error = ValidatePartitionTableNumber ( );
                        break;
            }

            return error;
        }

        // Validation Logic
        /// <summary>
        /// Validate the partition number.
        /// </summary>
        /// <returns></returns>
        string ValidatePartitionNumber ( )
        {
            return null;
        }

        /// <summary>
        /// Validate the partition table number.
        /// </summary>
        /// <returns></returns>
        string ValidatePartitionTableNumber ( )
        {
            return null;
        }

        static bool IsStringMissing ( string value )
        {
            // Null, empty and whitespace-only strings all count as missing.
            return ( String.IsNullOrEmpty ( value ) || value.Trim ( ) == String.Empty );
        }

        // All the Data validation error messages are placed in a collection  as a map against data error type.
        readonly static string [ ] ValidatedProperties = { "partionnumber","partiontablenumber" };
        #endregion

        #region Public Properties
        /// <summary>
        /// Physical/GPT partition number. Note: This partition table number is not the same as the device filesystem addressing numbering scheme.
        /// </summary>
        public UInt16 PartitionNumber { get; set; }
        /// <summary>
        /// Physical/GPT partition table number.
        /// </summary>
        public UInt16 PartitionTableNumber { get; set; }
        /// <summary>
        /// Filesystem partition format code
        /// </summary>
        public string Format { get; set; }
        /// <summary>
        /// Letter of the drive, if any. If a partition is not formatted, it will not have a drive letter mapped to it and 
        /// will be an offset on the device.
        /// </summary>
        public string DriveLetter { get; set; }
        /// <summary>
        /// Starting block/offset of the device if a RAW partition.
        /// </summary>
        public UInt64 StartBlock { get; set; }
        /// <summary>
        /// The hidden blocks on the device if a RAW partition.
        /// </summary>
        public UInt64 HiddenBlocks { get; set; }
        /// <summary>
        /// The length of the partition in bytes.
        /// </summary>
        public UInt64 PartitionLength { get; set; }
        /// <summary>
        /// The type of the partition in Int format (passes on the physical/filesystem policy mode type value).
        /// </summary>
        public UInt16 PartitionType { get; set; }
        /// <summary>
        /// Is the partition the primary partition on the device.
        /// </summary>
        public bool PrimaryPartition { get; set; }
        /// <summary>
        /// Is the partition active on this system.
        /// </summary>
        public bool ActivePartition { get; set; }
        /// <summary>
        /// Is this a maintenance or system partition
        /// </summary>
        public bool Maintenance { get; set; }

        /// <summary>
        /// Is static size partition
        /// </summary>
        public bool StaticSize { get; set; }
        /// <summary>
        /// Filesystem label if exist.
        /// </summary>
        public string VolumeLabel { get; set; }

        /// <summary>
        /// If device is GPT, what is the partition name.
        /// </summary>
        public string GptName { get; set; }
        /// <summary>
        /// If device is GPT, the partition attributes.
        /// </summary>
        public UInt64 GptAttributes { get; set; }
        /// <summary>
        /// If GPT device, the  GUID of the partition.
        /// </summary>
        public string GptId { get; set; }
        /// <summary>
        /// If GPT device, the partition type (not GUID).
        /// </summary>
        public string GptType { get; set; }

        #endregion
    }
}
