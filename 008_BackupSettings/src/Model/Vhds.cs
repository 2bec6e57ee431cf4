using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

using Alphaleonis.Win32.Filesystem;

#if RESTOREDATA
using RestoreData.Resources;
#else
using BackupSettings.Resources;
#endif
using BackupUtilities;


namespace BackupSettings.Model {
	public partial class Vhds : IDataErrorInfo, INotifyPropertyChanged {
		public static Vhds CreateNewVhd() {
			return new Vhds();
		}

		/// <summary>
		/// Numeric arguments are hexadecimal text, so "200" gives 512, and non-hex text throws.
		/// letters must not be null. Only "1" marks a parent.
		/// </summary>
		public static Vhds CreateVhd(String id, String name, String root, String path, String date, String sig, String letters, String parentVhd, String capacityStr, String capacity, String fileTotal, String byteTotal, String bytesPerSector, String attached) {

			var result = new Vhds {
				VhdId = id,
				VhdName = name,
				VhdRoot = root,
				VhdPath = path,
				VhdDate = date,
				VhdDeviceSignature = sig,
				VhdDriveLetters = CleanupDeviceString(ref letters),
				IsVhdParent = (parentVhd == "1") ? true : false,
				VhdCapacityStr = capacityStr,
				VhdCapacity = Convert.ToUInt64(capacity, 16),
				VhdFileTotal = Convert.ToUInt64(fileTotal, 16),
				VhdByteTotal = Convert.ToUInt64(byteTotal, 16),
			};
			result.VhdByteDisplay = BackupUtilities.ExtensionMethods.ToFileSize(result.VhdByteTotal, 1);
			result.VhdBytesPerSector = Convert.ToUInt32(bytesPerSector, 16);
			// Assigned through the property so the display text is filled in. An Unknown status
			// leaves VhdAttachDisplay null, because the setter ignores a value equal to the
			// default.
			result.VhdAttachStatus = (VhdAttachStatus)(Convert.ToUInt32(attached, 16));

			return result;
		}

		/// <summary>
		/// Protected so instances come from the factory methods or from subclasses.
		/// </summary>
		protected Vhds() { }

		/// <summary>
		/// Replace removes every match, not just the ends, so " E F" becomes "EF". Through ref, the
		/// caller's variable is rewritten too.
		/// </summary>
		private static String CleanupDeviceString(ref String sz) {
			if (sz.StartsWith("  ")) {
				sz = sz.Replace("  ", String.Empty);
			}
			if (sz.StartsWith(" ")) {
				sz = sz.Replace(" ", String.Empty);
			}
			if (sz.EndsWith("  ")) {
				sz = sz.Replace("  ", String.Empty);
			}
			if (sz.EndsWith(" ")) {
				sz = sz.Replace(" ", String.Empty);
			}
			// Matches only when none of the steps above fired, since each of them removes that run
			// of spaces.
			sz = sz.Replace("ATA_    ", String.Empty);

			return sz;
		}


		//
		// VhdId
		//
		public String VhdId { get; set; }

		//
		// VhdName
		//
		public String VhdName { get; set; }

		//
		// VhdPath
		//
		public String VhdPath { get; set; }

		//
		// VhdRoot
		//
		public String VhdRoot { get; set; }

		//
		// VhdDate
		//
		public String VhdDate { get; set; }

		//
		// VhdCapacity
		//
		public UInt64 VhdCapacity { get; set; }
		public String VhdCapacityStr { get; set; }

		//
		// VhdTotalFiles
		//
		public UInt64 VhdFileTotal { get; set; }

		//
		// VhdTotalBytes
		//
		public UInt64 VhdByteTotal { get; set; }

		//
		// VhdByteDisplay
		//
		public String VhdByteDisplay { get; set; }

		//
		// VhdDriveLetters
		//
		public String VhdDriveLetters { get; set; }

		//
		// VhdDeviceSignature
		//
		public String VhdDeviceSignature { get; set; }

		//
		// VhdBytesPerSector
		//
		public UInt32 VhdBytesPerSector { get; set; }

		//
		// VhdAttachStatus
		//
		public Boolean IsVhdAvailable => (_VhdAttachStatus.HasFlag(BackupUtilities.VhdAttachStatus.Attached) || _VhdAttachStatus.HasFlag(BackupUtilities.VhdAttachStatus.Available));

		private VhdAttachStatus _VhdAttachStatus = VhdAttachStatus.Unknown;
		public VhdAttachStatus VhdAttachStatus {
			get {
				return _VhdAttachStatus;
			}
			set {
				// Values other than the four named ones keep the previous display text. Only
				// VhdAttachDisplay is announced, so bindings to IsVhdAttached or IsVhdAvailable
				// are not notified.
				if (_VhdAttachStatus != value) {
					_VhdAttachStatus = value;
					switch (value) {
						case VhdAttachStatus.Unknown:
						VhdAttachDisplay = AppStrings.App_Unknown;
						break;
						case VhdAttachStatus.NotAvailable:
						VhdAttachDisplay = AppStrings.App_Disconnected;
						break;
						case VhdAttachStatus.Available:
						VhdAttachDisplay = AppStrings.App_Detached;
						break;
						case VhdAttachStatus.Attached:
						VhdAttachDisplay = AppStrings.App_Attached;
						break;
					}
					OnPropertyChanged("VhdAttachDisplay");
				}
			}
		}
		public String VhdAttachDisplay { get; set; }


		public event PropertyChangedEventHandler PropertyChanged;


		private void OnPropertyChanged(String propertyName) {
			if (this.PropertyChanged != null) {
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}


		public IList<DirectoryInfo> GetVhdDriveLetterList() {
			// Only spaces are skipped here, so "EF" yields E:\ and F:\.
			return VhdDriveLetters.Where(x => x != ' ').Select(x => new DirectoryInfo(x + ":\\")).ToList();
		}

		public IEnumerable GetVhdDriveLetters() {
			// Yields boxed chars, skipping spaces and NUL.
			foreach (var c in VhdDriveLetters) {
				switch (c) {
					case ' ':
					case '\0':
					continue;
				}
				yield return c;
			}
		}


		public Boolean IsVhdAttached => (_VhdAttachStatus == VhdAttachStatus.Attached);

		public Boolean IsVhdParent { get; set; }
		public String DriveLetterDisplay {
			get {
				String display = null;
				// Only uppercase C to Z count. "EF" gives "E:\ F:\ " with a trailing space, and no
				// match returns null.
				for (int i = 0; i < VhdDriveLetters.Length; i++) {
					if ((VhdDriveLetters[i] >= 'C') && (VhdDriveLetters[i] <= 'Z')) {
						display += String.Concat(VhdDriveLetters[i], ":\\ ");
					}
				}
				return display;
			}
		}

		public String DeviceImage {
			get {
				return "pack://application:,,,/AppImages;component/Images/HDD-small-vhd.png";
			}
		}

		public String DeviceImageSelected {
			get {
				return "pack://application:,,,/AppImages;component/Images/HDD-chk-vhd.png";
			}
		}


		//
		//	IDataErrorInfo interface
		//
		String IDataErrorInfo.Error => null;

		String IDataErrorInfo.this[string propertyName] => this.GetValidationError(propertyName);

		private static readonly string[] ValidatedProperties = {
			"deviceid", "interface"
		};

		public bool IsValid {
			get {
				foreach (var property in ValidatedProperties) {
					if (GetValidationError(property) != null) {
						return false;
					}
				}

				return true;
			}
		}

		string GetValidationError(String propertyName) {
			return null;
		}

		string ValidateDeviceID() {

			return null;
		}

		string ValidateDeviceInterface() {

			return null;
		}

		static bool IsStringMissing(string value) {
			return String.IsNullOrEmpty(value) || value.Trim() == String.Empty;
		}
	}
}
