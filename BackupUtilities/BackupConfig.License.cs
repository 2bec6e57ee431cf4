/*
 * Each property is a thin wrapper that reads or writes one fixed key through GetSetting/SetSetting
 * or GetBool/SetBool, so every read goes back to the settings store and nothing is cached here.
 * BitLockerNotChecked is the only value not stored; it is derived from two stored flags.
 */
using System;

namespace BackupUtilities
{
    /// <summary>
    /// Activation and subscription data (014) and the BitLocker state of the backup drive (015),
    /// kept in the settings file.
    /// </summary>
    public partial class BackupConfig
    {
        /// <summary>
        /// The key strings are the stored names, so renaming one would leave the value saved under
        /// the old key unread.
        /// </summary>
        public string LicenseKey
        {
            get { return GetSetting("LicenseKey"); }
            set { SetSetting("LicenseKey", value); }
        }

        public string OrderNumber
        {
            get { return GetSetting("OrderNumber"); }
            set { SetSetting("OrderNumber", value); }
        }

        // Date of the last good order check, "yyyy-MM-dd"
        public string LastOrderUpdate
        {
            get { return GetSetting("LastOrderUpdate"); }
            set { SetSetting("LastOrderUpdate", value); }
        }

        // Hardware id (MAC) the licence is bound to
        public string UniqueId
        {
            get { return GetSetting("UniqueId"); }
            set { SetSetting("UniqueId", value); }
        }

        public bool ConfigWinPE
        {
            get { return GetBool("ConfigWinPE"); }
            set { SetBool("ConfigWinPE", value); }
        }

        // BitLocker support not yet detected
        public bool BitLockerNotChecked
        {
            // True only while both flags are false; setting either one ends it. If both are true,
            // this is false as well.
            get { return !BitLockerSupported && !BitLockerNotSupported; }
        }

        public bool BitLockerSupported
        {
            get { return GetBool("BitLockerSupported"); }
            set { SetBool("BitLockerSupported", value); }
        }

        /// <summary>
        /// Kept as its own flag rather than the negation of BitLockerSupported, so "not yet
        /// checked" can be told apart from "checked and unsupported".
        /// </summary>
        public bool BitLockerNotSupported
        {
            get { return GetBool("BitLockerNotSupported"); }
            set { SetBool("BitLockerNotSupported", value); }
        }

        public bool BitLockerTpmSupport
        {
            get { return GetBool("BitLockerTpmSupport"); }
            set { SetBool("BitLockerTpmSupport", value); }
        }

        public bool BitLockerEnabled
        {
            get { return GetBool("BitLockerEnabled"); }
            set { SetBool("BitLockerEnabled", value); }
        }

        public bool BitLockerLocked
        {
            get { return GetBool("BitLockerLocked"); }
            set { SetBool("BitLockerLocked", value); }
        }
    }
}
