using System;
using System.Collections.Generic;
using System.Xml;

namespace BackupUtilities
{
    /// <summary>
    /// The partitions of the layout as the monitor (009), the settings (008) and the restore (010)
    /// read them: maintenance flag, GPT attributes, length in sectors and drive letter.
    /// </summary>
    public partial class PartitionList
    {
        public class DevicePartition
        {
            public bool isMaintenance;
            public ulong gptAttributes;
            public ulong length;
            public char driveLetter;
        }

        /// <summary>
        /// Reads the partition list file of the device again; no partition when it can't be read.
        /// </summary>
        public IEnumerable<DevicePartition> GetDevicePartitions()
        {
            List<DevicePartition> partitions = new List<DevicePartition>();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Logging.GetPartitionListPath(mSignature));
                foreach (XmlNode node in doc.DocumentElement.SelectNodes("partition"))
                {
                    DevicePartition partition = new DevicePartition();
                    partition.isMaintenance = node["maintenance"]?.InnerText == "1";
                    partition.gptAttributes = node["gptattrib"] == null ? 0 : Convert.ToUInt64(node["gptattrib"].InnerText, 16);
                    partition.length = node["length"] == null ? 0 : Convert.ToUInt64(node["length"].InnerText, 16);
                    partition.driveLetter = (node["partitionletter"]?.InnerText ?? " ").PadRight(1)[0];
                    partitions.Add(partition);
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("PartitionList: Read device partitions exception error=" + ex.Message);
            }
            return partitions;
        }
    }
}
