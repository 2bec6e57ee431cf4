using System;

namespace BackupSettings.Model {
	public partial class Vhds {
		/// <summary>
		/// The computer the image was made from: the file is named "<computer>-<HHmm>-<MMddyyyy>",
		/// so "PC1-1530-01022023.vhdx" gives "PC1". A name without the two '-' is shown whole.
		/// </summary>
		public String VhdPcName {
			get {
				String name = System.IO.Path.GetFileNameWithoutExtension(VhdPath ?? String.Empty);
				for (int i = 0; i < 2 && name.LastIndexOf('-') > 0; i++) {
					name = name.Substring(0, name.LastIndexOf('-'));
				}
				return name;
			}
		}
	}
}
