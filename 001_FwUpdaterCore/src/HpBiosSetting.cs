namespace FwUpdaterCore
{
    internal class HpBiosSetting
    {
        /// <summary>
        /// BIOS SDK call to flag a USB Type-C firmware update
        /// </summary>
        public static void SetDpControllerColdReset()
        {
            NativeMethods.SetBiosUsbTypeCFirmwareUpdateStatus(true);
        }
    }
}
