using FwUpdaterCore;

namespace IXVEVO
{
    /// <summary>
    /// One row of the firmware table: a Thunderbolt device controller or the DMC.
    /// </summary>
    public class FirmwareItem
    {
        public string DisplayName { get; set; }

        public string InstalledVersion { get; set; }

        public string AvailableVersion { get; set; }

        public string Status { get; set; }

        /// <summary>
        /// The image to flash.
        /// </summary>
        public string ImageFile { get; set; }

        /// <summary>
        /// The Thunderbolt device controller; null for the DMC.
        /// </summary>
        public DeviceController Device { get; set; }

        /// <summary>
        /// True when the installed version could be read.
        /// </summary>
        public bool CanInstall { get; set; }

        /// <summary>
        /// True when Install flashes this row.
        /// </summary>
        public bool OutOfDate { get; set; }
    }
}
