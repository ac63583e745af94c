using FwUpdateAPI;

namespace FwUpdaterCore
{
    /// <summary>
    /// A class that represents a device controller (a Thunderbolt device behind the host) with
    /// common operations.
    /// </summary>
    public class DeviceController : BaseController
    {
        private readonly SdkTbtDevice SdkDeviceController;

        public DeviceController(SdkTbtDevice device) : base(device)
        {
            this.SdkDeviceController = device;
        }

        public override string Description
        {
            get
            {
                try
                {
                    return Properties.Resources.DeviceControllerDescription + " " + this.Version;
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Four upper-case hex digits, as for host controllers.
        /// </summary>
        public override string ModelId => this.SdkDeviceController.ModelId.ToString("X4");
    }
}
