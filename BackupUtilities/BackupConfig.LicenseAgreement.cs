using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace BackupUtilities
{
    /// <summary>
    /// What the licence agreement (012) sends to the activation service, and the skin flavour it
    /// asks the settings for.
    /// </summary>
    public partial class BackupConfig
    {
        /// <summary>
        /// This installation as the activation service knows it: the code GetLicenseCode packs
        /// (skin, edition, version), its text form and the network address of this PC.
        /// </summary>
        public class PublisherCode
        {
            public ulong Code;

            public string LicenseCode
            {
                get { return Code.ToString("X16"); }
            }

            // Address of the first network adapter that is up; empty when there is none
            public string MacAddress
            {
                get
                {
                    try
                    {
                        return NetworkInterface.GetAllNetworkInterfaces()
                            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                            .Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault() ?? string.Empty;
                    }
                    catch (Exception)
                    {
                        return string.Empty;
                    }
                }
            }
        }

        public PublisherCode mPublisherCode = new PublisherCode();

        public bool IsAosUi
        {
            get { return global::Shared.SkinSettingsAccess.IsAosUi; }
        }
    }
}
