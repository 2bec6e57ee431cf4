namespace BackupUtilities
{
    /// <summary>
    /// Settings the setup wizard (008) reads and writes.
    /// </summary>
    public partial class BackupConfig
    {
        // Formatter: show the capacities of hard drives, and expand a closed (trailing) disk area
        public bool ConfigHddCapacities { get { return GetBool("HddCapacities"); } set { SetBool("HddCapacities", value); } }
        public bool ConfigExpandClosedDisk { get { return GetBool("ExpandClosedDisk"); } set { SetBool("ExpandClosedDisk", value); } }

        // The CBS variant of the wizard's captions
        public bool IsCbsUi { get { return GetBool("CbsUi"); } set { SetBool("CbsUi", value); } }

        // The VHD host format warning is shown once after install
        public bool HasVhdWarningDisplayed { get { return GetBool("VhdWarningDisplayed"); } set { SetBool("VhdWarningDisplayed", value); } }
    }
}
