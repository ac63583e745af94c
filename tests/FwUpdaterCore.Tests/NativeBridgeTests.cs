/*
 * Drives the NativeMethods entry points against a StubMachine in which a HID device is a file
 * under hid/ named by vendor, product and usage page, its settings go to a .settings file beside
 * it, and device instance states live in devices.txt. Each step reads these files back to show
 * that arguments and results crossed the bridge intact.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace FwUpdaterCore.Tests
{
    /// <summary>
    /// NativeMethods, the wrapper of the HID bridge and device manager.
    /// </summary>
    public class NativeBridgeTests
    {
        /// <summary>
        /// Each call reaches the bridge and comes back with its arguments and results intact.
        /// </summary>
        [Fact]
        public void EachCallReachesTheBridge()
        {
            using (var m = new StubMachine())
            {
                const string dmc = "hid/03F0_0667_FF00";
                Directory.CreateDirectory(m.PathOf("hid"));
                // The device starts with 1234 as a uint in the machine's byte order, which
                // ReadFirmware must return from offset 0.
                File.WriteAllBytes(m.PathOf(dmc), BitConverter.GetBytes(1234u));
                // Two 256-byte pages: the first four bytes, 1300, are what AuthenticateImage
                // returns, and the 0x5A in the last byte shows the second page landed at 256.
                var image = new byte[512];
                BitConverter.GetBytes(1300u).CopyTo(image, 0);
                image[511] = 0x5A;

                // Strings out and in as UTF-16, a handle back.
                var path = new StringBuilder(1024);
                // Capacity tells the bridge how many UTF-16 characters it may write into path.
                Assert.True(NativeMethods.GetDevicePath(0x03F0, 0x0667, 0xFF00, path, path.Capacity));
                Assert.Equal(m.PathOf(dmc), path.ToString());
                var handle = NativeMethods.OpenDevice(path.ToString());
                Assert.NotEqual(IntPtr.Zero, handle);

                // Buffers both ways, at an offset, and a uint result.
                var buffer = new byte[4];
                Assert.True(NativeMethods.ReadFirmware(handle, 0, 4, buffer, buffer.Length));
                Assert.Equal(1234u, BitConverter.ToUInt32(buffer, 0));
                Assert.True(NativeMethods.WritePage(handle, 0, image, 0));
                // Page 1 is taken from image at offset 256, so page number and source offset go
                // together.
                Assert.True(NativeMethods.WritePage(handle, 1, image, 256));
                Assert.Equal(1300u, NativeMethods.AuthenticateImage(handle));
                // Both pages together replace the file's earlier contents with the whole image.
                Assert.Equal(image, File.ReadAllBytes(m.PathOf(dmc)));

                // Bools and bytes.
                Assert.True(NativeMethods.SetForcePower(handle, true));
                Assert.True(NativeMethods.SetFanPercentage(handle, 55));
                Assert.True(NativeMethods.SetPowerSensitivity(handle, 2));
                NativeMethods.CloseDevice(handle);
                // Each setter writes one "Name value" line, with true written as 1.
                Assert.Equal(new[] { "ForcePower 1", "FanPercentage 55", "PowerSensitivity 2" },
                    File.ReadAllLines(m.PathOf(dmc + ".settings")));
                Assert.True(NativeMethods.SetBiosUsbTypeCFirmwareUpdateStatus(true));
                Assert.Equal("1", m.Read("bios.txt").Trim());

                // Device instance IDs.
                const string id = @"USB\VID_03F0&PID_0667\5CG1234";
                m.Write("devices.txt", id + " 0\n");
                Assert.True(NativeMethods.DevConEnable(id, false));
                // The status goes from 0 in devices.txt to 22 once disabled, -1 once removed, and
                // back to 0 after a rescan.
                Assert.Equal(22, NativeMethods.DevConStatus(id));
                Assert.True(NativeMethods.DevConRemove(id));
                Assert.Equal(-1, NativeMethods.DevConStatus(id));
                Assert.True(NativeMethods.DevConRescan());
                Assert.Equal(0, NativeMethods.DevConStatus(id));
            }
        }
    }
}
