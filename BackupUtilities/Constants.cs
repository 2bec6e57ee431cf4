namespace BackupUtilities
{
    // Win32 result codes of the backup engine: the same codes as Globals, under the name 003 uses
    public class Constants : Globals
    {
    }
}
