using System;
using System.IO;
using System.Linq;
using FwUpdaterCore;

namespace FwUpdaterCore.Tests
{
    /// <summary>
    /// A simulated machine in a temporary folder, named by $STUB_MACHINE. Creating one also starts
    /// FwUpdateCoreAPI afresh, since it keeps the system support and driver type it found.
    /// </summary>
    internal sealed class StubMachine : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "stub-machine-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The package's image folder, "bin" beside the library.
        /// </summary>
        public static readonly string ImageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");

        public StubMachine(string boardId = null, string driver = null, params string[] wmi)
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("STUB_MACHINE", Root);
            var instances = wmi.ToList();
            if (boardId != null)
                instances.Add($@"<HP_BIOSString Namespace='root\HP\InstrumentedBIOS' Name='System Board ID' Value='{boardId}'/>");
            if (driver == "Legacy")
                instances.Add(@"<__NAMESPACE Namespace='root\Intel' Name='Thunderbolt'/>");
            if (driver == "UWD")
                Write("appx.txt", "Microsoft.WindowsCalculator\nAppUp.ThunderboltControlCenter\n");
            Write("wmi.xml", "<wmi>" + string.Concat(instances) + "</wmi>");
            typeof(FwUpdateCoreAPI).TypeInitializer.Invoke(null, null);
        }

        public string PathOf(string name) => Path.Combine(Root, name);

        public void Write(string name, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name)));
            File.WriteAllText(PathOf(name), text);
        }

        public string Read(string name) => File.ReadAllText(PathOf(name));

        /// <summary>
        /// A controller's flash in tbt/ (host*.bin or device*.bin).
        /// </summary>
        public void Controller(string name, byte[] image)
        {
            Directory.CreateDirectory(PathOf("tbt"));
            File.WriteAllBytes(PathOf("tbt/" + name), image);
        }

        /// <summary>
        /// A stand-in Thunderbolt image: model, NVM version, flags (bit 0 OS-native PCI
        /// enumeration, bit 1 RTD3), no PD firmware, and a payload.
        /// </summary>
        public static byte[] Image(ushort model, byte major, byte minor = 1, byte flags = 0)
        {
            return new byte[] { (byte)model, (byte)(model >> 8), major, minor, flags, 0, 0, 0, 0, 0xAA, 0x55 };
        }

        /// <summary>
        /// Puts an image into the package's image folder.
        /// </summary>
        public static string PackageImage(string name, byte[] image)
        {
            Directory.CreateDirectory(ImageFolder);
            var path = Path.Combine(ImageFolder, name);
            File.WriteAllBytes(path, image);
            return path;
        }

        public void Dispose()
        {
            if (Directory.Exists(ImageFolder))
                Directory.Delete(ImageFolder, true);
            Directory.Delete(Root, true);
        }
    }
}
