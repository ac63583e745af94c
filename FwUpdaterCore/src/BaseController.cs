using System;
using FwUpdateAPI;
using System.IO;
using System.Threading.Tasks;

namespace FwUpdaterCore
{
    /// <summary>
    /// An abstract class that represents a base class for all controller types with common operations.
    /// </summary>
    public abstract class BaseController
    {
        /// <summary>
        /// Pointer to the SDK controller that was instantiated on factory creation.
        /// </summary>
        private readonly SdkTbtBase SdkController;

        /// <summary>
        /// Gets the full version of the controller.
        /// </summary>
        public string Version
        {
            get
            {
                string nvmVersion = null;

                string fullNvmVersion;
                if (TryGetCurrentFullNvmVersion(out fullNvmVersion))
                {
                    String[] versions = fullNvmVersion.Split('.');
                    // Split never returns null or an empty array, so this is the text before the
                    // first dot.
                    nvmVersion = versions?.Length > 0 ? versions[0] : "0";
                }
                else
                {
                    string currentNvmVersion;
                    if (TryGetCurrentNvmVersion(out currentNvmVersion))
                    {
                        nvmVersion = currentNvmVersion;
                    }
                    else
                    {
                        String msg = Properties.Resources.PackageVersionUnknown;
                        Global.Log.Error(msg);
                        throw new Exception(msg);
                    }
                }

                // PD Version 
                String currPdVersion = null;
                try
                {
                    currPdVersion = new ControllerFwInfoSource(this.SdkController).GetPdVersion();
                    if (String.IsNullOrEmpty(currPdVersion))
                        currPdVersion = "0.0.0.0";
                }
                catch (Exception e)
                {
                    Global.Log.Exception(e);
                    throw;
                }

                return nvmVersion + "." + currPdVersion;
            }
        }

        /// <summary>
        /// Gets the model ID of the controller.
        /// The derived class must implement this property because the interface of model ID varies from host to device.
        /// </summary>
        public abstract string ModelId { get; }

        /// <summary>
        /// Gets the description of the controller.
        /// The derived class must implement this property.
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// Public constructor. Use dependency injection for the SDK controller.
        /// </summary>
        /// <param name="controller">The SDK controller instance.</param>
        public BaseController(SdkTbtBase controller)
        {
            SdkController = controller;
        }

        private bool TryGetCurrentFullNvmVersion(out string version)
        {
            try
            {
                version = SdkController.GetCurrentFullNvmVersion();
                // An empty full version becomes "0.00", giving major "0".
                if (String.IsNullOrEmpty(version))
                    version = "0.00";
                return true;
            }
            catch (Exception e)
            {
                Global.Log.Exception(e);
                version = null;
                return false;
            }
        }

        private bool TryGetCurrentNvmVersion(out string version)
        {
            try
            {
                uint rv = SdkController.GetCurrentNvmVersion();
                // Hex text without prefix; for example 0x36 gives "36".
                version = rv.ToString("X");
                if (String.IsNullOrEmpty(version))
                    version = "0";
                return true;
            }
            catch (Exception e)
            {
                Global.Log.Exception(e);
                version = null;
                return false;
            }
        }

        /// <summary>
        /// Update the firmware given a file name
        /// </summary>
        /// <param name="file">the file name including the path</param>
        /// <remarks>Immediate effect</remarks>
        public void UpdateFirmware(string file, bool isResetDpController = true)
        {
            // Validate controller image here before really updating controller firmware.
            // Exceptions may be thrown here.
            SdkController.ValidateImage(file);

            // Runs only after ValidateImage, which throws on a bad image before anything is
            // written.
            SdkController.UpdateFirmwareFromFile(file);

            // reset controller
            if (isResetDpController)
            {
                // Cold-resets the display controller after flashing unless the caller turns it
                // off.
                HpBiosSetting.SetDpControllerColdReset();
            }
        }

        public async Task UpdateFirmwareAsync(string filename, bool isResetDpController = true, IProgress<UInt32> progress = null)
        {
            // Validate controller image here before really updating controller firmware.
            // Exceptions may be thrown here.
            SdkController.ValidateImage(filename);

            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                // The whole image is held in memory. The int cast limits files to under 2 GB.
                byte[] bytes = new BinaryReader(fs).ReadBytes((int)fs.Length);
                await this.SdkController.UpdateFirmwareAsync((UInt32)bytes.Length, bytes, progress);
            }

            // reset controller
            if (isResetDpController)
            {
                HpBiosSetting.SetDpControllerColdReset();
            }
        }
    }
}
