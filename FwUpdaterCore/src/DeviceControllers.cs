using System;
using System.Collections.Generic;
using FwUpdateAPI;

namespace FwUpdaterCore
{
    /// <summary>
    /// The device controllers connected behind the host controller.
    /// </summary>
    class DeviceControllers
    {
        public List<DeviceController> Controllers { get; private set; } = new List<DeviceController>();

        public string ErrorMessage = "";

        public bool LoadControllers()
        {
            // Cleared first, so a failed load leaves no devices from an earlier call.
            Controllers.Clear();
            try
            {
                foreach (var device in SdkTbtDevice.GetDevices().Values)
                {
                    Controllers.Add(new DeviceController(device));
                }
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }

            if (Controllers.Count == 0)
            {
                ErrorMessage = Properties.Resources.NoThunderboltControllerFound;
                return false;
            }
            return true;
        }
    }
}
