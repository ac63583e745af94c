using System;

namespace FwUpdaterCore
{
    internal class HpBiosSetting
    {
        /// <summary>
        /// BIOS SDK call to flag a USB Type-C firmware update
        /// </summary>
        public static void SetDpControllerColdReset()
        {
            if (!NativeMethods.SetBiosUsbTypeCFirmwareUpdateStatus(true))
                throw new Exception("Failed to set the BIOS USB Type-C firmware update flag.");
        }
    }
}
