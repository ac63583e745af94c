/*
 * Wraps an SDK host controller for the updater, adding a readable description, a four-digit hex
 * model ID, and pass-through capability flags. The base class holds the same SDK object for
 * version reads and firmware updates, while this class keeps a typed copy to reach host-only
 * members.
 */
using System;
using FwUpdateAPI;

namespace FwUpdaterCore
{
    /// <summary>
    /// A class that represents a host controller with common operations.
    /// </summary>
    public class HostController : BaseController
    {
        /// <summary>
        /// Same instance as the base class field, typed so host-only members such as the capability
        /// flags can be read.
        /// </summary>
        private readonly SdkTbtController SdkHostController;

        public HostController(SdkTbtController controller): base(controller)
        {
            this.SdkHostController = controller;
        }

        public override string Description
        {
            get
            {
                try
                {
                    // Version throws when neither NVM read works or when the PD read fails; the
                    // catch turns that into an empty string.
                    return Properties.Resources.HostControllerDescription + " " + this.Version;
                }
                catch
                {
                    return "";
                }
            }
        }

        public override string ModelId
        {
            get
            {
                try
                {
                    // For example, "0x83b2" loses its prefix, parses as hex to 0x83B2 and returns
                    // "83B2", while "15" returns "0015". Null or non-hex text returns "".
                    string hexModelId = this.SdkHostController.ModelId;
                    if (hexModelId.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        hexModelId = hexModelId.Substring(2);
                    }
                    UInt32 modelId = Convert.ToUInt32(hexModelId, 16);

                    return modelId.ToString("X4"); // using convention of 4 digits
                }
                catch
                {
                    return "";
                }
            }
        }

        public Nullable<bool> OsNativePciEnumeration => this.SdkHostController.OsNativePciEnumeration;

        public Nullable<bool> Rtd3Capable => this.SdkHostController.Rtd3Capable;

        /// <summary>
        /// Set by HostControllers.LoadControllers for certain controller and system pairs, and
        /// tried by GetImageFile when the normal model ID finds no valid image.
        /// </summary>
        public string FactoryWorkaroundModelId => SdkHostController.FactoryWorkaroundModelId;
    }
}
