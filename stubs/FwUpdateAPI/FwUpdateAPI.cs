// Stand-in for the Thunderbolt firmware update SDK (namespace FwUpdateAPI). It is not the SDK:
// its controllers are files in $STUB_MACHINE/tbt (host*.bin host controllers, device*.bin device
// controllers), each holding that controller's flash in the stand-in image format of
// shared DESIGN notes: bytes 0-1 model ID (little-endian), 2 NVM major, 3 NVM minor, 4 flags
// (bit 0 OS-native PCI enumeration, bit 1 RTD3 capable), 5-8 PD version, then payload.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FwUpdateAPI
{
    public enum DriverType
    {
        Unknown,
        Legacy,
        UWD
    }

    public enum TbtError
    {
        Namespace_Invalid,
        Invalid_Image,
        File_Not_Found
    }

    public class TbtException : Exception
    {
        public TbtError ErrorCode { get; private set; }

        public TbtException(TbtError errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// Model ID of an image.
    /// </summary>
    public class ImageDeviceInformation
    {
        public ushort ModelId { get; set; }
    }

    /// <summary>
    /// The image readers. A buffer too short to be an image reads as having no model, no version
    /// and no flags.
    /// </summary>
    public static class Utilities
    {
        internal const int HeaderLength = 9;

        internal static bool IsImage(byte[] image) => image != null && image.Length >= HeaderLength;

        public static ImageDeviceInformation GetImageDeviceInformation(byte[] image)
        {
            return new ImageDeviceInformation { ModelId = IsImage(image) ? BitConverter.ToUInt16(image, 0) : (ushort)0 };
        }

        public static string GetImageFullNvmVersion(byte[] image)
        {
            return IsImage(image) ? $"{image[2]:X2}.{image[3]:X2}" : null;
        }

        public static bool? GetImageOsNativePciEnumerationStatus(byte[] image)
        {
            return IsImage(image) ? (image[4] & 1) != 0 : (bool?)null;
        }

        public static bool? GetImageRtd3CapableStatus(byte[] image)
        {
            return IsImage(image) ? (image[4] & 2) != 0 : (bool?)null;
        }

        /// <summary>
        /// "a.b.c.d", or null when the image holds no PD firmware (all four zero).
        /// </summary>
        internal static string GetPdVersion(byte[] image)
        {
            if (!IsImage(image) || (image[5] | image[6] | image[7] | image[8]) == 0)
                return null;
            return $"{image[5]}.{image[6]}.{image[7]}.{image[8]}";
        }
    }

    /// <summary>
    /// PD version of an image file's contents.
    /// </summary>
    public class FileFwInfoSource
    {
        private readonly byte[] _image;

        public FileFwInfoSource(byte[] image)
        {
            _image = image;
        }

        public string GetPdVersion() => Utilities.GetPdVersion(_image);
    }

    /// <summary>
    /// PD version of a controller's flash.
    /// </summary>
    public class ControllerFwInfoSource
    {
        private readonly SdkTbtBase _controller;

        public ControllerFwInfoSource(SdkTbtBase controller)
        {
            _controller = controller;
        }

        public string GetPdVersion() => Utilities.GetPdVersion(_controller.ReadFlash());
    }

    /// <summary>
    /// A controller whose flash is one file.
    /// </summary>
    public abstract class SdkTbtBase
    {
        protected readonly string FlashFile;

        protected SdkTbtBase(string flashFile)
        {
            FlashFile = flashFile;
        }

        internal byte[] ReadFlash() => File.ReadAllBytes(FlashFile);

        protected static Dictionary<string, T> Enumerate<T>(string pattern, Func<string, T> create)
        {
            var machine = Environment.GetEnvironmentVariable("STUB_MACHINE") ?? ".";
            var folder = Path.Combine(machine, "tbt");
            if (!Directory.Exists(folder))
                throw new TbtException(TbtError.Namespace_Invalid, "Thunderbolt driver interface not found");
            return Directory.GetFiles(folder, pattern).OrderBy(f => f)
                .ToDictionary(f => Path.GetFileNameWithoutExtension(f), create);
        }

        public string GetCurrentFullNvmVersion()
        {
            var version = Utilities.GetImageFullNvmVersion(ReadFlash());
            if (version == null)
                throw new TbtException(TbtError.Invalid_Image, "Cannot read the NVM version of " + FlashFile);
            return version;
        }

        public uint GetCurrentNvmVersion()
        {
            var flash = ReadFlash();
            if (!Utilities.IsImage(flash))
                throw new TbtException(TbtError.Invalid_Image, "Cannot read the NVM version of " + FlashFile);
            return flash[2];
        }

        /// <summary>
        /// Throws unless the file is an image for this controller's model.
        /// </summary>
        public void ValidateImage(string file)
        {
            if (!File.Exists(file))
                throw new TbtException(TbtError.File_Not_Found, "Image file not found: " + file);
            var image = File.ReadAllBytes(file);
            if (!Utilities.IsImage(image))
                throw new TbtException(TbtError.Invalid_Image, "Not a firmware image: " + file);
            var imageModel = Utilities.GetImageDeviceInformation(image).ModelId;
            var ownModel = Utilities.GetImageDeviceInformation(ReadFlash()).ModelId;
            if (imageModel != ownModel)
                throw new TbtException(TbtError.Invalid_Image,
                    $"Image for model {imageModel:X4} does not fit controller model {ownModel:X4}");
        }

        public void UpdateFirmwareFromFile(string file)
        {
            File.WriteAllBytes(FlashFile, File.ReadAllBytes(file));
        }

        /// <summary>
        /// Writes the image in chunks, reporting the percentage done after each one.
        /// </summary>
        public Task UpdateFirmwareAsync(uint length, byte[] image, IProgress<uint> progress)
        {
            return Task.Run(() =>
            {
                const int chunk = 4096;
                using (var flash = new FileStream(FlashFile, FileMode.Create, FileAccess.Write))
                {
                    for (uint done = 0; done < length;)
                    {
                        var count = (int)Math.Min(chunk, length - done);
                        flash.Write(image, (int)done, count);
                        done += (uint)count;
                        progress?.Report(done * 100 / length);
                    }
                }
            });
        }
    }

    /// <summary>
    /// A host controller: $STUB_MACHINE/tbt/host*.bin.
    /// </summary>
    public class SdkTbtController : SdkTbtBase
    {
        private SdkTbtController(string flashFile) : base(flashFile) { }

        /// <summary>
        /// Host controllers as the Legacy driver's WMI interface lists them.
        /// </summary>
        public static Dictionary<string, SdkTbtController> GetControllersFromWmi() => GetControllers();

        /// <summary>
        /// Host controllers as the UWD driver lists them.
        /// </summary>
        public static Dictionary<string, SdkTbtController> GetControllers()
        {
            return Enumerate("host*.bin", f => new SdkTbtController(f));
        }

        /// <summary>
        /// Hex model ID as the driver reports it, e.g. "0x83b2".
        /// </summary>
        public string ModelId => "0x" + Utilities.GetImageDeviceInformation(ReadFlash()).ModelId.ToString("x4");

        public bool? OsNativePciEnumeration => Utilities.GetImageOsNativePciEnumerationStatus(ReadFlash());

        public bool? Rtd3Capable => Utilities.GetImageRtd3CapableStatus(ReadFlash());

        public string FactoryWorkaroundModelId { get; set; }
    }

    /// <summary>
    /// A device controller behind the host: $STUB_MACHINE/tbt/device*.bin.
    /// </summary>
    public class SdkTbtDevice : SdkTbtBase
    {
        private SdkTbtDevice(string flashFile) : base(flashFile) { }

        public static Dictionary<string, SdkTbtDevice> GetDevices()
        {
            return Enumerate("device*.bin", f => new SdkTbtDevice(f));
        }

        public ushort ModelId => Utilities.GetImageDeviceInformation(ReadFlash()).ModelId;
    }
}
