using System.Collections.Generic;
using System.Xml.Serialization;

namespace IXVEVO
{
    /// <summary>
    /// The package's configuration, read from Configuration.xml.
    /// </summary>
    public class Configuration
    {
        public string PackageName { get; set; }

        public string PackageVersion { get; set; }

        /// <summary>
        /// Hex vendor IDs of the device, each paired with the product ID at the same index.
        /// </summary>
        [XmlArrayItem("ID")]
        public List<string> DeviceVID { get; set; } = new List<string>();

        [XmlArrayItem("ID")]
        public List<string> DevicePID { get; set; } = new List<string>();

        public bool ForceAllowed { get; set; }

        public bool PopupAllowed { get; set; }

        public string PopupMessage { get; set; }

        public bool HideStagOption { get; set; }

        /// <summary>
        /// The power sensitivity values that -p: accepts, e.g. "0,1,2".
        /// </summary>
        public string AllowedValue { get; set; }

        public string DMCDisplayName { get; set; }

        /// <summary>
        /// The lowest DMC firmware version that can set the power sensitivity.
        /// </summary>
        public string DMCVersion { get; set; }

        /// <summary>
        /// The DMC firmware image, relative to the program's folder.
        /// </summary>
        public string DMCFirmware { get; set; }
    }
}
