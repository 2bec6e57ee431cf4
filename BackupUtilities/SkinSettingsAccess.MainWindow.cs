namespace Shared
{
    /// <summary>
    /// The product as the BitLocker recovery key file of the setup wizard (008) names it.
    /// </summary>
    public static partial class SkinSettingsAccess
    {
        // The product's name and level, e.g. "Backup Suite Standard"
        public static string ProductFullName
        {
            get { return (ProductName + " " + ProductLevel).Trim(); }
        }
    }
}
