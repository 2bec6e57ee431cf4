namespace Shared
{
    /// <summary>
    /// The product as the BitLocker recovery key file of the setup wizard (008) names it.
    /// </summary>
    public static partial class SkinSettingsAccess
    {
        // The suite and the product's name and level, e.g. "Backup Suite - Backup Standard"
        public static string ProductFullName
        {
            get { return ProductSoftware + " - " + ProductName; }
        }
    }
}
