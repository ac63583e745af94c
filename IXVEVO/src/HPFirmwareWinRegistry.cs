using System;
using Microsoft.Win32;

namespace IXVEVO
{
    /// <summary>
    /// HPFirmwareInstaller application specific Windows registry elements
    /// </summary>
    public class HPFirmwareWinRegistry : WinRegistry
    {
        /// <summary>
        /// Our key in the registry
        /// </summary>
        private const string REG_KEY = @"SOFTWARE\IXVEVO\IXVEVO Firmware Installer";
        /// <summary>
        /// Registry key for the version of software being offered.
        /// </summary>
        public readonly string AVAILABLE_PACKAGE_VERSION = "AvailablePackageVersion";
        /// <summary>
        /// Registry key for the last version of software installed.
        /// </summary>
        public readonly string INSTALLED_PACKAGE_VERSION = "InstalledPackageVersion";
        /// <summary>
        /// Registry key for the last date of the last software installation.
        /// </summary>
        public readonly string LAST_INSTALLED = "LastInstalled";
        /// <summary>
        /// Registry key for the last date for the last software update.
        /// </summary>
        public readonly string LAST_CHECKED = "LastChecked";
        /// <summary>
        /// Registry key for the countdown in seconds before the user is forced
        /// to make a decision.
        /// </summary>
        public readonly string POSTPONE_COUNTDOWN = "PostponeCountdown";
        /// <summary>
        /// Registry key for the old time of when to remind user again to 
        /// if they request to be reminded later.
        /// </summary>
        public readonly string POSTPONE_TIME = "PostponeTime";
        /// <summary>
        /// Registry key for the number of times the user has asked to be reminded 
        /// again to install.
        /// </summary>
        public readonly string POSTPONE_COUNT = "PostponeCount";
        /// <summary>
        /// Registry key for the maximum times the user can ask to be reminded 
        /// again to install.
        /// </summary>
        public readonly string POSTPONE_MAX = "PostponeMax";
        /// <summary>
        /// Registry key for the number of times the user has tried to connect to the
        /// device activity monitor for flashing.
        /// </summary>
        public readonly string FLASH_ATTEMPT_COUNT = "FlashAttemptCount";
        /// <summary>
        /// Registry key for the maximum times the user can try to connect to the
        /// device activity monitor for flashing.
        /// </summary>
        public readonly string FLASH_ATTEMPT_MAX = "FlashAttemptMax";
        /// <summary>
        /// Registry key for flag to disable flashing on success.
        /// </summary>
        public readonly string FLASH_DISABLE_ON_SUCCESS = "FlashDisableOnSuccess";
        /// <summary>
        /// Registry key for flag to disable flashing on failure.
        /// </summary>
        public readonly string FLASH_DISABLE_ON_FAIL = "FlashDisableOnFail";
        /// <summary>
        /// Registry key for error code on last execution.
        /// </summary>
        public readonly string ERROR_CODE = "ErrorCode";
        /// <summary>
        /// Registry key for last status log
        /// </summary>
        public readonly string STATUS = "Status";
        /// <summary>
        /// Registry key for force setting for the last time installer was run.
        /// </summary>
        public readonly string FORCE = "Force";
        /// <summary>
        /// Registry key for where the install log file is located.
        /// </summary>
        public readonly string LOG_FILE_LOCATION = "InstallLogPath";

        /// <summary>
        /// Construction
        /// </summary>
        public HPFirmwareWinRegistry() : base(REG_KEY, true) { }
        /// <summary>
        /// Construction for one device, by its serial number: a key under ours.
        /// </summary>
        public HPFirmwareWinRegistry(string serial) : base(REG_KEY + @"\" + serial, true) { }
        /// <summary>
        /// Get/set the Available Package Version
        /// </summary>
        public string AvailablePackageVersion
        {
            get
            {
                object val = GetValue(AVAILABLE_PACKAGE_VERSION);
                return (val != null && val is string) ? val.ToString() : null;
            }
            set
            {
                SetValue(AVAILABLE_PACKAGE_VERSION, value, RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Set the MACAddress
        /// </summary>
        public string MACAddress
        {
            set
            {
                SetValue("MACAddress", value, RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Get/set the Installed Package Version
        /// </summary>
        public string InstalledPackageVersion
        {
            get
            {
                object val = GetValue(INSTALLED_PACKAGE_VERSION);
                return (val != null && val is string) ? val.ToString() : null;
            }
            set
            {
                SetValue(INSTALLED_PACKAGE_VERSION, value, RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Get/set the Last installed date
        /// </summary>
        public DateTime LastInstalled 
        {
            get
            {
                object val = GetValue(LAST_INSTALLED);
                DateTime dt = new DateTime(0);
                if (val != null && val is string)
                {
                    try
                    {
                        dt = DateTime.Parse(val.ToString());
                    }
                    catch
                    {
                    }
                }
                return dt;
            }
            set
            {
                SetValue(LAST_INSTALLED, value.ToString(), RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Get/set the Last checked date
        /// </summary>
        public DateTime LastChecked 
        {
            get
            {
                object val = GetValue(LAST_CHECKED);
                DateTime dt = new DateTime(0);
                if (val != null && val is string)
                {
                    try
                    {
                        dt = DateTime.Parse(val.ToString());
                    }
                    catch
                    {
                    }
                }
                return dt;
            }
            set
            {
                SetValue(LAST_CHECKED, value.ToString(), RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Get/set the Postpone Countdown
        /// </summary>
        public int PostponeCountdown 
        {
            get
            {
                object val = GetValue(POSTPONE_COUNTDOWN);
                return (val != null && val is int) ? (int)val : -1;
            }
            set
            {
                SetValue(POSTPONE_COUNTDOWN, value, RegistryValueKind.DWord);
            }
        }
        /// <summary>
        /// Get/set the Postpone Time
        /// </summary>
        public int PostponeTime 
        {
            get
            {
                object val = GetValue(POSTPONE_TIME);
                return (val != null && val is int) ? (int)val : -1;
            }
            set
            {
                SetValue(POSTPONE_TIME, value, RegistryValueKind.DWord);
            }
        }
        /// <summary>
        /// Get/set the number of times to ask to be reminded later.
        /// </summary>
        public int PostponeCount 
        {
            get
            {
                object val = GetValue(POSTPONE_COUNT);
                return (val != null && val is int) ? (int)val : 0;
            }
            set
            {
                SetValue(POSTPONE_COUNT, value, RegistryValueKind.DWord);
            }
        }
        /// <summary>
        /// Get/set the maximum number of times to ask to be reminded later.
        /// </summary>
        public int PostponeMax 
        {
            get
            {
                object val = GetValue(POSTPONE_MAX);
                return (val != null && val is int) ? (int)val : -1;
            }
            set
            {
                SetValue(POSTPONE_MAX, value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Get/set the number of times to ask to be connected to the device.
        /// </summary>
        public int FlashAttemptCount 
        {
            get
            {
                object val = GetValue(FLASH_ATTEMPT_COUNT);
                return (val != null && val is int) ? (int)val : -1;
            }
            set
            {
                SetValue(FLASH_ATTEMPT_COUNT, value, RegistryValueKind.DWord);
            }
        }
        /// <summary>
        /// Get/set the maximum number of times to ask to be connected to the device.
        /// </summary>
        public int FlashAttemptMax 
        {
            get
            {
                object val = GetValue(FLASH_ATTEMPT_MAX);
                return (val != null && val is int) ? (int)val : -1;
            }
            set
            {
                SetValue(FLASH_ATTEMPT_MAX, value, RegistryValueKind.DWord);
            }
        }
        /// <summary>
        /// Get/set the flag to disable flashing on success.
        /// </summary>
        public bool FlashDisableOnSuccess
        {
            get
            {
                object val = GetValue(FLASH_DISABLE_ON_SUCCESS);
                return (val != null && val is int) ? (int)val != 0 : false;
            }
            set
            {
                SetValue(FLASH_DISABLE_ON_SUCCESS, value ? 1 : 0, RegistryValueKind.DWord);
            }
        }
        /// <summary>
        /// Get/set the flag to disable flashing on failure.
        /// </summary>
        public bool FlashDisableOnFail
        {
            get
            {
                object val = GetValue(FLASH_DISABLE_ON_FAIL);
                return (val != null && val is int) ? (int)val != 0 : true;
            }
            set
            {
                SetValue(FLASH_DISABLE_ON_FAIL, value ? 1 : 0, RegistryValueKind.DWord);
            }
        }
        /// <summary>
        /// Get/set the error code
        /// </summary>
        public int ErrorCode
        {
            get
            {
                object val = GetValue(ERROR_CODE);
                return (val != null && val is int) ? (int)val : 0;
            }
            set
            {
                SetValue(ERROR_CODE, value, RegistryValueKind.DWord);
            }
        }
        /// <summary>
        /// Get/set the last reported status
        /// </summary>
        public string Status
        {
            get
            {
                object val = GetValue(STATUS);
                return (val != null && val is string) ? val.ToString() : null;
            }
            set
            {
                SetValue(STATUS, value, RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Get/set the Force
        /// </summary>
        public bool Force
        {
            get
            {
                object val = GetValue(FORCE);
                return (val != null && val is int) ? (int)val != 0 : false;
            }
            set
            {
                SetValue(FORCE, value ? 1 : 0, RegistryValueKind.DWord);
            }
        }
        /// <summary>
        /// Get/set the Installer log path
        /// </summary>
        public string LogFileLocation
        {
            get
            {
                object val = GetValue(LOG_FILE_LOCATION);
                return (val != null && val is string) ? val.ToString() : null;
            }
            set
            {
                SetValue(LOG_FILE_LOCATION, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Reset the event trigger registry keys
        /// </summary>
        public void Reset()
        {
            DeleteValue(FLASH_ATTEMPT_COUNT);
        }

    }
}
