/*
 * Reads a firmware image file into memory once, at construction, and answers every later question
 * about it from that byte array: model ID, combined firmware version, and two capability flags.
 * When the file is missing or cannot be read the array stays null, and each property falls back to
 * a fixed default instead of throwing. That default makes FwVersion equal to "0.0.0.0.0", which
 * IsValid tests for to tell a usable image from an empty one.
 */
using System;
using System.IO;
using FwUpdateAPI;

namespace FwUpdaterCore
{
    public class FwFile : IFwFile
    {
        /// <summary>
        /// the firmware file name with full qualified path
        /// </summary>
        public string FilePath { get; private set; }

        private byte[] _image;

        public FwFile(string path = null)
        {
            FilePath = path;
            // File.Exists returns false for a null or missing path, so _image stays null and
            // FilePath still records the path that was asked for.
            if (!File.Exists(path))
                return;

            FileStream fs = null;

            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(fs);
                _image = reader.ReadBytes((int)fs.Length);
            }
            catch (Exception e)
            {
                // A read failure is only logged, so callers find out through IsValid rather than
                // through an exception.
                Global.Log.Exception(e);
            }
            finally
            {
                fs?.Close();
            }
        }

        /// <summary>
        /// get Model ID of the firmware
        /// </summary>
        public string ModelId
        {
            get
            {
                ushort modelId = 0;

                if (this._image != null)
                {
                    modelId = FwUpdateAPI.Utilities.GetImageDeviceInformation(this._image).ModelId;
                }

                // For example, model ID 0x1A becomes "001A"; with no image the result is "0000".
                return modelId.ToString("X4"); // using convention of 4 digits
            }
        }

        /// <summary>
        /// get FW version of the firmware
        /// </summary>
        public string FwVersion
        {
            get
            {
                string nvmVersion = "0";
                string currPdVersion = "0.0.0.0";

                if (this._image != null)
                {
                    string nvm = FwUpdateAPI.Utilities.GetImageFullNvmVersion(this._image);
                    if (String.IsNullOrEmpty(nvm))
                        nvm = "0.00";
                    string[] versions = nvm.Split('.');
                    nvmVersion = versions?.Length > 0 ? versions[0] : "0";

                    currPdVersion = new FileFwInfoSource(this._image).GetPdVersion();
                    if (String.IsNullOrEmpty(currPdVersion))
                        currPdVersion = "0.0.0.0";
                }

                return nvmVersion + "." + currPdVersion;
            }
        }

        public bool? OsNativePciEnumeration
        {
            get
            {
                if (this._image != null)
                {
                    return FwUpdateAPI.Utilities.GetImageOsNativePciEnumerationStatus(this._image);
                }

                // Null here means no image was loaded, not that the feature is off.
                return null;
            }
        }

        public bool? Rtd3Capable
        {
            get
            {
                if (this._image != null)
                {
                    return FwUpdateAPI.Utilities.GetImageRtd3CapableStatus(this._image);
                }

                return null;
            }
        }

        /// <summary>
        /// This is also false for a loaded image whose NVM major is "0" and whose PD version is
        /// empty.
        /// </summary>
        public bool IsValid => this.FwVersion != "0.0.0.0.0";
    }
}
