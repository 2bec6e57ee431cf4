/*
 * Manages BitLocker on the machine's volumes through the WMI Win32_EncryptableVolume and Win32_Tpm
 * classes, and records the results in the shared BackupConfig singleton and the encryption log.
 * Each public volume method follows the same path. It removes spaces from a drive-letter string
 * and skips letters whose root holds a BCD store or that fail ValidDriveLetter. It then reruns the
 * volume query, matches a volume by the first character of its DriveLetter and binds a
 * ManagementObject by DeviceID. Finally it reads the protection status before calling the
 * protector, lock, unlock or encrypt methods. EncryptBackupDeviceVolumes and ToggleAutoUnlock both
 * go through the private Int_ToggleAutoUnlock to set up external-key auto unlock.
 */
using System;
using System.Management;
using System.IO;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using Environment = System.Environment;
using File = Alphaleonis.Win32.Filesystem.File;
using BackupUtilities;

namespace EncryptionEngine
{
    /// <summary>
    /// Holds no per-instance state, because both fields are static. Every instance shares one log,
    /// and the flags it writes are visible to any code reading BackupConfig.Instance. Those flags
    /// are BitLockerSupported, BitLockerNotSupported, BitLockerTpmSupport, BitLockerEnabled and
    /// BitLockerLocked.
    /// </summary>
    public class BitLockerObject
    {
        /// <summary>
        /// A single static logger for the Encryption log file. Every method writes its progress and
        /// the WMI return codes here, each line prefixed with a method name.
        /// </summary>
        private static Logging mLog = new Logging(Logging.LogFile.Encryption);
        /// <summary>
        /// Captured once when the type is initialised. Every read and write of the BitLocker flags
        /// goes to this same singleton instance.
        /// </summary>
        private static BackupUtilities.BackupConfig mBackupConfig = BackupUtilities.BackupConfig.Instance;

        // determine status of BitLocker
        public void GetStatus()
        {
            // Detection runs only while BitLockerNotChecked is set. This method never clears that
            // flag itself, so repeated calls repeat the checks for as long as the flag stays set.
            if (mBackupConfig.BitLockerNotChecked)
            {
                // In WinPE the method returns before any WMI query, so BitLockerTpmSupport is left
                // at whatever value it already had.
                if (mBackupConfig.ConfigWinPE == true)
                {
                    mBackupConfig.BitLockerNotSupported = true;
                    mLog.LogText("GetStatus: BitLocker Not Supported in WinPE!");
                    return;
                }
                // The TPM probe runs before the edition test, so BitLockerTpmSupport is recorded
                // even on an edition that is then marked unsupported. The ternary only copies the
                // bool returned by IsTpmConnected.
                mBackupConfig.BitLockerTpmSupport = IsTpmConnected() ? true : false;
                // Edition gate: when IsProVersion is false, BitLockerNotSupported is raised and
                // the method returns without setting BitLockerSupported.
                if (!OSVersionInfo.IsProVersion)
                {
                    mBackupConfig.BitLockerNotSupported = true;
                    mLog.LogText("GetStatus: Unsupported OS for BitLocker!");
                    return;
                }
                // Reached only outside WinPE on a Pro edition. Whether a TPM is present does not
                // affect this flag.
                mBackupConfig.BitLockerSupported = true;
            }
        }

        /// <summary>
        /// Checks if a TPM chip is active and connected 
        /// </summary>
        /// <returns>true if a TPM chip is active and connected </returns>
        private bool IsTpmConnected()
        {
            // Starts false. A missing provider, no TPM instance, a nonzero status, a false
            // activation flag or any exception therefore all yield false.
            bool result = false;

            try
            {
                UInt32 retval = 0;
                object[] inparams = null;
                // Binds the Win32_Tpm class in the Security\MicrosoftTpm namespace. Any failure
                // while enumerating its instances lands in the catch below, and the method returns
                // false.
                var tpm = new ManagementClass(@"/root/CIMv2/Security/MicrosoftTpm:Win32_Tpm");
                var tpmInstances = tpm.GetInstances();
                ManagementObject instance = null;
                // Only the first instance from the enumerator is examined. Any further TPM
                // instances are ignored.
                ManagementObjectCollection.ManagementObjectEnumerator tpmenu = tpmInstances.GetEnumerator();
                if (!tpmenu.MoveNext())
                {
                    mLog.LogError("ConnectTPMProv: MoveNext failed");
                }
                else
                {
                    instance = (ManagementObject)tpmenu.Current;
                }

                if (instance != null)
                {
                    mLog.LogText($"IsTpmConnected: ConnectTPMProv: TPM Present=true");
                    // IsActivated reports through an out parameter. The object[] overload of
                    // InvokeMethod writes out values back into the array, so inparams[0] is seeded
                    // with false and read after the call.
                    inparams = new object[1];
                    inparams[0] = false;
                    // The method's return status is cast to UInt32. If the invocation itself
                    // fails, it throws and is handled by the catch below.
                    retval = (UInt32)instance.InvokeMethod("IsActivated", inparams);
                    // Activation is judged by the call's return status and the returned flag:
                    // both must report success to give true.
                    if (retval != 0 || !Convert.ToBoolean(inparams[0]))
                    {
                        Console.WriteLine("The WMI method call {0} returned error status {1}", "IsActivated", retval);
                        mLog.LogError("ConnectTPMProv: TPM Active=false");
                    }
                    else
                    {
                        result = true;
                        Console.WriteLine("TPM Status: {0}", retval);
                        mLog.LogText($"ConnectTPMProv: TPM Active=true");
                    }
                }
                else
                {
                    mLog.LogText($"IsTpmConnected: ConnectTPMProv: TPM Present=false");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the caller only ever sees the bool.
                mLog.LogError("IsTpmConnected: Exception error=" + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Enables use of TPM to recover keys
        /// </summary> 
        /// <param name="driveLetters">drive letters to process</param> 
        /// <returns>true if successful</returns>
        public bool EnableTpmProtector(string driveLetters)
        {
            // Set true only after the system volume's passphrase protector has been deleted and a
            // TPM protector added.
            bool result = false;
            // The searcher is kept and reused. Each Get() call below runs the query afresh, so the
            // count here and each per-letter scan see the current volume set.
            ManagementObjectSearcher drives = new ManagementObjectSearcher(
                                            "root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                            "SELECT * FROM Win32_EncryptableVolume");

            int vols = drives.Get().Count;
            mLog.LogText($"EnableTpmProtector: Backup device volume count=" + vols.ToString());
            // At least two encryptable volumes must exist. With one or none the method returns
            // false before touching any drive.
            if (vols < 2)
            {
                mLog.LogError("EnableTpmProtector: Error-> Backup device volume count < 2");
                return false;
            }

            // Normalises the letter list, e.g. "d e" becomes "DE". Each remaining character is
            // then handled on its own.
            string drives2Encrypt = driveLetters.ToUpper().Replace(" ", string.Empty);
            for (int driveIdx = 0; driveIdx < drives2Encrypt.Length; driveIdx++)
            {
                char driveLetter = drives2Encrypt[driveIdx];
                if (BackupUtilities.BackupUtil.ValidDriveLetter(driveLetter))
                {
                    // Letters whose root holds a BCD store under \Boot or \EFI\Microsoft\Boot are
                    // skipped without changing result.
                    if (File.Exists(driveLetter.ToString() + @":\Boot\BCD") || File.Exists(driveLetter.ToString() + @":\EFI\Microsoft\Boot\BCD"))
                    {
                        mLog.LogText("EnableTpmProtector: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                        continue;
                    }

                    // Get system drive
                    if (driveLetter == Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToUpper()[0])
                    {
                        // Reached only for the letter equal to the first character of the Windows
                        // folder path, e.g. 'C' for C:\Windows. Any other valid letter falls
                        // through with no action.
                        foreach (ManagementObject wmiObject in drives.Get())
                        {
                            try
                            {
                                // Volumes are matched on the upper-cased first character of
                                // DriveLetter, so "c:" matches 'C'. Volumes without a letter are
                                // passed over.
                                if (wmiObject["DriveLetter"] != null && wmiObject["DriveLetter"].ToString().ToUpper()[0] == driveLetter)
                                {
                                    // only process matching devices
                                    string protectionStatusStr = string.Empty;
                                    // Binds the volume by quoting its DeviceID in the object path,
                                    // so the BitLocker methods run on that exact instance.
                                    ManagementObject mBitLocker = new ManagementObject("root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                                                                    "Win32_EncryptableVolume.DeviceID='" + wmiObject["DeviceID"]?.ToString() + "'", null);

                                    ManagementBaseObject protectResult = (ManagementBaseObject)mBitLocker.InvokeMethod("GetProtectionStatus", null, null);
                                    ManagementBaseObject encryptResult = (ManagementBaseObject)mBitLocker.InvokeMethod("GetConversionStatus", null, null);

                                    // A missing ProtectionStatus leaves the string empty. It then
                                    // matches none of the mapped codes and is logged as empty
                                    // text.
                                    if (protectResult["ProtectionStatus"] != null)
                                    {
                                        protectionStatusStr = protectResult["ProtectionStatus"].ToString();
                                    }

                                    // Codes 0, 1 and 2 are turned into readable text for the log
                                    // line. Any other value is logged as it is.
                                    string protection = protectionStatusStr;
                                    if (protection == "0")
                                    {
                                        protection = "BitLocker protection off";
                                    }
                                    else if (protection == "1")
                                    {
                                        protection = "BitLocker Protection on (unlocked)";
                                    }
                                    else if (protection == "2")
                                    {
                                        protection = "BitLocker Protection on (locked)";
                                    }
                                    mLog.LogText($"EnableTpmProtector: {driveLetter}: " + protection + ", " + wmiObject["DeviceID"]?.ToString());

                                    if (protection != "0")
                                    {
                                        // Get the password key protector
                                        string keyProtectorID = string.Empty;
                                        // The parameter objects come from the searched instance
                                        // while the calls go to mBitLocker. Both are
                                        // Win32_EncryptableVolume objects for the same volume, so
                                        // the parameter layout matches.
                                        ManagementBaseObject inParams1 = wmiObject.GetMethodParameters("GetKeyProtectors");
                                        // Type 8 selects the protectors that the log lines call
                                        // the password key protector. Only the first ID returned
                                        // is used.
                                        inParams1["KeyProtectorType"] = 8;

                                        ManagementBaseObject getKeyResult1 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetKeyProtectors",
                                                                                                inParams1, null);
                                        // returnValue is converted through its string form. Any
                                        // nonzero status returns false at once, so no later
                                        // letters are processed.
                                        if (Convert.ToUInt64(getKeyResult1["returnValue"].ToString()) == 0)
                                        {
                                            mLog.LogText("EnableTpmProtector: GetKeyProtectors -> Successful");
                                            object[] objKeyVol2 = { 4, string.Empty };
                                            // The seed array is replaced by the WMI result, which
                                            // lists the IDs of every matching protector. An empty
                                            // array means there are none, and the method returns
                                            // false.
                                            objKeyVol2 = (object[])getKeyResult1["VolumeKeyProtectorID"];
                                            if (objKeyVol2.Length != 0)
                                            {
                                                keyProtectorID = objKeyVol2[0].ToString();
                                                mLog.LogText("EnableTpmProtector: VolumeKeyProtectorID -> Password key protector found");
                                            }
                                            else
                                            {
                                                mLog.LogError("EnableTpmProtector: VolumeKeyProtectorID -> Password key protector not found");
                                                return false;                                                
                                            }
                                        }
                                        else
                                        {
                                            mLog.LogError("EnableTpmProtector: VolumeKeyProtectorID error=" + getKeyResult1["returnValue"]?.ToString());
                                            return false;
                                        }
                                        
                                        // Remove the password protector
                                        ManagementBaseObject inParams2 = wmiObject.GetMethodParameters("DeleteKeyProtector");
                                        // Removes exactly the protector found above, by its ID.
                                        inParams2["VolumeKeyProtectorID"] = keyProtectorID;
   
                                        ManagementBaseObject getKeyResult2 = (ManagementBaseObject)mBitLocker.InvokeMethod("DeleteKeyProtector",
                                                                                                inParams2, null);
                                        // A nonzero status from the delete returns false
                                        // immediately, and no later letters are processed.
                                        if (Convert.ToUInt64(getKeyResult2["returnValue"].ToString()) != 0)
                                        {
                                            mLog.LogError("ProtectKeyWithTPM: DeleteKeyProtector error=" + getKeyResult2["returnValue"]?.ToString());
                                            return false;
                                        }
                                        mLog.LogText("ProtectKeyWithTPM: DeleteKeyProtector -> successful");


                                        // Add TPM key protector
                                        ManagementBaseObject inParams3 = wmiObject.GetMethodParameters("ProtectKeyWithTPM");
                                        // ProtectKeyWithTPM is given only a friendly name. On
                                        // success the shared BitLockerEnabled flag is raised
                                        // together with result.
                                        inParams3["FriendlyName"] = "Recovery Protection";
                                        ManagementBaseObject getKeySuccess3 = (ManagementBaseObject)mBitLocker.InvokeMethod("ProtectKeyWithTPM",
                                                                                              inParams3, null);

                                        if (Convert.ToUInt64(getKeySuccess3["returnValue"].ToString()) != 0)
                                        {
                                            mLog.LogError("ProtectKeyWithTPM: ProtectKeyWithPassphrase error=" + getKeySuccess3["returnValue"]?.ToString());
                                            return false;
                                        }
                                        mLog.LogText("ProtectKeyWithTPM: ProtectKeyWithPassphrase -> successful");
                                        

                                        mBackupConfig.BitLockerEnabled = true;
                                        result = true;
                                        mLog.LogText("ProtectKeyWithTPM: Succeeded");
                                    }
                                    // Once the matching volume has been handled, the volume loop
                                    // ends, so each letter acts on at most one volume.
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception from any WMI step is logged, and the loop moves on
                                // to the next volume. result keeps its earlier value.
                                mLog.LogError("ProtectKeyWithTPM: Exception error=" + ex.Message);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Retrieve the installed Windows Home BitLocker 48 digit encryption recovery key used to unlock the encrypted drive
        /// </summary> 
        /// <param name="letter">drive letter containing key</param> 
        /// <returns>48 digit encryption recovery key on success, string.Empty on failure</returns>
        public string GetWinHomeEncryptionKey(char letter)
        {
            // Scans every encryptable volume and returns the numerical password of the first
            // matching volume that has protection on and a numerical protector. In every other
            // case it returns string.Empty.
            ManagementObjectSearcher drives = new ManagementObjectSearcher(
                                            "root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                            "SELECT * FROM Win32_EncryptableVolume");
 
            foreach (ManagementObject wmiObject in drives.Get())
            {
                try
                {
                    // The parameter is compared, exactly as passed, with the upper-cased volume
                    // letter. A caller must pass an upper-case letter such as 'D'; 'd' never
                    // matches.
                    if (wmiObject["DriveLetter"] != null && wmiObject["DriveLetter"].ToString().ToUpper()[0] == letter)
                    {
                        // Only the first slot, the protection status, is filled and read in this
                        // method.
                        string[] encyptStatus = new string[3] { "Unknown", "Unknown", "Unknown" };
                        ManagementObject mBitLocker = new ManagementObject("root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                                                        "Win32_EncryptableVolume.DeviceID='" + wmiObject["DeviceID"]?.ToString() + "'", null);

                        ManagementBaseObject protectResult = (ManagementBaseObject)mBitLocker.InvokeMethod("GetProtectionStatus", null, null);

                        if (protectResult["ProtectionStatus"] != null)
                        {
                            encyptStatus[0] = protectResult["ProtectionStatus"].ToString();
                        }

                        string protection = encyptStatus[0];
                        if (protection == "0")
                        {
                            protection = "BitLocker protection off";
                        }
                        else if (protection == "1")
                        {
                            protection = "BitLocker Protection on (unlocked)";
                        }
                        else if (protection == "2")
                        {
                            protection = "BitLocker Protection on (locked)";
                        }
                        mLog.LogText($"EncryptBackupDeviceVolumes: {letter}: " + protection + ", " + wmiObject["DeviceID"]?.ToString());

                        // Both mapped states 1 and 2 start with this text, so locked and unlocked
                        // volumes continue. Status 0, empty or unknown falls through to the next
                        // volume.
                        if (protection.StartsWith("BitLocker Protection on"))
                        {
                            // Double check the drive letter
                            string driveMatchLetter = wmiObject["DriveLetter"]?.ToString();
                            // Repeats the letter match by reading the same property again. It
                            // passes whenever the outer test passed.
                            if (!string.IsNullOrEmpty(driveMatchLetter) && driveMatchLetter.ToUpper()[0] == letter)
                            {
                                string keyID = string.Empty;

                                ManagementBaseObject inParams1 = wmiObject.GetMethodParameters("GetKeyProtectors");
                                // Type 3 selects numerical-password protectors. The password of
                                // the first one returned becomes the result.
                                inParams1["KeyProtectorType"] = 3;
                                ManagementBaseObject getKeyResult1 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetKeyProtectors",
                                    inParams1, null);

                                if (Convert.ToUInt64(getKeyResult1["returnValue"].ToString()) == 0)
                                {
                                    mLog.LogText("GetWinHomeEncryptionKey: GetKeyProtectors key found!");
                                    object[] objKeyVol1 = { 4, string.Empty };
                                    objKeyVol1 = (object[])getKeyResult1["VolumeKeyProtectorID"];
                                    // If the query succeeds but returns no IDs, the scan continues
                                    // with the next volume without logging anything.
                                    if (objKeyVol1.Length != 0)
                                    {
                                        ManagementBaseObject inParams2 = wmiObject.GetMethodParameters("GetKeyProtectorNumericalPassword");
                                        inParams2["VolumeKeyProtectorID"] = objKeyVol1[0];
                                        ManagementBaseObject getKeyResult2 = (ManagementBaseObject)wmiObject.InvokeMethod("GetKeyProtectorNumericalPassword",
                                            inParams2, null);

                                        // Returns as soon as a password is read. If
                                        // NumericalPassword is null, the ToString call throws, the
                                        // catch logs it, and later volumes are still tried.
                                        return getKeyResult2["NumericalPassword"].ToString();
                                    }
                                }
                                else
                                {
                                    mLog.LogText("GetWinHomeEncryptionKey: GetKeyProtectors no keys found");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    mLog.LogError("GetWinHomeEncryptionKey: Exception error=" + ex.Message);
                }
            }
            // Reached when no volume matched, none had protection on, none had a numerical
            // protector, or every attempt threw.
            return string.Empty;
        }

        /// <summary>
        /// Encypt backup devices drives 
        /// </summary> 
        /// <param name="servicePipe">pipe used to report encryption progress</param> 
        /// <param name="driveLetters">drive letters to process</param> 
        /// <param name="encPass">password to use for encryption</param> 
        /// <param name="encNumPath">location to write recovery key</param> 
        /// <param name="encLevel">encryption level</param> 
        /// <param name="encAutoUnlock">enable auto unlock</param> 
        /// <param name="synchronous">encrypt synchronously</param> 
        /// <returns>true if successful</returns>
        public bool EncryptBackupDeviceVolumes(PipeServer servicePipe, string driveLetters, string encPass, string encNumPath, 
                                                UInt32 encLevel, bool encAutoUnlock, bool synchronous)
        {
            // Set true once a numerical key has been saved, or once Encrypt succeeds, on any
            // volume.
            bool result = false;
            ManagementObjectSearcher drives = new ManagementObjectSearcher(
                                            "root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                            "SELECT * FROM Win32_EncryptableVolume");

            int vols = drives.Get().Count;
            mLog.LogText($"EncryptBackupDeviceVolumes: Backup device volume count=" + vols.ToString());
            // Uses the same two-volume minimum as EnableTpmProtector. Below it nothing is
            // encrypted and false is returned.
            if (vols < 2)
            {
                mLog.LogError("EncryptBackupDeviceVolumes: Error-> Backup device volume count < 2");
                return false;
            }

            string drives2Encrypt = driveLetters.ToUpper().Replace(" ", string.Empty);
            for (int driveIdx = 0; driveIdx < drives2Encrypt.Length; driveIdx++)
            {
                char driveLetter = drives2Encrypt[driveIdx];
                if (BackupUtilities.BackupUtil.ValidDriveLetter(driveLetter))
                {
                    // Any letter whose root holds a BCD store, in either location, is left
                    // unencrypted.
                    if (File.Exists(driveLetter.ToString() + @":\Boot\BCD") || File.Exists(driveLetter.ToString() + @":\EFI\Microsoft\Boot\BCD"))
                    {
                        mLog.LogText("EncryptBackupDeviceVolumes: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                        continue;
                    }

                    // The volume query runs again for every letter, so each letter is matched
                    // against the current WMI state.
                    foreach (ManagementObject wmiObject in drives.Get())
                    {
                        try
                        {
                            if (wmiObject["DriveLetter"] != null && wmiObject["DriveLetter"].ToString().ToUpper()[0] == driveLetter)
                            {
                                // The slots hold, in order, the protection status, the conversion
                                // status and the encryption percentage. Each keeps "Unknown" when
                                // WMI omits that value.
                                string[] encyptStatus = new string[3] { "Unknown", "Unknown", "Unknown" };
                                ManagementObject mBitLocker = new ManagementObject("root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                                                                "Win32_EncryptableVolume.DeviceID='" + wmiObject["DeviceID"]?.ToString() + "'", null);

                                ManagementBaseObject protectResult = (ManagementBaseObject)mBitLocker.InvokeMethod("GetProtectionStatus", null, null);
                                ManagementBaseObject encryptResult = (ManagementBaseObject)mBitLocker.InvokeMethod("GetConversionStatus", null, null);

                                if (protectResult["ProtectionStatus"] != null)
                                {
                                    encyptStatus[0] = protectResult["ProtectionStatus"].ToString();
                                }

                                if (encryptResult["ConversionStatus"] != null)
                                {
                                    encyptStatus[1] = encryptResult["ConversionStatus"].ToString();
                                }

                                if (encryptResult["EncryptionPercentage"] != null)
                                {
                                    encyptStatus[2] = encryptResult["EncryptionPercentage"].ToString();
                                }

                                string protection = encyptStatus[0];
                                if (protection == "0")
                                {
                                    protection = "BitLocker protection off";
                                }
                                else if (protection == "1")
                                {
                                    protection = "BitLocker Protection on (unlocked)";
                                }
                                else if (protection == "2")
                                {
                                    protection = "BitLocker Protection on (locked)";
                                }

                                // Conversion codes 0 to 5 map to log text. Every other value,
                                // including "Unknown", is reported as Volume Locked.
                                string encrypted = encyptStatus[1];
                                if (encrypted == "0")
                                {
                                    encrypted = ", Fully Decrypted";
                                }
                                else if (encrypted == "1")
                                {
                                    encrypted = ", Fully Encrypted";
                                }
                                else if (encrypted == "2")
                                {
                                    encrypted = ", Encryption In Progress";
                                }
                                else if (encrypted == "3")
                                {
                                    encrypted = ", Decryption In Progress";
                                }
                                else if (encrypted == "4")
                                {
                                    encrypted = ", Encryption Paused";
                                }
                                else if (encrypted == "5")
                                {
                                    encrypted = ", Decryption Paused";
                                }
                                else
                                {
                                    encrypted = ", Volume Locked";
                                }

                                string percent = string.Empty;
                                // A percentage is shown only for codes 2 to 5 (in progress or
                                // paused), e.g. ", 40% encrypted". If the conversion status was
                                // missing, Convert.ToUInt32("Unknown") throws, the catch logs it,
                                // and this volume is not encrypted.
                                if (Convert.ToUInt32(encyptStatus[1]) > 1 &&
                                    Convert.ToUInt32(encyptStatus[1]) <= 5)
                                {
                                    percent = ", " + encyptStatus[2] + "% encrypted";

                                }
                                // An example line is "D: BitLocker Protection on (unlocked),
                                // Encryption In Progress, 40% encrypted," followed by the
                                // DeviceID.
                                mLog.LogText($"EncryptBackupDeviceVolumes: {driveLetter}: " + protection + encrypted + percent + ", " + wmiObject["DeviceID"]?.ToString());

                                // Only volumes with protection off (status 0) are encrypted. A
                                // volume that is already protected is only logged, and the break
                                // below ends the scan for its letter.
                                if (protection == "BitLocker protection off")
                                {
                                    // With an empty encPass no passphrase protector is added. The
                                    // volume then depends on the protectors added in the steps
                                    // below.
                                    if (encPass != string.Empty)
                                    {
                                        // * Set passphrase key protector (start)
                                        ManagementBaseObject inParams1 = wmiObject.GetMethodParameters("ProtectKeyWithPassphrase");
                                        inParams1["FriendlyName"] = "Recovery Protection";
                                        inParams1["Passphrase"] = encPass;
                                        ManagementBaseObject getKeyResult = (ManagementBaseObject)mBitLocker.InvokeMethod("ProtectKeyWithPassphrase",
                                                                                              inParams1, null);
  
                                        if (Convert.ToUInt64(getKeyResult["returnValue"].ToString()) != 0)
                                        {
                                            mLog.LogError("EncryptBackupDeviceVolumes: ProtectKeyWithPassphrase error=" + getKeyResult["returnValue"]?.ToString());
                                            // A failed protector call breaks out of the volume
                                            // loop for this letter and leaves the volume
                                            // unencrypted. The next letter is still processed.
                                            break;
                                        }

                                        mLog.LogText("EncryptBackupDeviceVolumes: ProtectKeyWithPassphrase succeeded");
                                    }

                                    // Get a numeric key
                                    if (!string.IsNullOrEmpty(encNumPath) || !string.IsNullOrEmpty(BackupUtilities.SiteLicenseConfig.Instance.EncryptionKeyPath))
                                    {
                                        // * Set numeric key protector (start)
                                        ManagementBaseObject inParams2 = wmiObject.GetMethodParameters("ProtectKeyWithNumericalPassword");
                                        // A numerical-password protector is added when either
                                        // encNumPath or the site licence EncryptionKeyPath is set.
                                        // With neither set, this volume gets no recovery password
                                        // here.
                                        inParams2["FriendlyName"] = "Recovery Protection";
                                        ManagementBaseObject getKeyResult = (ManagementBaseObject)mBitLocker.InvokeMethod("ProtectKeyWithNumericalPassword",
                                                                                              inParams2, null);
                                        if (Convert.ToUInt64(getKeyResult["returnValue"].ToString()) != 0)
                                        {
                                            mLog.LogError("EncryptBackupDeviceVolumes: ProtectKeyWithNumericalPassword error=" + getKeyResult["returnValue"]?.ToString());
                                            break;
                                        }
                                        mLog.LogText("EncryptBackupDeviceVolumes: ProtectKeyWithNumericalPassword succeeded");

                                        // save the numeric key created
                                        ManagementBaseObject inParams3 = wmiObject.GetMethodParameters("GetKeyProtectorNumericalPassword");
                                        // Reads back the password of the protector just created,
                                        // using the VolumeKeyProtectorID returned by
                                        // ProtectKeyWithNumericalPassword.
                                        inParams3["VolumeKeyProtectorID"] = getKeyResult["VolumeKeyProtectorID"];
                                        ManagementBaseObject getKeyResult2 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetKeyProtectorNumericalPassword", inParams3, null);
                                        if (Convert.ToUInt64(getKeyResult2["returnValue"].ToString()) != 0)
                                        {
                                            mLog.LogError("EncryptBackupDeviceVolumes: GetKeyProtectorNumericalPassword error=" + getKeyResult["returnValue"]?.ToString());
                                            // If the password cannot be read back,
                                            // DeleteKeyProtectors is called with no parameters
                                            // before giving up on this letter.
                                            mBitLocker.InvokeMethod("DeleteKeyProtectors", null, null);
                                            break;
                                        }
                                        else
                                        {
                                            mLog.LogText("EncryptBackupDeviceVolumes: GetKeyProtectorNumericalPassword succeeded");
                                            // Save the keys
                                            if (!string.IsNullOrEmpty(BackupUtilities.SiteLicenseConfig.Instance.EncryptionKeyPath))
                                            {
                                                // When the site licence path is set it takes
                                                // precedence over encNumPath, and two lines are
                                                // appended. The first holds the passphrase and the
                                                // second the numerical password, each passed through
                                                // AESThenHMAC.SimpleEncryptWithPassword with the
                                                // assembly's Company value as the password.
                                                using (StreamWriter recoveryKey = File.AppendText(BackupUtilities.SiteLicenseConfig.Instance.EncryptionKeyPath + "\\BitLocker Recovery Key.txt"))
                                                {
                                                    // The company name is read from the executing
                                                    // assembly's metadata. Any reader of this file has
                                                    // to derive the same value to use it as the
                                                    // password.
                                                    string company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false)).Company;
                                                    recoveryKey.WriteLine(driveLetter.ToString() + ": -> " + (BackupUtilities.AESThenHMAC.SimpleEncryptWithPassword(encPass, company)));
                                                    recoveryKey.WriteLine(driveLetter.ToString() + ": -> " + (BackupUtilities.AESThenHMAC.SimpleEncryptWithPassword((string)getKeyResult2["NumericalPassword"], company)));
                                                }
                                            }
                                            else
                                            {
                                                // Without a site licence path, the numerical
                                                // password is appended in plain text, e.g. "D: -> "
                                                // followed by the password. Repeated runs add lines
                                                // to the same file.
                                                using (StreamWriter recoveryKey = File.AppendText(encNumPath + "\\BitLocker Recovery Key.txt"))
                                                {
                                                    recoveryKey.WriteLine(driveLetter.ToString() + ": -> " + (string)getKeyResult2["NumericalPassword"]);
                                                }
                                            }
                                            result = true;
                                        }
                                    }

                                    ManagementBaseObject inParams4 = wmiObject.GetMethodParameters("Encrypt");
                                    // On Windows 8, as reported by OSVersionInfo, the requested
                                    // level is passed through unchanged. Otherwise Aes128 maps to
                                    // 0x6 and any other level maps to 0x7.
                                    if (OSVersionInfo.IsWin8)
                                    {
                                        inParams4["EncryptionMethod"] = encLevel;
                                    }
                                    else
                                    {
                                        inParams4["EncryptionMethod"] = encLevel == (uint)PipeServer.EncryptionMethod.Aes128 ? (uint)0x6 : (uint)0x7;
                                    }

                                    // Windows 11 requires use of new flag
                                    if (!OSVersionInfo.IsWin7)
                                    {
                                        // Skipped on Windows 7. A synchronous request selects
                                        // 0x10001, otherwise 0x1 is used; the two values differ
                                        // only in the 0x10000 bit.
                                        inParams4["EncryptionFlags"] = synchronous ? (uint)0x10001 : (uint)0x1;
                                        mLog.LogText($"EncryptBackupDeviceVolumes: Windows 11 EncryptionFlags set");
                                    }

                                    ManagementBaseObject encryptSuccess = (ManagementBaseObject)mBitLocker.InvokeMethod("Encrypt", inParams4, null);

                                    // If Encrypt fails, the volume's key protectors are removed,
                                    // BitLockerSupported is set and the scan for this letter ends.
                                    if (Convert.ToUInt64(encryptSuccess["returnValue"].ToString()) != 0)
                                    {
                                        mLog.LogError("EncryptBackupDeviceVolumes: Encrypt error=" + encryptSuccess["returnValue"]?.ToString());
                                        // Remove key protector
                                        mBitLocker.InvokeMethod("DeleteKeyProtectors", null, null);
                                        mBackupConfig.BitLockerSupported = true;
                                        break;
                                    }

                                    // Windows Home does not support encryption callback, so fake it
                                    if (!OSVersionInfo.IsWin8)
                                    {
                                        // Send conversion to AppMgr every 15 seconds at most until complete
                                        PipeServer.MessageStruct pipeMsg = new PipeServer.MessageStruct();
                                        // The test compares against the raw code "1", but
                                        // encrypted still holds mapped text such as ", Fully
                                        // Decrypted". At least one status poll therefore always
                                        // runs, and the loop ends only once ConversionStatus reads
                                        // "1" (Fully Encrypted).
                                        while (encrypted != "1")
                                        {
                                            // Each pass re-reads the conversion status. A value
                                            // missing from the reply leaves the previous slot
                                            // content in place.
                                            encryptResult = (ManagementBaseObject)mBitLocker.InvokeMethod("GetConversionStatus", null, null);

                                            if (encryptResult["ConversionStatus"] != null)
                                            {
                                                encyptStatus[1] = encryptResult["ConversionStatus"].ToString();
                                            }

                                            if (encryptResult["EncryptionPercentage"] != null)
                                            {
                                                encyptStatus[2] = encryptResult["EncryptionPercentage"].ToString();                                                
                                            }
                                            encrypted = encyptStatus[1];
                                            pipeMsg.id = PipeServer.MessageFlag.EncryptProgress;
                                            // The message carries the raw percentage string, e.g.
                                            // "40", under the EncryptProgress id. The result of
                                            // the send is discarded.
                                            pipeMsg.message = encyptStatus[2];
                                            _ = servicePipe.SendMessage(pipeMsg);
                                            mLog.LogText($"SendMessage=EncryptProgress");

                                            // Wait 15 seconds so we don't flood the UI and service
                                            System.Threading.Thread.Sleep(15000);
                                        }
                                    }

                                    // Reached after Encrypt returns 0 and, where polling applies,
                                    // after the volume reports Fully Encrypted.
                                    mBackupConfig.BitLockerEnabled = true;
                                    result = true;
                                    mLog.LogText("EncryptBackupDeviceVolumes: Encrypt succeeded");

                                    // Do not wait for the drive to be fully encrypted, this will be done
                                    // in SetupWorker
                                    if (encAutoUnlock)
                                    {
                                        // Auto unlock is set up right after Encrypt. Its return
                                        // value is ignored, so a failure there does not change
                                        // result or the flags.
                                        _ = Int_ToggleAutoUnlock(wmiObject, mBitLocker, true);
                                    }
                                }
                                // A matching volume ends the scan for its letter, whether or not
                                // it was encrypted.
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception from any WMI step, or from the status conversion, is
                            // logged, and the remaining volumes are still checked for this letter.
                            mLog.LogError("EncryptBackupDeviceVolumes: Exception error=" + ex.Message);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lock (engage) device  
        /// </summary> 
        /// <param name="driveLetters">drive letter to lock</param> 
        /// <returns>true if success</returns>
        public bool LockBackupDeviceVolumes(string driveLetters)
        {
            // True if at least one volume was locked successfully. In that case BitLockerLocked is
            // raised at the end.
            bool result = false;
            ManagementObjectSearcher drives = new ManagementObjectSearcher(
                                            "root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                            "SELECT * FROM Win32_EncryptableVolume");
            string drives2Lock = driveLetters.ToUpper().Replace(" ", string.Empty);

            for (int driveIdx = 0; driveIdx < drives2Lock.Length; driveIdx++)
            {
                char driveLetter = drives2Lock[driveIdx];
                // Only the \Boot\BCD path is checked here, and before ValidDriveLetter, unlike the
                // encryption methods which also check \EFI\Microsoft\Boot.
                if (File.Exists(driveLetter.ToString() + @":\Boot\BCD"))
                {
                    mLog.LogText("LockBackupDeviceVolumes: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                    continue;
                }
                if (BackupUtilities.BackupUtil.ValidDriveLetter(driveLetter))
                {
                    foreach (ManagementObject wmiObject in drives.Get())
                    {
                        try
                        {
                            // only process matching devices
                            if (wmiObject["DriveLetter"] != null && wmiObject["DriveLetter"].ToString().ToUpper()[0] == driveLetter)
                            {
                                ManagementObject mBitLocker = new ManagementObject("root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                                                                "Win32_EncryptableVolume.DeviceID='" + wmiObject["DeviceID"]?.ToString() + "'", null);

                                ManagementBaseObject getlockstate1 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetProtectionStatus",
                                                                    null, null);
                                ManagementBaseObject getlockstate2 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetConversionStatus",
                                                                    null, null);
                                // A missing value becomes "Unknown". The protection test treats
                                // that as not locked, and the conversion test treats it as not
                                // lockable.
                                string protectionStatusStr = getlockstate1["ProtectionStatus"] == null ? "Unknown" : getlockstate1["ProtectionStatus"].ToString();
                                string conversionStatusStr = getlockstate2["ConversionStatus"] == null ? "Unknown" : getlockstate2["ConversionStatus"].ToString();

                                // Volumes that are already locked (status 2) are left alone.
                                if (protectionStatusStr != "2")
                                {
                                    // Lock is attempted only when the conversion status is 1, 2 or
                                    // 4: Fully Encrypted, Encryption In Progress or Encryption
                                    // Paused in the mapping used by EncryptBackupDeviceVolumes.
                                    if (conversionStatusStr == "1" || conversionStatusStr == "2" || conversionStatusStr == "4")
                                    {
                                        ManagementBaseObject inParams = wmiObject.GetMethodParameters("Lock");
                                        // ForceDismount is requested, so the volume is dismounted
                                        // as part of the lock.
                                        inParams["ForceDismount"] = true;
                                        ManagementBaseObject lockSuccess = (ManagementBaseObject)mBitLocker.InvokeMethod("Lock",
                                                                             inParams, null);
                                        if (Convert.ToUInt64(lockSuccess["returnValue"].ToString()) != 0)
                                        {
                                            mLog.LogError("LockBackupDeviceVolumes: Lock error=" + lockSuccess["returnValue"]?.ToString());
                                        }
                                        else
                                        {
                                            result = true;
                                            mLog.LogText("LockBackupDeviceVolumes: Lock drive succeeded");
                                        }
                                    }
                                    else
                                    {
                                        mLog.LogText("LockBackupDeviceVolumes: Drive already locked");
                                    }
                                }
                                else
                                {
                                    mLog.LogText("LockBackupDeviceVolumes: Drive already locked");
                                }
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            mLog.LogError("LockBackupDeviceVolumes: Exception error=" + ex.Message);
                        }
                    }
                }
            }

            // One success among several letters is enough to set BitLockerLocked.
            if (result)
            {
                mBackupConfig.BitLockerLocked = true;
            }
            return result;
        }

        /// <summary>
        /// Un-lock (disengage) device  
        /// </summary> 
        /// <param name="driveLetters">drive letter to unlock</param> 
        /// <param name="password">passphrase or numerical password</param> 
        /// <returns>1 if a drive was unlocked, otherwise 0</returns>
        public int UnlockBackupDeviceVolumes(string driveLetters, string password)
        {
            // Works as a 0/1 flag, not a count: two unlocked drives still give 1.
            int unlocked = 0;
            ManagementObjectSearcher drives = new ManagementObjectSearcher(
                                           "root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                           "SELECT * FROM Win32_EncryptableVolume");
            string drives2Lock = driveLetters.ToUpper().Replace(" ", string.Empty);

            for (int driveIdx = 0; driveIdx < drives2Lock.Length; driveIdx++)
            {
                char driveLetter = drives2Lock[driveIdx];
                if (File.Exists(driveLetter.ToString() + @":\Boot\BCD"))
                {
                    mLog.LogText("UnlockBackupDeviceVolumes: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                    continue;
                }
                if (BackupUtilities.BackupUtil.ValidDriveLetter(driveLetter))
                {
                    foreach (ManagementObject wmiObject in drives.Get())
                    {
                        try
                        {
                            // only process matching devices
                            if (wmiObject["DriveLetter"] != null && wmiObject["DriveLetter"].ToString().ToUpper()[0] == driveLetter)
                            {
                                ManagementObject mBitLocker = new ManagementObject("root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                                                                "Win32_EncryptableVolume.DeviceID='" + wmiObject["DeviceID"]?.ToString() + "'", null);

                                ManagementBaseObject getlockstate1 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetProtectionStatus",
                                                                        null, null);
                                string protectionStatusStr = getlockstate1["ProtectionStatus"] == null ? "Unknown" : getlockstate1["ProtectionStatus"].ToString();

                                // Only locked volumes (status 2) are tried, and only with a
                                // non-empty password.
                                if (protectionStatusStr == "2" && password != string.Empty)
                                {
                                    ManagementBaseObject inParams = wmiObject.GetMethodParameters("UnlockWithPassphrase");
                                    inParams["Passphrase"] = password;
                                    ManagementBaseObject unlock = (ManagementBaseObject)mBitLocker.InvokeMethod("UnlockWithPassphrase",
                                                                  inParams, null);
                                    if (Convert.ToUInt64(unlock["returnValue"].ToString()) != 0)
                                    {
                                        mLog.LogError("UnlockBackupDeviceVolumes: UnlockWithPassphrase error=" + unlock["returnValue"]?.ToString());

                                        // After the passphrase attempt fails, the same string is
                                        // tried as a numerical password, so a caller can pass
                                        // either kind of secret.
                                        ManagementBaseObject inParams2 = wmiObject.GetMethodParameters("UnlockWithNumericalPassword");
                                        inParams2["NumericalPassword"] = password;
                                        ManagementBaseObject unlock2 = (ManagementBaseObject)mBitLocker.InvokeMethod("UnlockWithNumericalPassword",
                                                                       inParams2, null);
                                        if (Convert.ToUInt64(unlock2["returnValue"].ToString()) == 0)
                                        {
                                            unlocked = 1;
                                            mLog.LogText("UnlockBackupDeviceVolumes: UnlockWithNumericalPassword succeeded");
                                        }
                                        else
                                        {
                                            mLog.LogError("UnlockBackupDeviceVolumes: UnlockWithNumericalPassword  error=" + unlock2["returnValue"]?.ToString());
                                        }
                                    }
                                    else
                                    {
                                        unlocked = 1;
                                        mLog.LogText("UnlockBackupDeviceVolumes: UnlockWithPassphrase succeeded");
                                    }
                                }
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            mLog.LogError("UnlockBackupDeviceVolumes: Exception error=" + ex.Message);
                        }
                    }
                }
            }

            // BitLockerLocked is cleared when any volume unlocked, even if other listed volumes
            // stayed locked.
            if (unlocked == 1)
            {
                mBackupConfig.BitLockerLocked = false;
            }

            return unlocked;
        }

        /// <summary>
        /// Toggles auto unlock on/off
        /// </summary> 
        /// <param name="driveLetters">drive letter to toggle</param> 
        /// <param name="autoUnlock">on/off</param> 
        /// <returns>true if success</returns>
        public bool ToggleAutoUnlock(string driveLetters, bool autoUnlock)
        {
            // Holds the outcome for the most recently handled unlocked volume, because each later
            // one overwrites it. For "D E" where D succeeds and E fails, the method returns false.
            bool result = false;
            ManagementObjectSearcher drives = new ManagementObjectSearcher(
                                           "root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                           "SELECT * FROM Win32_EncryptableVolume");
            // Spaces are removed, so "D E" is processed as 'D' then 'E'.
            string drives2Lock = driveLetters.ToUpper().Replace(" ", string.Empty);

            for (int driveIdx = 0; driveIdx < drives2Lock.Length; driveIdx++)
            {
                char driveLetter = drives2Lock[driveIdx];

                // Do not to alter the drive if boot files exist
                if (File.Exists(driveLetter.ToString() + @":\Boot\BCD"))
                {
                    mLog.LogText("ToggleAutoUnlock: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                    continue;
                }

                if (BackupUtilities.BackupUtil.ValidDriveLetter(driveLetter))
                {
                    foreach (ManagementObject wmiObject in drives.Get())
                    {
                        try
                        {
                            // only process matching devices
                            if (wmiObject["DriveLetter"] != null && wmiObject["DriveLetter"].ToString().ToUpper()[0] == driveLetter)
                            {
                                ManagementObject mBitLocker = new ManagementObject("root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                                                                "Win32_EncryptableVolume.DeviceID='" + wmiObject["DeviceID"]?.ToString() + "'", null);

                                ManagementBaseObject getlockstate1 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetProtectionStatus",
                                                                      null, null);
                                string protectionStatusStr = getlockstate1["ProtectionStatus"] == null ? "Unknown" : getlockstate1["ProtectionStatus"].ToString();

                                // Only toggle unlocked drive
                                if (protectionStatusStr == "1")
                                {                                  
                                    // Only unlocked volumes (status 1) are changed. Locked or
                                    // unprotected volumes leave result as it was.
                                    result = Int_ToggleAutoUnlock(wmiObject, mBitLocker, autoUnlock);
                                }
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            mLog.LogError("ToggleAutoUnlock: Exception error=" + ex.Message);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Get device Status
        /// </summary> 
        /// <param name="arguments">Two parameters: 
        ///                          Object 1 = drive letters to query
        ///                          Object 2 = device status string (returned)
        /// </param>
        /// <returns>status code (-1) on not present, 1=unlocked, 2=locked,
        /// with the auto unlock flag added when auto unlock is enabled</returns>
        public int GetDeviceStatus(Object[] arguments)
        {
            // result carries the last parsed status plus any auto-unlock flag. finalResult keeps
            // the value of the first locked or unlocked drive, and that is what is returned.
            int result = -1;
            int finalResult = -1;
            ManagementObjectSearcher drives = new ManagementObjectSearcher(
                                           "root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                           "SELECT * FROM Win32_EncryptableVolume");

            // arguments[0] supplies the letters. arguments[1] is overwritten with a status string
            // of the same length, holding one character per input position.
            string driveLetters = arguments[0].ToString();
            // The builder starts as a copy of the input so its indexes line up with the characters
            // being scanned. Spaces are kept rather than stripped, to preserve those positions.
            StringBuilder stringBuilder = new StringBuilder(driveLetters, driveLetters.Length);
            int idx = -1;

            // Capitalize
            string drives2Lock = driveLetters.ToUpper();

            foreach (char driveLetter in drives2Lock)
            {
                idx++;
                // A space maps to '0', so the output keeps one status character for every input
                // position.
                if (driveLetter == ' ')
                {
                    stringBuilder[idx] = '0'; // null
                    continue;
                }
                else if (File.Exists(driveLetter.ToString() + @":\Boot\BCD"))
                {
                    mLog.LogText("GetDeviceStatus: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                    stringBuilder[idx] = '0'; // null
                    continue;
                }
                if (!BackupUtilities.BackupUtil.ValidDriveLetter(driveLetter))
                {
                    stringBuilder[idx] = '0'; // null
                    continue;
                }

                bool driveFound = false;
                foreach (ManagementObject wmiObject in drives.Get())
                {
                    try
                    {
                        // only process matching devices
                        if (wmiObject["DriveLetter"] != null && wmiObject["DriveLetter"].ToString().ToUpper()[0] == driveLetter)
                        {
                            driveFound = true;
                            ManagementObject mBitLocker = new ManagementObject("root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                                                            "Win32_EncryptableVolume.DeviceID='" + wmiObject["DeviceID"]?.ToString() + "'", null);

                            ManagementBaseObject getlockstate1 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetProtectionStatus",
                                                                    null, null);
                            string protectionStatusStr = getlockstate1["ProtectionStatus"] == null ? "Unknown" : getlockstate1["ProtectionStatus"].ToString();

                            // An unknown status leaves result unchanged from the previous drive.
                            if (protectionStatusStr != "Unknown")
                            {
                                // Parses the status as base 10, e.g. "2" becomes 2.
                                result = Convert.ToInt32(protectionStatusStr, 10);
                            }

                            // Determine if drive is decypted to update device manager UI
                            if (protectionStatusStr == "1" || protectionStatusStr == "2")
                            {
                                // Drive is unlocked or locked
                                stringBuilder[idx] = protectionStatusStr == "1" ? '1' : '2';

                                ManagementBaseObject inParams = wmiObject.GetMethodParameters("IsAutoUnlockEnabled");
                                ManagementBaseObject isAutoUnlockEnabled = (ManagementBaseObject)mBitLocker.InvokeMethod("IsAutoUnlockEnabled", null, null);
                                // If IsAutoUnlockEnabled fails, no flag is added and the error is
                                // logged, but the drive's character has already been set.
                                if (Convert.ToUInt64(isAutoUnlockEnabled["returnValue"].ToString()) == 0)
                                {
                                    if ((bool)isAutoUnlockEnabled["IsAutoUnlockEnabled"])
                                    {
                                        // The AutoUnlocked flag is ORed into the base status, so a
                                        // caller separates the base code from the flag bits.
                                        result |= (int)PipeServer.BitLockerFlag.AutoUnlocked;
                                    }
                                }
                                else
                                {
                                    mLog.LogError("GetDeviceStatus: UnlockWithNumericalPassword  error=" + isAutoUnlockEnabled["returnValue"]?.ToString());
                                }

                                // Use 1st drive letter found
                                if (finalResult == -1)
                                {
                                    // Only the first locked or unlocked drive sets the return
                                    // value; later drives only change their own character. For "CD
                                    // E" with C locked and auto-unlocking, D absent and E
                                    // unlocked, arguments[1] becomes "2001" and the method returns
                                    // 2 with the AutoUnlocked flag.
                                    finalResult = result;
                                }
                            }
                            else
                            {
                                // Drive is decrypted, so update
                                stringBuilder[idx] = '0'; // '0' = null
                            }
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception resets result to -1. Because the break is skipped, the scan
                        // goes on through later volumes for the same letter.
                        result = -1;
                        mLog.LogError("GetDeviceStatus: Exception error=" + ex.Message);
                    }
                }
                // A letter with no matching encryptable volume is reported as '0'.
                if (!driveFound)
                {
                    stringBuilder[idx] = '0'; // not found
                    continue;
                }
            }
            arguments[1] = stringBuilder.ToString();
            // -1 when no listed drive is locked or unlocked.
            return finalResult;
        }

        /// <summary>
        /// Changes key protector password to new one 
        /// </summary> 
        /// <param name="driveLetters">drive letters to process</param> 
        /// <param name="newPassword">password to set</param> 
        /// <returns>true on success</returns>
        public bool ChangePassword(string driveLetters, string newPassword)
        {
            // True if any volume had its passphrase changed and its protectors re-enabled.
            bool result = false;
            ManagementObjectSearcher drives = new ManagementObjectSearcher(
                                "root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                "SELECT * FROM Win32_EncryptableVolume");

            string drives2Lock = driveLetters.ToUpper().Replace(" ", string.Empty);
            for (int driveIdx = 0; driveIdx < drives2Lock.Length; driveIdx++)
            {
                char driveLetter = drives2Lock[driveIdx];
                if (File.Exists(driveLetter.ToString() + @":\Boot\BCD"))
                {
                    mLog.LogText("ChangePassword: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                    continue;
                }

                if (BackupUtilities.BackupUtil.ValidDriveLetter(driveLetter))
                {
                    foreach (ManagementObject wmiObject in drives.Get())
                    {
                        try
                        {
                            // only process matching devices
                            if (wmiObject["DriveLetter"] != null && wmiObject["DriveLetter"].ToString().ToUpper()[0] == driveLetter)
                            {
                                ManagementObject mBitLocker = new ManagementObject("root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                                                                "Win32_EncryptableVolume.DeviceID='" + wmiObject["DeviceID"]?.ToString() + "'",
                                                                                null);
                                ManagementBaseObject getlockstate1 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetProtectionStatus",
                                                                      null, null);
                                string protectionStatusStr = getlockstate1["ProtectionStatus"] == null ? "Unknown" : getlockstate1["ProtectionStatus"].ToString();

                                // change the password
                                if (protectionStatusStr == "1")
                                {
                                    // * Get Change key protector ID
                                    string keyProtectorID = string.Empty;
                                    ManagementBaseObject inParams = wmiObject.GetMethodParameters("GetKeyProtectors");

                                    // Type 8 selects the passphrase protectors, and the first ID
                                    // returned is the one changed. Passwords are changed only on
                                    // unlocked volumes (status 1).
                                    inParams["KeyProtectorType"] = 8;

                                    ManagementBaseObject getKeyResult = (ManagementBaseObject)mBitLocker.InvokeMethod("GetKeyProtectors",
                                                                                                inParams, null);

                                    if (Convert.ToUInt64(getKeyResult["returnValue"].ToString()) == 0)
                                    {
                                        object[] objKeyVol = { 4, string.Empty };
                                        objKeyVol = (object[])getKeyResult["VolumeKeyProtectorID"];
                                        if (objKeyVol.Length != 0)
                                        {
                                            keyProtectorID = objKeyVol[0].ToString();
                                        }                                  
                                    }
                                    else
                                    {
                                        mLog.LogError("ChangePassword: ChangePassword error=" + getKeyResult["returnValue"]?.ToString());
                                    }

                                    // With no passphrase protector found, the volume is left
                                    // unchanged and contributes nothing to result.
                                    if (keyProtectorID != string.Empty)
                                    {
                                        // * Disable old protector
                                        ManagementBaseObject inParams2 = wmiObject.GetMethodParameters("DisableKeyProtectors");
                                        // DisableKeyProtectors is called with default parameters
                                        // before the change. Protectors are re-enabled afterwards
                                        // on both the failure path and the success path of
                                        // ChangePassphrase.
                                        ManagementBaseObject disableProtectorResult = (ManagementBaseObject)mBitLocker.InvokeMethod("DisableKeyProtectors", inParams2, null);

                                        if (Convert.ToUInt64(disableProtectorResult["returnValue"].ToString()) == 0)
                                        {
                                            mLog.LogText("ChangePassword: ChangePassword succeeded");

                                            // Set the new password
                                            ManagementBaseObject inParams3 = wmiObject.GetMethodParameters("ChangePassphrase");
                                            inParams3["VolumeKeyProtectorID"] = keyProtectorID;
                                            inParams3["NewPassphrase"] = newPassword;

                                            ManagementBaseObject passwordParams = (ManagementBaseObject)mBitLocker.InvokeMethod("ChangePassphrase", 
                                                                                                                                    inParams3, null);
                                            if (Convert.ToUInt64(passwordParams["returnValue"].ToString()) != 0)
                                            {
                                                mLog.LogError("ChangePassword: ChangePassword error=" + passwordParams["returnValue"]?.ToString());
                                                ManagementBaseObject inParams5 = wmiObject.GetMethodParameters("EnableKeyProtectors");
                                                // Re-enables the protectors after a failed
                                                // ChangePassphrase. result stays false for this
                                                // volume.
                                                mBitLocker.InvokeMethod("EnableKeyProtectors", inParams5, null);
                                            }
                                            else
                                            {
                                                // * Reenable protector
                                                ManagementBaseObject inParams4 = wmiObject.GetMethodParameters("EnableKeyProtectors");
                                                // EnableKeyProtectors runs here after
                                                // ChangePassphrase has returned 0.
                                                ManagementBaseObject enableProtectorResult = (ManagementBaseObject)mBitLocker.InvokeMethod("EnableKeyProtectors", inParams4, null);

                                                // Success needs both ChangePassphrase and
                                                // EnableKeyProtectors to return 0.
                                                if (Convert.ToUInt64(enableProtectorResult["returnValue"].ToString()) != 0)
                                                {
                                                    mLog.LogError("ChangePassword: EnableKeyProtectors error=" + enableProtectorResult["returnValue"]?.ToString());
                                                }
                                                else
                                                {
                                                    // ** Success
                                                    result = true;
                                                    mLog.LogText("ChangePassword: ChangePassword succeeded");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            mLog.LogError("ChangePassword: DisableKeyProtectors error=" + disableProtectorResult["returnValue"]?.ToString());
                                        }
                                    }
                                }
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            mLog.LogError("ChangePassword: Exception error=" + ex.Message);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a numeric password and saves to encNumPath
        /// </summary> 
        /// <param name="driveLetters">drive letters to process</param> 
        /// <param name="encNumPath">journal path to save to</param> 
        /// <returns>true on success</returns>
        public bool CreateNumericPassword(string driveLetters, string encNumPath)
        {
            // True once the numerical password of any volume has been written to the file.
            bool result = false;
            ManagementObjectSearcher drives = new ManagementObjectSearcher(
                                "root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                "SELECT * FROM Win32_EncryptableVolume");

            string drives2Lock = driveLetters.ToUpper().Replace(" ", string.Empty);
            for (int driveIdx = 0; driveIdx < drives2Lock.Length; driveIdx++)
            {
                char driveLetter = drives2Lock[driveIdx];
                if (File.Exists(driveLetter.ToString() + @":\Boot\BCD"))
                {
                    mLog.LogText("CreateNumericPassword: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                    continue;
                }

                // Invalid letters are skipped with a log line, whereas the other methods skip them
                // without logging.
                if (!BackupUtilities.BackupUtil.ValidDriveLetter(driveLetter))
                {
                    mLog.LogText("CreateNumericPassword: Skip invalid drive");
                    continue;
                }

                foreach (ManagementObject wmiObject in drives.Get())
                {
                    try
                    {
                        // only process matching devices
                        if (wmiObject["DriveLetter"] != null && wmiObject["DriveLetter"].ToString().ToUpper()[0] == driveLetter)
                        {
                            ManagementObject mBitLocker = new ManagementObject("root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                                                                            "Win32_EncryptableVolume.DeviceID='" + wmiObject["DeviceID"]?.ToString() + "'",
                                                                            null);
                            ManagementBaseObject getlockstate1 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetProtectionStatus",
                                                                  null, null);
                            string protectionStatusStr = getlockstate1["ProtectionStatus"] == null ? "Unknown" : getlockstate1["ProtectionStatus"].ToString();

                            // Only unlocked volumes (status 1) are handled. Any other state falls
                            // through to the break.
                            if (protectionStatusStr == "1")
                            {
                                string keyProtectorID = string.Empty;
                                ManagementBaseObject inParams = wmiObject.GetMethodParameters("GetKeyProtectors");
                                
                                // Type 3 asks for the volume's existing numerical-password
                                // protectors.
                                inParams["KeyProtectorType"] = 3;

                                ManagementBaseObject getKeyResult = (ManagementBaseObject)mBitLocker.InvokeMethod("GetKeyProtectors",
                                                                                            inParams, null);


                                // When a numerical protector is found, the value written is the
                                // first one's password. A new numerical protector is created, and
                                // its password written, when the query returns nonzero or finds
                                // none.
                                if (Convert.ToUInt64(getKeyResult["returnValue"].ToString()) == 0 && ((object[])getKeyResult["VolumeKeyProtectorID"]).Length != 0)
                                {
                                    mLog.LogText("CreateNumericPassword: GetKeyProtectors key found!");
                                    
                                    object[] objKeyVol = {
                                        4,
                                        string.Empty
                                    };
                                    objKeyVol = (object[])getKeyResult["VolumeKeyProtectorID"];
                                    if (objKeyVol.Length != 0)
                                    {
                                        keyProtectorID = objKeyVol[0].ToString();
                                    }

                                    ManagementBaseObject inParams4 = wmiObject.GetMethodParameters("GetKeyProtectorNumericalPassword");
                                    inParams4["VolumeKeyProtectorID"] = keyProtectorID;
                                    ManagementBaseObject getKeyResult4 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetKeyProtectorNumericalPassword", inParams4, null);
                                    if (Convert.ToUInt64(getKeyResult4["returnValue"].ToString()) != 0)
                                    {
                                        mLog.LogError("CreateNumericPassword: GetKeyProtectorNumericalPassword error=" + getKeyResult4["returnValue"]?.ToString());
                                    }
                                    else
                                    {
                                        // Appends "X: -> " followed by the password to BitLocker
                                        // Recovery Key.txt under encNumPath, creating the file if
                                        // it is absent. The password is written unencrypted.
                                        using (StreamWriter recoveryKey = File.AppendText(encNumPath + "\\BitLocker Recovery Key.txt"))
                                        {
                                            recoveryKey.WriteLine(driveLetter.ToString() + ": -> " + (string)getKeyResult4["NumericalPassword"]);
                                        }
                                        result = true;
                                    }
                                }
                                else
                                {
                                    mLog.LogText("CreateNumericPassword: GetKeyProtectors no keys found");

                                    // Get a numeric key
                                    // * Set numeric key protector (start)
                                    ManagementBaseObject inParams2 = wmiObject.GetMethodParameters("ProtectKeyWithNumericalPassword");
                                    inParams2["FriendlyName"] = "Recovery Protection";
                                    // The new protector gets the same friendly name used for every
                                    // protector this class creates.
                                    ManagementBaseObject getKeyResult2 = (ManagementBaseObject)mBitLocker.InvokeMethod("ProtectKeyWithNumericalPassword",
                                                                                            inParams2, null);
                                    if (Convert.ToUInt64(getKeyResult2["returnValue"].ToString()) != 0)
                                    {
                                        mLog.LogError("CreateNumericPassword: ProtectKeyWithPassphrase error=" + getKeyResult2["returnValue"]?.ToString());
                                    }
                                    else
                                    {
                                        mLog.LogText("CreateNumericPassword: ProtectKeyWithNumericalPassword succeeded");

                                        // save the numeric key created
                                        ManagementBaseObject inParams3 = wmiObject.GetMethodParameters("GetKeyProtectorNumericalPassword");
                                        // Uses the ID returned by the creation call to read the
                                        // new password back.
                                        inParams3["VolumeKeyProtectorID"] = getKeyResult2["VolumeKeyProtectorID"];
                                        ManagementBaseObject getKeyResult3 = (ManagementBaseObject)mBitLocker.InvokeMethod("GetKeyProtectorNumericalPassword", inParams3, null);
                                        if (Convert.ToUInt64(getKeyResult3["returnValue"].ToString()) != 0)
                                        {
                                            mLog.LogError("CreateNumericPassword: GetKeyProtectorNumericalPassword error=" + getKeyResult2["returnValue"]?.ToString());
                                        }
                                        else
                                        {
                                            mLog.LogText("CreateNumericPassword: GetKeyProtectorNumericalPassword succeeded");
                                            // Save the keys
                                            using (StreamWriter recoveryKey = File.AppendText(encNumPath + "\\BitLocker Recovery Key.txt"))
                                            {
                                                recoveryKey.WriteLine(driveLetter.ToString() + ": -> " + (string)getKeyResult3["NumericalPassword"]);
                                                // Set inside the using block, so the flag is raised
                                                // only after the line has been written.
                                                result = true;
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        mLog.LogError("CreateNumericPassword: Exception error=" + ex.Message);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Toggles autolock (for internal use by ToggleAutoLock)
        /// </summary> 
        /// <param name="wmi">wmi object</param> 
        /// <param name="classInstance">class instance</param> 
        /// <param name="autoUnlock">on/off</param> 
        /// <returns>true if success</returns>
        private bool Int_ToggleAutoUnlock(ManagementObject wmi, ManagementObject classInstance, bool autoUnlock)
        {
            // Ends up reflecting the deciding step: EnableAutoUnlock when enabling goes through,
            // otherwise DisableAutoUnlock.
            bool result = false;

            // Enabling path: find or create an external-key protector, then register it for auto
            // unlock.
            if (autoUnlock)
            {
                bool askForPassword = false;
                bool keyCreated = false;
                string keyProtectorID = string.Empty;
                // Parameter objects come from wmi while the calls go to classInstance. Both
                // represent the same volume's Win32_EncryptableVolume, so the parameter layout
                // matches.
                ManagementBaseObject inParams1 = wmi.GetMethodParameters("GetKeyProtectors");
                // Type 2 asks for external-key protectors. The first ID returned is reused if any
                // exist.
                inParams1["KeyProtectorType"] = 2;

                // There are two types of protectors that could be used for this: TpmPin and ExternalKey, so query by ExternalKey first
                // * Set external key protector (start)
                ManagementBaseObject getKeyResult = (ManagementBaseObject)classInstance.InvokeMethod("GetKeyProtectors",
                                                                                      inParams1, null);


                // A failed query leaves keyProtectorID empty, so a new external key is created
                // below, just as when none exist.
                if (Convert.ToUInt64(getKeyResult["returnValue"].ToString()) != 0)
                {
                    mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock error=" + getKeyResult["returnValue"]?.ToString());
                }
                else
                {
                    mLog.LogText("Int_ToggleAutoUnlock: EnableAutoUnlock succeeded");
                    object[] objKeyVol = { 4, "" };
                    objKeyVol = (object[])getKeyResult["VolumeKeyProtectorID"];
                    if (objKeyVol.Length != 0)
                    {
                        keyProtectorID = objKeyVol[0].ToString();
                    }
                }

                // A protector is created only when none was found. keyCreated records this, so a
                // later failure deletes only a protector this call added.
                if (keyProtectorID == string.Empty)
                {
                    ManagementBaseObject inParams2 = wmi.GetMethodParameters("ProtectKeyWithExternalKey");
                    inParams2["FriendlyName"] = "Recovery Protection";
                    ManagementBaseObject getKeyResult2 = (ManagementBaseObject)classInstance.InvokeMethod("ProtectKeyWithExternalKey",
                                                                                  inParams2, null);

                    if (Convert.ToUInt64(getKeyResult2["returnValue"].ToString()) != 0)
                    {
                        // Clearing autoUnlock skips EnableAutoUnlock and sends control to the
                        // disable branch at the end.
                        autoUnlock = false;
                        mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock error=" + getKeyResult2["returnValue"]?.ToString());
                    }
                    else
                    {
                        mLog.LogText("Int_ToggleAutoUnlock: EnableAutoUnlock succeeded");
 
                        // The new protector's ID is taken from the output of the creation call.
                        keyProtectorID = getKeyResult2["VolumeKeyProtectorID"].ToString();
                        keyCreated = true;
                        ManagementBaseObject inParams3 = wmi.GetMethodParameters("SaveExternalKeyToFile");
                        inParams3["VolumeKeyProtectorID"] = keyProtectorID;
                        // The key file is saved in the folder returned by
                        // Logging.GetAppPath(false), and it is deleted again after
                        // EnableAutoUnlock.
                        inParams3["Path"] = Logging.GetAppPath(false);
                        ManagementBaseObject getKeyResult3 = (ManagementBaseObject)classInstance.InvokeMethod("SaveExternalKeyToFile",
                                                                                      inParams3, null);

                        // If the key file cannot be saved, askForPassword is set. That skips
                        // EnableAutoUnlock and later deletes the new protector.
                        if (Convert.ToUInt64(getKeyResult3["returnValue"].ToString()) != 0)
                        {
                            askForPassword = true;
                            mLog.LogError("Int_ToggleAutoUnlock: SaveExternalKeyToFile error=" + getKeyResult3["returnValue"]?.ToString());
                        }
                        else
                        {
                            mLog.LogText("Int_ToggleAutoUnlock: SaveExternalKeyToFile succeeded");
                        }
                    }
                }

                // Skipped when ProtectKeyWithExternalKey failed (autoUnlock was cleared) or when
                // the key file could not be saved.
                if (autoUnlock && !askForPassword)
                {
                    ManagementBaseObject inParams4 = wmi.GetMethodParameters("EnableAutoUnlock");
                    inParams4["VolumeKeyProtectorID"] = keyProtectorID;
                    ManagementBaseObject getKeyResult4 = (ManagementBaseObject)classInstance.InvokeMethod("EnableAutoUnlock",
                                                                                            inParams4, null);
                    if (Convert.ToUInt64(getKeyResult4["returnValue"].ToString()) != 0)
                    {
                        askForPassword = true;
                        mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock error=" + getKeyResult4["returnValue"]?.ToString());
                    }
                    else
                    {
                        result = true;
                        mLog.LogText("Int_ToggleAutoUnlock: EnableAutoUnlock succeeded");
                    }

                    // Remove the key - we don't need it
                    string filename = Logging.GetAppPath(false) + "\\" + Regex.Replace(keyProtectorID, "[{}]", "") + ".BEK";
                    // The file name is the protector ID without braces plus .BEK, e.g. ID {ABC}
                    // gives ABC.BEK in the app folder. A reused protector had no file saved by
                    // this call.
                    if(File.Exists(filename))
                    {
                        // Attributes are reset to Normal first, so a read-only key file can still
                        // be deleted.
                        File.SetAttributes(filename, FileAttributes.Normal);
                        File.Delete(filename);
                    }
                    else
                    {
                        mLog.LogText("Int_ToggleAutoUnlock: key path does not exist");
                    }
                }

                // The external protector deleted here is only one newly created above; a reused
                // one is kept.
                if (askForPassword)
                {
                    // external protector not available, so just leave Bitlocker as is
                    autoUnlock = false;
                }
                // Deletes the external protector when EnableAutoUnlock or the key save failed
                // after this call created it.
                if (askForPassword && keyCreated)
                {
                    ManagementBaseObject inParams5 = wmi.GetMethodParameters("DeleteKeyProtector");
                    inParams5["VolumeKeyProtectorID"] = keyProtectorID;
                    ManagementBaseObject getKeyResult5 = (ManagementBaseObject)classInstance.InvokeMethod("DeleteKeyProtector",
                                                                                            inParams5, null);
                    if (Convert.ToUInt64(getKeyResult5["returnValue"].ToString()) != 0)
                    {
                        mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock error=" + getKeyResult5["returnValue"]?.ToString());
                    }
                    else
                    {
                        mLog.LogText("Int_ToggleAutoUnlock: EnableAutoUnlock succeeded");
                    }
                }
            }

            // Disable - may be enableed 
            if (!autoUnlock)
            {               
                // Runs for a disable request and also whenever enabling was abandoned, because
                // autoUnlock was cleared above. In that case result reflects the status of
                // DisableAutoUnlock.
                ManagementBaseObject disableProtectorResult = (ManagementBaseObject)classInstance.InvokeMethod("DisableAutoUnlock", null, null);

                if (Convert.ToUInt64(disableProtectorResult["returnValue"].ToString()) != 0)
                {
                    mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock error=" + disableProtectorResult["returnValue"]?.ToString());
                }
                else
                {  
                    result = true;
                    mLog.LogText("Int_ToggleAutoUnlock: EnableAutoUnlock succeeded");
                }
            }
            // Example: an enable request with no existing external key where the save fails.
            // askForPassword is set, the new protector is deleted and DisableAutoUnlock is called;
            // true is returned if that last call returns 0.
            return result;
        }
    }
}
