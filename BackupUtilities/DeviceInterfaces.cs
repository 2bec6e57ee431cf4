using System;

namespace BackupUtilities
{
    /// <summary>
    /// Device type bits as the device list file holds them ("type", hex). USB and VHD are the bits
    /// that DeviceList sets (DeviceList.UsbDevice, DeviceList.VhdDevice). The parts spell the bits
    /// three ways; each spelling is an alias of the same value.
    /// </summary>
    [Flags]
    public enum DeviceInterfaces : uint
    {
        Unknown = 0x0000,
        USB = 0x0001,
        REMOVABLE = 0x0002,
        SATA = 0x0004,
        SD = 0x0008,
        VHD = 0x0010,
        FIREWIRE = 0x0020,
        NETWORK = 0x0040,
        BOOTABLE = 0x0080,
        DYNAMIC = 0x0100,
        UNAVAILBLE = 0x0200,
        DosPath = 0x0400,
        OneDrive = 0x0800,
        UasP = 0x1000,
        Volume = 0x2000,
        // a VHD target not yet created (008's VHD manager): a VHD to every IsVhdDevice test
        VerifyDevice = 0x4000 | VHD,

        // 008 target spellings
        Usb = USB,
        Removable = REMOVABLE,
        Sd = SD,
        eSATA = SATA,
        Network = NETWORK,

        // 010 spellings
        IsUsbDevice = USB,
        RemovableMedia = REMOVABLE,
        IsSataDevice = SATA,
        IsSdDevice = SD,
        IsVhdDevice = VHD,
        IsFirewireDevice = FIREWIRE,
        IsNetworkDevice = NETWORK,
        BootableDevice = BOOTABLE,
        IsDynamicDevice = DYNAMIC,
        UnavailableDevice = UNAVAILBLE,
        IsMappedNetwork = DosPath
    }
}
