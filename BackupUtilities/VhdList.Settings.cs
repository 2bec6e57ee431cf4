using System.Collections.Generic;

namespace BackupUtilities
{
    /// <summary>
    /// The VHD list as the setup wizard (008) reads it: by VHD id, and the VHD the system boots from.
    /// </summary>
    public partial class VhdList
    {
        public Dictionary<string, Vhd> mVhdList
        {
            get
            {
                Dictionary<string, Vhd> vhds = new Dictionary<string, Vhd>();
                foreach (Vhd vhd in mVhds)
                {
                    vhds[vhd.vhdId ?? vhd.vhdPath] = vhd;
                }
                return vhds;
            }
        }

        public string mBootableVhd
        {
            get { return mBootPath; }
        }
    }
}
