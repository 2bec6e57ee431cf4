// Stands in for the product's native device library, the DLL behind the upper-case exports that
// NativeMethods names (SET_FOLDER_PERMISSIONS, PARTITION_AND_FORMAT_DEVICE, CREATE_VHD, ...). The
// library is not part of the sources, so every export answers with the failure its callers check for.
namespace Stubs
{
    public static partial class DeviceLibrary
    {
        // Win32 ERROR_NOT_SUPPORTED
        public const uint ERROR_NOT_SUPPORTED = 50;

        public static uint SET_FOLDER_PERMISSIONS(string sourceFolder, string destFolder, bool isWinXp, bool hasAdministratorsSid)
        {
            return ERROR_NOT_SUPPORTED;
        }
    }
}
