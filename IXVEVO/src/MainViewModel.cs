using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows;
using FwUpdaterCore;

namespace IXVEVO
{
    /// <summary>
    /// The installer's state and work: the configuration, the connected device, its firmware
    /// rows, and installing them.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Usage page of the DMC's HID interface.
        /// </summary>
        private const ushort DMC_USAGE_PAGE = 0xFF00;
        private const int PAGE_SIZE = 256;

        private bool radioUpdateOffline;
        private Visibility canOfflineVisible = Visibility.Visible;
        private string statusText = string.Empty;
        private List<string> problemDevices = new List<string>();

        public event PropertyChangedEventHandler PropertyChanged;

        public MainViewModel()
        {
            WinRegistryWithSerial = WinRegistry;
        }

        public Configuration Configuration { get; private set; }

        public HPFirmwareWinRegistry WinRegistry { get; } = new HPFirmwareWinRegistry();

        /// <summary>
        /// The connected device's key (under WinRegistry's); WinRegistry itself until a device is
        /// found.
        /// </summary>
        public HPFirmwareWinRegistry WinRegistryWithSerial { get; private set; }

        public List<FirmwareItem> DisplayList { get; } = new List<FirmwareItem>();

        /// <summary>
        /// Reflash every firmware, whatever its version.
        /// </summary>
        public bool Force { get; set; }

        /// <summary>
        /// Stage mode: flash without the cold reset, so the update completes later.
        /// </summary>
        public bool Radio_UpdateOffline
        {
            get => radioUpdateOffline;
            set { radioUpdateOffline = value; OnPropertyChanged(nameof(Radio_UpdateOffline)); }
        }

        public Visibility CanOfflineVisible
        {
            get => canOfflineVisible;
            set { canOfflineVisible = value; OnPropertyChanged(nameof(CanOfflineVisible)); }
        }

        public string StatusText
        {
            get => statusText;
            set { statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }

        public bool AnyOutOfDate { get; private set; }

        public bool CanInstallAll { get; private set; }

        public bool PackageVersionOutOfDate { get; private set; }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private static string ProgramFolder => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Reads the configuration from path, or from Configuration.xml beside the program. False
        /// when the file is missing or not a configuration.
        /// </summary>
        public bool LoadConfiguration(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(ProgramFolder, "Configuration.xml");
            }
            try
            {
                using (var stream = File.OpenRead(Environment.ExpandEnvironmentVariables(path)))
                {
                    Configuration = (Configuration)new System.Xml.Serialization.XmlSerializer(typeof(Configuration)).Deserialize(stream);
                }
                return Configuration.DeviceVID.Count > 0 && Configuration.DeviceVID.Count == Configuration.DevicePID.Count;
            }
            catch (Exception e)
            {
                Global.Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Instance IDs of the connected devices with the configured vendor and product IDs.
        /// </summary>
        private List<string> FindDeviceInstances()
        {
            var ids = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
                {
                    foreach (ManagementObject entity in searcher.Get())
                    {
                        string id = entity["DeviceID"]?.ToString() ?? string.Empty;
                        for (int i = 0; i < Configuration.DeviceVID.Count; i++)
                        {
                            if (id.IndexOf($"VID_{Configuration.DeviceVID[i]}&PID_{Configuration.DevicePID[i]}", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                ids.Add(id);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.Log.Exception(e);
            }
            return ids;
        }

        /// <summary>
        /// Finds the connected device and opens its registry key, named by its serial number (the
        /// last part of its instance ID).
        /// </summary>
        public bool LoadDeviceDLL()
        {
            string id = FindDeviceInstances().FirstOrDefault();
            if (id == null)
            {
                Global.Log.Warning("Device not found");
                return false;
            }
            string serial = id.Substring(id.LastIndexOf('\\') + 1);
            WinRegistryWithSerial = new HPFirmwareWinRegistry(serial);
            Global.Log.Information($"Device {id}, serial {serial}");
            return true;
        }

        /// <summary>
        /// Out of date when forced, or when the configured package is newer than the one last
        /// installed on this device.
        /// </summary>
        public void CheckPackageFirmware(bool force)
        {
            string installed = WinRegistryWithSerial.InstalledPackageVersion;
            PackageVersionOutOfDate = force || installed == null
                || !Version.TryParse(installed, out var installedVersion)
                || Version.Parse(Configuration.PackageVersion) > installedVersion;
        }

        /// <summary>
        /// The host can update: its controller initializes and the device driver is new enough.
        /// </summary>
        public bool CheckUpdateCapicity()
        {
            var result = FwUpdateCoreAPI.InitControllers();
            if (result != FWU_CORE_API_RESULT.SUCCESS)
            {
                InstallLogWriter.Log.Error($"Initializing the controllers failed: {result}");
                StatusText = FwUpdaterCore.Properties.Resources.InitControllerFail;
                return false;
            }
            if (FwUpdateCoreAPI.IsDeviceDriverVersionTooOld(out string minimum, out string current))
            {
                InstallLogWriter.Log.Error($"Thunderbolt driver {current} is older than {minimum}");
                StatusText = FwUpdaterCore.Properties.Resources.ThunderboltDriverTooOld;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The DMC's device path, or null when it does not answer.
        /// </summary>
        private string GetDmcPath()
        {
            var path = new StringBuilder(1024);
            ushort vid = ushort.Parse(Configuration.DeviceVID[0], NumberStyles.HexNumber);
            ushort pid = ushort.Parse(Configuration.DevicePID[0], NumberStyles.HexNumber);
            return NativeMethods.GetDevicePath(vid, pid, DMC_USAGE_PAGE, path, path.Capacity) ? path.ToString() : null;
        }

        /// <summary>
        /// Opens the DMC; IntPtr.Zero when it does not answer.
        /// </summary>
        private IntPtr OpenDmc()
        {
            string path = GetDmcPath();
            return path == null ? IntPtr.Zero : NativeMethods.OpenDevice(path);
        }

        /// <summary>
        /// The device is connected: found, its Thunderbolt controllers load, and its DMC answers.
        /// When it is not, the status text says so.
        /// </summary>
        public bool CheckForDevice()
        {
            if (!LoadDeviceDLL())
            {
                StatusText = Strings.Error_DeviceNotConnected;
                return false;
            }
            var result = FwUpdateCoreAPI.LoadDevices();
            if (result != FWU_CORE_API_RESULT.SUCCESS)
            {
                InstallLogWriter.Log.Error($"Loading the Thunderbolt devices failed: {result} {FwUpdateCoreAPI.LastError}");
                StatusText = Strings.Error_DeviceNotConnected;
                return false;
            }
            bool answers = GetDmcPath() != null;
            StatusText = answers ? string.Empty : Strings.Error_DeviceNotConnected;
            return answers;
        }

        /// <summary>
        /// A device instance stuck with a problem status needs removing and finding again.
        /// </summary>
        public bool IsHookFM0Workaround()
        {
            problemDevices = FindDeviceInstances().Where(id => NativeMethods.DevConStatus(id) != 0).ToList();
            return problemDevices.Any();
        }

        /// <summary>
        /// Removes the problem instances, rescans, then waits up to a minute for the device.
        /// </summary>
        public void StartHookFM0Workaround()
        {
            foreach (string id in problemDevices)
            {
                InstallLogWriter.Log.WriteLine($"Removing device {id}");
                NativeMethods.DevConRemove(id);
            }
            NativeMethods.DevConRescan();
            for (int tries = 0; tries < 30 && !CheckForDevice(); tries++)
            {
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// One row per Thunderbolt device controller and one for the DMC, each with its image.
        /// False when an image is missing or invalid.
        /// </summary>
        public bool LoadFirmwareDLLs()
        {
            DisplayList.Clear();
            foreach (var device in FwUpdateCoreAPI.LoadedDevicesList)
            {
                var image = FwUpdateCoreAPI.GetImageFile(device);
                if (!image.IsValid)
                {
                    InstallLogWriter.Log.Error($"No firmware image for Thunderbolt device {device.ModelId}");
                    return false;
                }
                DisplayList.Add(new FirmwareItem
                {
                    DisplayName = FwUpdaterCore.Properties.Resources.DeviceControllerDescription + " " + device.ModelId,
                    ImageFile = image.FilePath,
                    Device = device
                });
            }
            string dmcImage = Path.Combine(ProgramFolder, Configuration.DMCFirmware ?? string.Empty);
            if (ReadDmcImageVersion(dmcImage) == 0)
            {
                InstallLogWriter.Log.Error($"Invalid DMC firmware image {dmcImage}");
                return false;
            }
            DisplayList.Add(new FirmwareItem { DisplayName = Configuration.DMCDisplayName, ImageFile = dmcImage });
            return true;
        }

        /// <summary>
        /// The version in a DMC image's first four bytes; 0 when there is none.
        /// </summary>
        private static uint ReadDmcImageVersion(string file)
        {
            if (!File.Exists(file))
            {
                return 0;
            }
            byte[] image = File.ReadAllBytes(file);
            return image.Length >= 4 ? BitConverter.ToUInt32(image, 0) : 0;
        }

        /// <summary>
        /// The DMC's running firmware version; 0 when it cannot be read.
        /// </summary>
        private uint ReadDmcVersion()
        {
            IntPtr handle = OpenDmc();
            if (handle == IntPtr.Zero)
            {
                return 0;
            }
            var buffer = new byte[4];
            bool read = NativeMethods.ReadFirmware(handle, 0, 4, buffer, buffer.Length);
            NativeMethods.CloseDevice(handle);
            return read ? BitConverter.ToUInt32(buffer, 0) : 0;
        }

        /// <summary>
        /// Compares dotted versions part by part. The parts are read as hex: NVM versions are hex,
        /// and decimal digits read as hex keep their order.
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            var x = a.Split('.').Select(p => Convert.ToInt64(p, 16)).ToArray();
            var y = b.Split('.').Select(p => Convert.ToInt64(p, 16)).ToArray();
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long l = i < x.Length ? x[i] : 0, r = i < y.Length ? y[i] : 0;
                if (l != r)
                {
                    return l.CompareTo(r);
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads each row's installed and available version, and which rows Install flashes.
        /// </summary>
        public void CheckFirmware()
        {
            foreach (var item in DisplayList)
            {
                item.CanInstall = true;
                if (item.Device != null)
                {
                    item.AvailableVersion = new FwFile(item.ImageFile).FwVersion;
                    try
                    {
                        item.InstalledVersion = item.Device.Version;
                    }
                    catch (Exception e)
                    {
                        Global.Log.Exception(e);
                        item.InstalledVersion = "0.0.0.0.0";
                        item.CanInstall = false;
                    }
                }
                else
                {
                    item.AvailableVersion = Utilities.ParseFWVersion(ReadDmcImageVersion(item.ImageFile));
                    uint installed = ReadDmcVersion();
                    item.InstalledVersion = Utilities.ParseFWVersion(installed);
                    item.CanInstall = installed != 0;
                }
                item.OutOfDate = Force || CompareVersions(item.AvailableVersion, item.InstalledVersion) > 0;
                item.Status = item.OutOfDate ? Strings.Status_OutOfDate : Strings.Status_UpToDate;
                InstallLogWriter.Log.WriteLine($"{item.DisplayName}: installed {item.InstalledVersion}, available {item.AvailableVersion}");
            }
            AnyOutOfDate = DisplayList.Any(item => item.OutOfDate);
            CanInstallAll = DisplayList.Any() && DisplayList.All(item => item.CanInstall);
            CheckPackageFirmware(Force);
            PackageVersionOutOfDate |= AnyOutOfDate;
            OnPropertyChanged(nameof(DisplayList));
            OnPropertyChanged(nameof(AnyOutOfDate));
            OnPropertyChanged(nameof(CanInstallAll));
        }

        /// <summary>
        /// Records the offered package and, when nothing is out of date, that it is installed;
        /// with check, writes each row's versions to the check file.
        /// </summary>
        public void SetAndVerifyPackageVersion(bool check)
        {
            WinRegistryWithSerial.AvailablePackageVersion = Configuration.PackageVersion;
            WinRegistryWithSerial.LastChecked = DateTime.Now;
            if (!AnyOutOfDate)
            {
                WinRegistryWithSerial.InstalledPackageVersion = Configuration.PackageVersion;
            }
            if (check)
            {
                CheckVersionLogWriter.Log.WriteLine($"Package {Configuration.PackageName}: available {Configuration.PackageVersion}, installed {WinRegistryWithSerial.InstalledPackageVersion}");
                foreach (var item in DisplayList)
                {
                    CheckVersionLogWriter.Log.WriteLine($"{item.DisplayName}: installed {item.InstalledVersion}, available {item.AvailableVersion}, {(item.OutOfDate ? "out-of-date" : "up-to-date")}");
                }
            }
        }

        /// <summary>
        /// Writes a DMC image page by page, then has the DMC authenticate and take it.
        /// </summary>
        private bool FlashDmc(string file)
        {
            IntPtr handle = OpenDmc();
            if (handle == IntPtr.Zero)
            {
                InstallLogWriter.Log.Error(FwUpdaterCore.Properties.Resources.HIDOpenDeviceFail);
                return false;
            }
            try
            {
                byte[] image = File.ReadAllBytes(file);
                // Whole pages: the last one is padded with zeros.
                Array.Resize(ref image, (image.Length + PAGE_SIZE - 1) / PAGE_SIZE * PAGE_SIZE);
                for (int page = 0; page < image.Length / PAGE_SIZE; page++)
                {
                    if (!NativeMethods.WritePage(handle, (uint)page, image, (uint)(page * PAGE_SIZE)))
                    {
                        return false;
                    }
                }
                uint version = NativeMethods.AuthenticateImage(handle);
                InstallLogWriter.Log.WriteLine($"DMC authenticated version {Utilities.ParseFWVersion(version)}");
                return version != 0;
            }
            finally
            {
                NativeMethods.CloseDevice(handle);
            }
        }

        /// <summary>
        /// Flashes every out-of-date row (every row when forced) and records the installed
        /// package. Interactive, a failure is also shown to the user.
        /// </summary>
        public bool Install(bool interactive)
        {
            bool success = true;
            foreach (var item in DisplayList.Where(item => item.OutOfDate))
            {
                StatusText = $"{Strings.Status_Installing} {item.DisplayName}";
                InstallLogWriter.Log.WriteLine($"Installing {item.ImageFile} on {item.DisplayName}");
                bool flashed;
                try
                {
                    if (item.Device != null)
                    {
                        item.Device.UpdateFirmware(item.ImageFile, !Radio_UpdateOffline);
                        flashed = true;
                    }
                    else
                    {
                        flashed = FlashDmc(item.ImageFile);
                    }
                }
                catch (Exception e)
                {
                    InstallLogWriter.Log.Error(e.Message);
                    flashed = false;
                }
                item.Status = flashed ? Strings.Status_Installed : Strings.Status_Failed;
                if (flashed)
                {
                    item.InstalledVersion = item.AvailableVersion;
                }
                success &= flashed;
            }
            if (success)
            {
                WinRegistryWithSerial.InstalledPackageVersion = Configuration.PackageVersion;
                WinRegistryWithSerial.LastInstalled = DateTime.Now;
            }
            StatusText = success ? FwUpdaterCore.Properties.Resources.FwUpdateSuccess : Strings.Error_Install;
            OnPropertyChanged(nameof(DisplayList));
            if (!success && interactive)
            {
                Application.Current.Dispatcher.Invoke(() => MessageBox.Show(Strings.Error_Install,
                    "IXVEVO Firmware Installer", MessageBoxButton.OK, MessageBoxImage.Error));
            }
            return success;
        }

        /// <summary>
        /// Reads the versions, as the interactive window does, and tells how long an update takes.
        /// </summary>
        public void ShowApproximateTime()
        {
            CheckFirmware();
            StatusText = FwUpdaterCore.Properties.Resources.FwUpdateTimeApproximation;
        }

        /// <summary>
        /// Sets the DMC's power sensitivity; false when the value is not a byte or the DMC refuses.
        /// </summary>
        public bool SetPowerSensitivity(string value)
        {
            if (!byte.TryParse(value, out byte sensitivity))
            {
                return false;
            }
            IntPtr handle = OpenDmc();
            if (handle == IntPtr.Zero)
            {
                return false;
            }
            bool set = NativeMethods.SetPowerSensitivity(handle, sensitivity);
            NativeMethods.CloseDevice(handle);
            InstallLogWriter.Log.WriteLine($"Power sensitivity {sensitivity}: {(set ? "set" : "failed")}");
            return set;
        }
    }
}
