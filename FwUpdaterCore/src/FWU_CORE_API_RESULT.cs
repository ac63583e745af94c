namespace FwUpdaterCore
{
    /// <summary>
    /// Indicate the return status of the API
    /// </summary>
    public enum FWU_CORE_API_RESULT
    {
        /// The method completed successfully.
        SUCCESS     = 0,

        /// This operating system is not supported.
        SYSTEM_NOT_SUPPORTED,

        /// The system board id is not supported.
        SYSTEM_BOARD_ID_NOT_SUPPORTED,

        /// The method completed successfully. Reboot necessary.
        SUCCESS_REBOOT,

        /// No service controller was found
        DEVICE_NOT_CONNECTED,

        /// Unable to determine if the device driver is installed
        DEVICE_DRIVER_MISSING,

        /// Device driver does not meet minimal requirement
        DEVICE_DRIVER_OUT_OF_DATE,

        /// Prerequisites call is needed.
        PREREQUISITE_NEEDED,

        /// the file packaged firmware is missing
        PACKAGED_FIRMWARE_MISSING,

        /// should only be 1 image, but more than 1 bundle found.
        MULTIPLE_IMAGES_FOUND,

        /// should only be 1 controller, but more than 1 present.
        MULTIPLE_CONTROLLERS_FOUND,

        /// unable to find controller
        NO_CONTROLLER_FOUND,

        /// unable to load firmware into controller
        LOAD_CONTROLLER_FAILED,

        /// device is not supported by the updater
        DEVICE_NOT_SUPPORTTED,

        /// no firmware package is found by updater
        NO_FW_IMAGE_FOUND,

        /// firmware update failed with the detected controller
        FW_UPDATE_FAILED,

        /// no valid firmware ready for update
        INVALID_COMMAND_FOUND,

        /// Undefined failed result
        FAILED
    }
}
