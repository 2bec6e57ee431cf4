using System;
using System.ComponentModel;
using System.Windows;

using BackupUtilities;
#if RESTOREDATA
using RestoreData;
using RestoreData.DataAccess;
using RestoreData.Resources;
#else
using BackupSettings.DataAccess;
using BackupSettings.Resources;
#endif

namespace BackupSettings.Model {
	public class BackupTargets : INotifyPropertyChanged {
		public BackupTargets(String root, String label, Int64 cap, Int64 free, DeviceInterfaces type, Boolean isConnected) {
			Initialize(root, root, label, cap, free, type, isConnected);
		}

		public BackupTargets(String root, String display, String label, Int64 cap, Int64 free, DeviceInterfaces type, Boolean isConnected) {
			Initialize(root, display, label, cap, free, type, isConnected);
		}

		private void Initialize(String root, String display, String label, Int64 cap, Int64 free, DeviceInterfaces type, Boolean isConnected) {
			// Requires the main window to be a MainWindow and root to be non-empty, otherwise the
			// lookups below throw.
			var app = Application.Current.MainWindow as MainWindow;

			RootDir = root;
			Display = display;
			VolumeLabel = label;
			Capacity = (UInt64)cap;
			FreeSpace = (UInt64)free;
			Type = type;
			IsConnected = isConnected;
			IsSourceDevice = app.devices.mSourceDevicePtr.DeviceLetters.Contains(root[0].ToString());

			// The network node has no size, so CapacityStr and FreeSpaceStr stay null for it.
			if (root != AppStrings.ItemBrowser_NodeNetwork) {
				CapacityStr = BackupUtilities.ExtensionMethods.ToFileSize(Capacity);
				FreeSpaceStr = BackupUtilities.ExtensionMethods.ToFileSize(FreeSpace);
				TooltipHeader = root[0].ToString() + ": <" + VolumeLabel + ">";

				// A lowercase drive letter marks a disconnected drive, and only the tooltip suffix
				// reflects it.
				if (char.IsLower(root[0])) {
					TooltipHeaderDis = " " + AppStrings.App_Disconnected;
				}

				// A UNC root such as \\server\share gains the DosPath flag that
				// IsMappedNetworkDevice reads.
				if (root.StartsWith("\\\\")) {
					Type |= DeviceInterfaces.DosPath;
				}
			} else {
				TooltipHeader = display;
			}

			// Runs last and replaces Type outright, so a flag added above is lost when the passed
			// type is exactly Volume and the letter is in the lookup.
			if ((type == DeviceInterfaces.Volume) && DeviceRepository.mDriveTypeLookup.ContainsKey(RootDir[0])) {
				Type = DeviceRepository.mDriveTypeLookup[RootDir[0]];
			}
		}

		private bool _isTargetSelected;

		public bool IsTargetSelected {
			get {
				return _isTargetSelected;
			}
			set {
				if (_isTargetSelected == value)
					return;

				_isTargetSelected = value;
				OnPropertyChanged("IsTargetSelected");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;


		private void OnPropertyChanged(String propertyName) {
			if (this.PropertyChanged != null) {
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		public String RootDir { get; set; }

		public String Display { get; set; }

		public String VolumeLabel { get; set; }

		public UInt64 Capacity { get; set; }

		public String CapacityStr { get; set; }

		public UInt64 FreeSpace { get; set; }

		public String FreeSpaceStr { get; set; }

		public String TooltipHeader { get; set; }

		public String TooltipHeaderDis { get; set; }

		public DeviceInterfaces Type { get; set; }

		public Boolean IsConnected { get; set; }

		public Boolean IsSourceDevice { get; set; }

		public Boolean IsOneDrive => Type.HasFlag(DeviceInterfaces.OneDrive);

		public Boolean IsNetworkDevice => Type.HasFlag(DeviceInterfaces.Network);

		public Boolean IsMappedNetworkDevice => Type.HasFlag(DeviceInterfaces.DosPath);

		public Boolean IsUsbDevice => Type.HasFlag(DeviceInterfaces.Usb);

		public Boolean IsSdDevice => Type.HasFlag(DeviceInterfaces.Sd);

		public Boolean IsExtBootDevice => Type.HasFlag(DeviceInterfaces.Usb) || Type.HasFlag(DeviceInterfaces.Sd) || Type.HasFlag(DeviceInterfaces.UasP);

		/// <summary>
		/// Removable USB media counts as a flash drive unless it is also flagged SD.
		/// </summary>
		public Boolean IsFlashDrive => (Type.HasFlag(DeviceInterfaces.Removable) && Type.HasFlag(DeviceInterfaces.Usb) && !Type.HasFlag(DeviceInterfaces.Sd));
	}
}
