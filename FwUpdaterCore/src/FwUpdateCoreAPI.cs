using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FwUpdateAPI;
using System.Management;
using System.Management.Automation;
using System.Threading;
using Microsoft.Win32;

namespace FwUpdaterCore
{
    /// <summary>
    /// Static facade over loading host and device controllers, choosing firmware images and
    /// flashing. All state is static, so every instance shares the same controllers, power state
    /// and cached driver type.
    /// </summary>
    public class FwUpdateCoreAPI
    {
        //Static Members
        static HpSystem sm_hpSystem = new HpSystem();
        static HostControllers sm_controllers = new HostControllers(); // the host controllers
        static DeviceControllers sm_devices = new DeviceControllers(); // the device controllers
        static FwFilePackage sm_imageFiles = new FwFilePackage();
        /// <summary>
        /// Address used for forced controller power. Zero means the board has no entry, and CleanUp
        /// does nothing while it stays zero.
        /// </summary>
        static UInt32 sm_mmio = 0;
        /// <summary>
        /// Set whenever power is forced on. CleanUp reverses power only when this is true.
        /// </summary>
        static bool m_isControllerPowerUp = false;
        /// <summary>
        /// Driver caches UWD or Legacy here once found. Unknown is never cached, so detection runs
        /// again on every access.
        /// </summary>
        static DriverType? _driverType = null;

        public static string LastError { get; set; }

        public FwUpdateCoreAPI()
        {
        }

        /// <summary>
        /// Init the attached controllers Power up should be done before load controllers
        /// </summary>
        /// <returns></returns>
        public static FWU_CORE_API_RESULT InitControllers(bool enableWorkaroundForIntelXhciDriverIssueOnWindows7 = false)
        {
            Global.Log.TraceIn($"enableWorkaroundForIntelXhciDriverIssueOnWindows7: {enableWorkaroundForIntelXhciDriverIssueOnWindows7}");

            // With neither driver present there is nothing to power, so this reports success
            // without touching the controller.
            if (!IsThunderboltPlatform)
            {
                Global.Log.Information("No need to initialize controller on non-Thunderbolt platform");
                return FWU_CORE_API_RESULT.SUCCESS;
            }

            if (!sm_hpSystem.IsSupported)
                return FWU_CORE_API_RESULT.SYSTEM_NOT_SUPPORTED;
            var systemId = sm_hpSystem.GetHpSystemId();

            //Get the DataRow - SystemBoard info for specified system ID
            sm_mmio = sm_hpSystem.FindHpSystemMmio(OperationMode.Host);
            // These two system IDs always get power forced on, followed by a 5 s wait, before the
            // host check below. That check then runs against a powered controller.
            if (systemId == "8750" || systemId == "8751")
            {
                m_isControllerPowerUp = true;
                EtdDriverDllApi.EtdDriverInitialize();
                ControllerPower.SetPower(sm_mmio, true, false);
                Global.Log.Information("5 second delay to allow for force power on and device manager to refresh");
                Thread.Sleep(5000);
            }

            // If host controllers are already enumerable, no power-up is done. The exception is
            // when the Windows 7 workaround was requested and the OS is Windows 7.
            if (!IsHostPowerUpRequired())
            {
                // In Geo, UWD driver force enables host as something intentional. Therefore, we do not need to do the ForcePowerOn procedure.
                if (!enableWorkaroundForIntelXhciDriverIssueOnWindows7 || !IsWindows7)
                    return FWU_CORE_API_RESULT.SUCCESS;
            }

            // Same lookup as before. Zero means the board is not in the table, so power cannot be
            // forced.
            sm_mmio = sm_hpSystem.FindHpSystemMmio(OperationMode.Host);
            if (sm_mmio == 0)
                return FWU_CORE_API_RESULT.SYSTEM_BOARD_ID_NOT_SUPPORTED;
            // Set before powering up so that CleanUp later powers the controller back off.
            m_isControllerPowerUp = true; // using officeDCPower method

            // The driver library is initialized before SetPower. CleanUp undoes the two steps in
            // the opposite order.
            EtdDriverDllApi.EtdDriverInitialize(); //After initialize the EtdDriverDll, Controller will be got powered up
            ControllerPower.SetPower(sm_mmio, true, false); //Force the controller to be Power up.

            return FWU_CORE_API_RESULT.SUCCESS;
        }

        /// <summary>
        /// Same power-up as InitControllers, but at the USB3 address. It overwrites sm_mmio, so a
        /// later CleanUp powers off this address instead of the host one.
        /// </summary>
        public static FWU_CORE_API_RESULT ForcePowerOnUSB3Host()
        {
            if (!sm_hpSystem.IsSupported)
                return FWU_CORE_API_RESULT.SYSTEM_NOT_SUPPORTED;

            // Get the DataRow - SystemBoard info for specified system ID
            sm_mmio = sm_hpSystem.FindHpSystemMmio(OperationMode.USB3);
            if (sm_mmio == 0)
                return FWU_CORE_API_RESULT.SYSTEM_BOARD_ID_NOT_SUPPORTED;

            m_isControllerPowerUp = true; // using officeDCPower method
            EtdDriverDllApi.EtdDriverInitialize(); //After initialize the EtdDriverDll, Controller will be got powered up
            ControllerPower.SetPower(sm_mmio, true, false); //Force the controller to be Power up.

            return FWU_CORE_API_RESULT.SUCCESS;
        }

        /// <summary>
        /// Check if host driver is too old for host controller update
        /// </summary>
        /// <param name="currentDriverVersion"> The current driver version of host Thunderbolt driver</param>
        public static bool IsHostDriverVersionTooOld(out string minDriverVersion, out string currentDriverVersion)
        {
            // Only the Legacy driver has a minimum version. UWD and unknown drivers always report
            // not too old, with both outputs null.
            switch (Driver)
            {
                case FwUpdateAPI.DriverType.Legacy:
                    // Every OS other than Windows 7 uses the Windows 10 minimum.
                    minDriverVersion = IsWindows7 ? Properties.Resources.MinimumRequiredWin7ThunderboltHostDriverVersion : Properties.Resources.MinimumRequiredWin10ThunderboltHostDriverVersion;
                    // Returns "" when the WMI query fails, and IsDriverVersionTooOld treats that
                    // as too old.
                    currentDriverVersion = GetThunderboltDriverVersionFromWmi();
                    return IsDriverVersionTooOld(minDriverVersion, currentDriverVersion);
                case FwUpdateAPI.DriverType.UWD:
                    minDriverVersion = null;
                    currentDriverVersion = null;
                    return false;
                default:
                    Global.Log.Warning("Unexpected driver: " + Driver);
                    minDriverVersion = null;
                    currentDriverVersion = null;
                    return false;
            }
        }

        /// <summary>
        /// Check of device driver is too old for device controller update
        /// </summary>
        /// <param name="currentDriverVersion"> The current driver version of device Thunderbolt driver</param>
        public static bool IsDeviceDriverVersionTooOld(out string minDriverVersion, out string currentDriverVersion)
        {
            switch (Driver)
            {
                case FwUpdateAPI.DriverType.Legacy:
                    minDriverVersion = IsWindows7 ? Properties.Resources.MinimumRequiredWin7ThunderboltDeviceDriverVersion : Properties.Resources.MinimumRequiredWin10ThunderboltDeviceDriverVersion;
                    currentDriverVersion = GetThunderboltDriverVersionFromWmi();
                    return IsDriverVersionTooOld(minDriverVersion, currentDriverVersion);
                case FwUpdateAPI.DriverType.UWD:
                    minDriverVersion = null;
                    currentDriverVersion = null;
                    return false;
                default:
                    Global.Log.Information("Non-Thunderbolt platform. Keep trying to update Thunderbolt firmware.");
                    minDriverVersion = null;
                    currentDriverVersion = null;
                    return false;
            }
        }

        public static bool IsDriverVersionTooOld(string minDriverVersion, string currentDriverVersion)
        {
            try
            {
                return new Version(minDriverVersion.Substring(0, minDriverVersion.LastIndexOf("."))) >
                       new Version(currentDriverVersion.Substring(0, currentDriverVersion.LastIndexOf(".")));
            }
            catch (Exception e)
            {
                Global.Log.Error(e.ToString());
                // Any parse failure counts as too old. That includes null, an empty string, a
                // string without a dot, or non-numeric fields.
                return true;
            }
        }

        /// <summary>
        /// Check if it is on Windows 7.
        /// </summary>
        public static bool IsWindows7
        {
            get
            {
                Version osVer = Environment.OSVersion.Version;
                // Windows 7 reports version 6.1.
                return osVer.Major == 6 && osVer.Minor == 1;
            }
        }

        /// <summary>
        /// Check if it is on Windows 10.
        /// </summary>
        public static bool IsWindows10
        {
            get
            {
                Version osVer = Environment.OSVersion.Version;
                return osVer.Major == 6 && osVer.Minor == 2;
            }
        }

        /// <summary>
        /// Microsoft has two Windows 10 release channels: Semi-Annual Channel (Targeted) and
        /// Semi-Annual Channel. The former is also called Current Branch, while the latter 
        /// is also called Current Branch for Business.
        /// 
        /// In the Microsoft Windows Software Development Kit (SDK) for Windows 10, the release IDs
        /// can be found here: \Program Files (x86)\Windows Kits\10\Include\10.0.16299.0\shared
        /// 
        /// For example, the release ID for Fall Creators Update is 1709, and the version number is
        /// 10.0.16299.15. 
        /// </summary>
        /// <returns></returns>
        public static int? Windows10ReleaseId
        {
            get
            {
                // Null whenever IsWindows10 is false.
                if (!IsWindows10)
                {
                    Global.Log.Information("Not Windows 10");
                    return null;
                }

                int releaseId = 0;

                try
                {
                    // A missing key gives null and a missing value gives "". Either one, or any
                    // non-numeric value, makes Parse throw, and the property returns null.
                    var releaseIdObj = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", "");
                    Global.Log.Information($"ReleaseId: {releaseIdObj}");
                    releaseId = Int32.Parse(releaseIdObj?.ToString());
                }
                catch (Exception e)
                {
                    Global.Log.Exception(e);
                    Global.Log.Information("Return false");
                    return null;
                }

                return releaseId;
            }
        }

        /// <summary>
        /// Reads the BIOS setting through WMI. A failed query or an absent setting reads as
        /// disabled.
        /// </summary>
        public static bool IsVtdEnabled
        {
            get
            {
                Global.Log.TraceIn();

                try
                {
                    using ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                        "ROOT\\HP\\InstrumentedBIOS", 
                        "SELECT * FROM HP_BIOSSetting WHERE Name = 'Virtualization Technology for Directed I/O (VTd)'");
                    using ManagementObjectCollection results = searcher.Get();

                    foreach (ManagementObject queryObj in results)
                    {
                        PropertyData name = queryObj.Properties["Name"];
                        PropertyData value = queryObj.Properties["CurrentValue"];

                        Global.Log.Information($"Name: {name?.Value}, Value: {value?.Value}");
                        // Only "Enable", ignoring case, counts. A null CurrentValue throws here,
                        // and the catch reports disabled.
                        if (string.Equals(value?.Value.ToString(), "Enable", StringComparison.OrdinalIgnoreCase))
                        {
                            Global.Log.Information("VT-d is enabled");
                            return true;
                        }
                    }

                    Global.Log.Information("VT-d is disabled");
                    return false;
                }
                catch (Exception e)
                {
                    Global.Log.Exception(e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Check the Thunderbolt driver type.
        /// </summary>
        public static FwUpdateAPI.DriverType Driver
        {
            get
            {
                if (_driverType != null)
                    return _driverType.Value;

                // UWD is checked first. A ThunderboltControlCenter package installed for any user
                // means UWD, even if the Legacy WMI namespace also exists.
                using (PowerShell powerShell = PowerShell.Create())
                {
                    System.Collections.ObjectModel.Collection<PSObject> cmdLetResults;
                    try
                    {
                        powerShell.AddScript("Get-AppxPackage -AllUsers | where {$_.Name -Match 'ThunderboltControlCenter'}");
                        cmdLetResults = powerShell.Invoke();
                        if (cmdLetResults.Count != 0)
                        {
                            Global.Log.Information("UWD driver found");
                            _driverType = FwUpdateAPI.DriverType.UWD;
                        }
                        else
                        {
                            Global.Log.Information("UWD driver not found");
                        }
                    }
                    catch (Exception)
                    {
                        // Where Get-AppxPackage is unavailable, the error is swallowed and
                        // detection falls through to WMI.
                        Global.Log.Information("PowerShell command 'Get-AppxPackage' is not valid in current Windows version");
                    }
                }

                if (_driverType != null)
                    return _driverType.Value;

                // Legacy is detected by a Thunderbolt namespace under root\Intel. If root\Intel
                // does not exist, the query throws and the driver counts as not found.
                using (ManagementObjectSearcher results = new ManagementObjectSearcher("root\\Intel", "SELECT * FROM __NameSpace"))
                {
                    try
                    {
                        foreach (ManagementObject result in results.Get())
                        {
                            if (result["Name"].ToString() == "Thunderbolt")
                            {
                                Global.Log.Information("Legacy driver found");
                                _driverType = FwUpdateAPI.DriverType.Legacy;
                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Global.Log.Information("Namespace root\\Intel does not exist.");
                    }
                }

                if (_driverType != null)
                    return _driverType.Value;

                Global.Log.Information("Unknown driver");

                // Not cached, so each later call repeats the PowerShell and WMI queries.
                return FwUpdateAPI.DriverType.Unknown;
            }
        }

        public static bool IsThunderboltPlatform
        {
            // Reads Driver up to twice. For an unknown driver, each read repeats the full
            // detection.
            get { return Driver == DriverType.UWD || Driver == DriverType.Legacy; }
        }

        /// <summary>
        /// clean up the indirect power up on controller
        /// </summary>
        public static void CleanUp()
        {
            // Undoes the forced power-up from InitControllers or ForcePowerOnUSB3Host. Does
            // nothing if power was never forced or no address was found.
            if (m_isControllerPowerUp && sm_mmio != 0)
            {
                ControllerPower.SetPower(sm_mmio, false, false);
                EtdDriverDllApi.EtdDriverCleanup();
            }
        }

        /// <summary>
        /// Load the attached controllers based on the pre-load-controllers
        /// </summary>
        /// <returns>TBT_API_RESULT</returns>
        public static FWU_CORE_API_RESULT LoadControllers()
        {
            if (!sm_hpSystem.IsSupported)
            {
                LastError = "SYSTEM NOT SUPPORTTED";
                return FWU_CORE_API_RESULT.SYSTEM_NOT_SUPPORTED;
            }

            // Image selection is keyed on the first host controller only. UpdateController refuses
            // to flash when more than one is loaded.
            if (sm_controllers.LoadControllers())
            {
                // only 1 host controller will be allowed here
                var ctrl = sm_controllers.Controllers.ElementAt(0);
                // ControllerImageFile reads these IDs, so LoadControllers must run before the
                // image is chosen.
                sm_imageFiles.HostSystemID = ctrl.ModelId;
                sm_imageFiles.OsNativePciEnumeration = ctrl.OsNativePciEnumeration;
                sm_imageFiles.Rtd3Capable = ctrl.Rtd3Capable;

                LastError = "Load Controllers Succeeded";
                return FWU_CORE_API_RESULT.SUCCESS;
            }
            LastError = sm_controllers.ErrorMessage + "\n" + Properties.Resources.LoadControllerFail;
            return FWU_CORE_API_RESULT.LOAD_CONTROLLER_FAILED;
        }
        /// <summary>
        /// Load the attached controllers
        /// </summary>
        /// <returns>TBT_API_RESULT</returns>
        public static FWU_CORE_API_RESULT LoadDevices()
        {
            // Only the first device controller's model ID is recorded and checked for support.
            if (sm_devices.LoadControllers())
            {
                // Recorded before the support check, so DeviceImageFile uses this ID even when
                // DEVICE_NOT_SUPPORTTED is returned.
                sm_imageFiles.DeviceID = sm_devices.Controllers.ElementAt(0).ModelId;
                if (!sm_hpSystem.IsDeviceIdSupported(sm_devices.Controllers.ElementAt(0).ModelId))
                {
                    LastError = "Load Devices Succeeded. No HP compatible devices with ModelID " +
                        sm_devices.Controllers.ElementAt(0).ModelId + " found. Exiting. ";
                    return FWU_CORE_API_RESULT.DEVICE_NOT_SUPPORTTED;
                }

                LastError = "Load Devices Succeeded";
                return FWU_CORE_API_RESULT.SUCCESS;
            }
            LastError = sm_devices.ErrorMessage + "\n" + Properties.Resources.LoadControllerFail;
            return FWU_CORE_API_RESULT.LOAD_CONTROLLER_FAILED;
        }

        /// <summary>
        /// Update the controller's firmware 
        /// if no file(April 17th 2013) just return FW_UPDATE_API_NO_FW_FILE_FOUND
        /// </summary>
        /// <param name="reload">Indicates if the controller should be reloaded first</param>
        /// <returns>FwUpdate result</returns>
        /// <remarks>Should call after the function LoadControllers</remarks>        
        public static FWU_CORE_API_RESULT UpdateController(string filename = "", bool reload = false, int sleepTime = 0)
        {
            // Reloads when nothing is loaded or the caller asks. sleepTime applies only after a
            // reload, and whether or not the reload succeeded.
            if (!sm_controllers.Controllers.Any() || reload)
            {
                FWU_CORE_API_RESULT result = LoadControllers();
                if (sleepTime > 0)
                    Thread.Sleep(sleepTime);
                if (result != FWU_CORE_API_RESULT.SUCCESS)
                {
                    LastError = Properties.Resources.LoadControllerFail;
                    return result;
                }
            }

            string firmwareFile = filename;
            if (string.IsNullOrEmpty(firmwareFile))
            {
                // Without an explicit file, the image is chosen from the IDs that LoadControllers
                // recorded.
                firmwareFile = ControllerImageFile.FilePath;
            }

            if (string.IsNullOrEmpty(firmwareFile))
            {
                LastError = "NO FW IMAGE FOUND TO BE USED";
                return FWU_CORE_API_RESULT.NO_FW_IMAGE_FOUND;
            }

            // Refused because only the first controller's IDs chose the image.
            if (sm_controllers.Controllers.Count() > 1)
            {
                LastError = Properties.Resources.WarningMoreDeviceConnected;
                return FWU_CORE_API_RESULT.MULTIPLE_CONTROLLERS_FOUND;
            }

            // LoadedControllersList is the same list as sm_controllers.Controllers, so both tests
            // amount to one non-empty check.
            if (LoadedControllersList.Any() && LoadedControllersList.Count > 0)
            {
                var ctrl = sm_controllers.Controllers.ElementAt(0);

                try
                {
                    // Image validation happens inside UpdateFirmware, so a bad image also ends up
                    // as FW_UPDATE_FAILED. A display controller cold reset follows a successful
                    // flash by default.
                    ctrl.UpdateFirmware(firmwareFile);
                }
                catch (Exception e)
                {
                    LastError = e.Message + "\n" + Properties.Resources.FwUpdateFaile + "  Filename " + firmwareFile;
                    return FWU_CORE_API_RESULT.FW_UPDATE_FAILED;
                }

                LastError = Properties.Resources.FwUpdateComplete + "\n" + Properties.Resources.FwUpdateSuccess;
                return FWU_CORE_API_RESULT.SUCCESS;
            }

            LastError = "NO FW CONTROLLER FOUND TO BE USED";
            return FWU_CORE_API_RESULT.NO_CONTROLLER_FOUND;
        }
        /// <summary>
        /// Method to convert the Host controllers to a list of string
        /// </summary>
        /// <returns>List of Controller Name with Version and Connection port</returns>
        public static List<string> ToStringListControllers()
        {
            var retList = new List<string>();
            // Any exception while reading descriptions yields an empty list rather than a partial
            // one.
            try
            {
                foreach (var c in sm_controllers.Controllers)
                {
                    retList.Add(c.Description);
                }
                return retList;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Method to convert the Device controllers to a list of string
        /// </summary>
        /// <returns>List of Device Name with Version and Connection port</returns>
        public static List<string> ToStringListDevices()
        {
            var retList = new List<string>();
            try
            {
                foreach (var c in sm_devices.Controllers)
                {
                    retList.Add(c.Description);
                }
                return retList;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Method to convert the Host controllers to a list of string
        /// </summary>
        /// <returns>List of Controller ModelIds with Version and Connection port</returns>
        public static List<string> ToStringListControllerModelIds()
        {
            var retList = new List<string>();
            try
            {
                foreach (var c in sm_controllers.Controllers)
                {
                    retList.Add(c.ModelId);
                }
                return retList;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Method to convert the Device controllers to a list of string
        /// </summary>
        /// <returns>List of Device ModelIds with Version and Connection port</returns>
        public static List<string> ToStringListDeviceModelIds()
        {
            var retList = new List<string>();
            try
            {
                foreach (var c in sm_devices.Controllers)
                {
                    retList.Add(c.ModelId);
                }
                return retList;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns the DriverVersion of the last TbtSWDetails instance. If the namespace is missing
        /// or a value is null, it returns whatever was read before the failure, often "".
        /// </summary>
        public static string GetThunderboltDriverVersionFromWmi()
        {
            string driverVersion = "";
            using (ManagementObjectSearcher results = new ManagementObjectSearcher("root\\Intel\\Thunderbolt", "SELECT * FROM TbtSWDetails "))
            {
                try
                {
                    foreach (ManagementObject result in results.Get())
                    {
                        driverVersion = result["DriverVersion"].ToString();
                    }
                }
                catch (Exception)
                {
                    Global.Log.Information("Get Thunderbolt driver version failed.");
                    return driverVersion;
                }
            }
            return driverVersion;
        }

        /// <summary>
        /// Check whether it is required to power on host before querying tbt controllers from WMI
        /// </summary>
        /// <returns>Whether it is required to power on host</returns>
        private static bool IsHostPowerUpRequired()
        {
            // Dictionary with 'Instance = FwUpdateTbtControllers' entry instance names as the Keys
            Dictionary<string, SdkTbtController> controllers = new Dictionary<string, SdkTbtController>();

            // Host power is required when no controllers enumerate. With UWD, an invalid-namespace
            // error also means power is required. Any other error is rethrown to InitControllers.
            // An unknown driver leaves the dictionary empty, so power-up is reported as required.
            try
            {
                switch (Driver)
                {
                    case DriverType.Legacy:
                        controllers = SdkTbtController.GetControllersFromWmi();
                        break;
                    case DriverType.UWD:
                        controllers = SdkTbtController.GetControllers();
                        break;
                    default:
                        Global.Log.Warning("Unexpected driver type: " + Driver);
                        break;
                }
            }
            catch (TbtException te) when (TbtError.Namespace_Invalid == te.ErrorCode && DriverType.UWD == Driver)
            {
                Global.Log.Information("Required to power on host with UWD driver type.");
                return true;
            }
            catch (Exception e)
            {
                Global.Log.Exception(e);
                throw;
            }

            bool rv = !controllers.Any();
            Global.Log.Information($"Required to power on host: {rv}");

            return rv;
        }

        /// <summary>
        /// Retrieve the Host controllers list
        /// </summary>
        /// <returns>List HostController </returns>
        /// <remarks>If no controllers loaded return empty list</remarks>        
        public static List<HostController> LoadedControllersList
        {
            get { return sm_controllers.Controllers; }
        }

        /// <summary>
        /// Retrieve the Device controllers list
        /// </summary>
        /// <returns>List DeviceController </returns>
        /// <remarks>If no controllers loaded return empty list</remarks>        
        public static List<DeviceController> LoadedDevicesList
        {
            get { return sm_devices.Controllers; }
        }

        /// <summary>
        /// Retrieve the controller image file
        /// </summary>
        /// <returns>FwFile</returns>
        /// <remarks>Should call after the function LoadControllers</remarks>       
        /// 
        public static FwFile ControllerImageFile
        {
            // Uses the IDs that LoadControllers recorded. Before that call, they are unset.
            get { return sm_imageFiles.GetControllerImageFile(); }
        }

        /// <summary>
        /// Retrieve the device image file
        /// </summary>
        /// <returns>FwFile</returns>
        /// <remarks>Should call after the function LoadControllers</remarks>       
        /// 
        public static FwFile DeviceImageFile
        {
            get { return sm_imageFiles.GetDeviceImageFile(); }
        }

        public static string SystemID
        {
            get { return sm_hpSystem.GetHpSystemId(); }
        }

        /// <summary>
        /// Tries the controller's own model ID first, then the factory workaround ID. If neither
        /// matches, the invalid image from the last attempt is returned, so callers must check
        /// IsValid.
        /// </summary>
        public static FwFile GetImageFile(HostController controller)
        {
            Global.Log.Information("Try getting image with normal model ID: " + controller.ModelId);
            var image = sm_imageFiles.GetImageFile(controller.ModelId, controller.OsNativePciEnumeration, controller.Rtd3Capable);
            if (image.IsValid)
                return image;

            if (!string.IsNullOrEmpty(controller.FactoryWorkaroundModelId))
            {
                Global.Log.Information("Try getting image with factory workaround model ID: " + controller.FactoryWorkaroundModelId);
                image = sm_imageFiles.GetImageFile(controller.FactoryWorkaroundModelId, controller.OsNativePciEnumeration, controller.Rtd3Capable);
            }
            else
            {
                Global.Log.Information("No factory workaround model ID");
            }

            return image;
        }

        public static FwFile GetImageFile(DeviceController controller)
        {
            Global.Log.Information("Try getting image with model ID: " + controller.ModelId);
            // Devices are matched by model ID alone, with no PCI enumeration or RTD3 flag.
            var image = sm_imageFiles.GetImageFile(controller.ModelId, null, null);
            return image;
        }

        public static FwFile GetImageFile()
        {
            Global.Log.Information("Try getting image without specific model ID");
            var image = sm_imageFiles.GetImageFile(null, null, null);
            return image;
        }
    }
}
