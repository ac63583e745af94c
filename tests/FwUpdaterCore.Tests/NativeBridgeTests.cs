using System;
using System.IO;
using System.Text;
using Xunit;

namespace FwUpdaterCore.Tests
{
    /// <summary>
    /// The HID bridge and device manager through NativeMethods.
    /// </summary>
    public class NativeBridgeTests
    {
        private const string Dmc = "hid/03F0_0667_FF00";

        private static byte[] Firmware(uint version, int length = 600)
        {
            var image = new byte[length];
            BitConverter.GetBytes(version).CopyTo(image, 0);
            image[length - 1] = 0x5A;
            return image;
        }

        /// <summary>
        /// Puts the DMC, firmware 1.2.3.4, on the machine and opens it.
        /// </summary>
        private static IntPtr Open(StubMachine m)
        {
            Directory.CreateDirectory(m.PathOf("hid"));
            File.WriteAllBytes(m.PathOf(Dmc), Firmware(1234));
            var path = new StringBuilder(1024);
            Assert.True(NativeMethods.GetDevicePath(0x03F0, 0x0667, 0xFF00, path, path.Capacity));
            Assert.Equal(m.PathOf(Dmc), path.ToString());
            var handle = NativeMethods.OpenDevice(path.ToString());
            Assert.NotEqual(IntPtr.Zero, handle);
            return handle;
        }

        [Fact]
        public void FindOpenAndReadDevice()
        {
            using (var m = new StubMachine())
            {
                var handle = Open(m);
                Assert.False(NativeMethods.GetDevicePath(0x03F0, 0x0668, 0xFF00, new StringBuilder(1024), 1024));
                Assert.Equal(IntPtr.Zero, NativeMethods.OpenDevice(m.PathOf("hid/none")));
                var buffer = new byte[4];
                Assert.True(NativeMethods.ReadFirmware(handle, 0, 4, buffer, buffer.Length));
                Assert.Equal("1.2.3.4", Utilities.ParseFWVersion(BitConverter.ToUInt32(buffer, 0)));
                Assert.False(NativeMethods.ReadFirmware(handle, 598, 4, buffer, buffer.Length));
                NativeMethods.CloseDevice(handle);
            }
        }

        [Fact]
        public void NewFirmwareTakesEffectOnlyOnceAuthenticated()
        {
            using (var m = new StubMachine())
            {
                var handle = Open(m);
                var image = Firmware(1300, 512);
                Assert.True(NativeMethods.WritePage(handle, 0, image, 0));
                Assert.True(NativeMethods.WritePage(handle, 1, image, 256));
                Assert.Equal(Firmware(1234), File.ReadAllBytes(m.PathOf(Dmc)));
                Assert.Equal(1300u, NativeMethods.AuthenticateImage(handle));
                Assert.Equal(image, File.ReadAllBytes(m.PathOf(Dmc)));

                // A bad image (version 0) leaves the old firmware.
                Assert.True(NativeMethods.WritePage(handle, 0, new byte[256], 0));
                Assert.Equal(0u, NativeMethods.AuthenticateImage(handle));
                Assert.Equal(image, File.ReadAllBytes(m.PathOf(Dmc)));
                NativeMethods.CloseDevice(handle);
            }
        }

        [Fact]
        public void DeviceSettings()
        {
            using (var m = new StubMachine())
            {
                var handle = Open(m);
                Assert.True(NativeMethods.SetForcePower(handle, true));
                Assert.True(NativeMethods.SetFanPercentage(handle, 100));
                Assert.False(NativeMethods.SetFanPercentage(handle, 101));
                Assert.True(NativeMethods.SetPowerSensitivity(handle, 2));
                Assert.True(NativeMethods.SetPowerSensitivity(handle, 1));
                NativeMethods.CloseDevice(handle);
                Assert.Equal(new[] { "ForcePower 1", "FanPercentage 100", "PowerSensitivity 1" },
                    File.ReadAllLines(m.PathOf(Dmc + ".settings")));
            }
        }

        [Fact]
        public void DeviceManager()
        {
            using (var m = new StubMachine())
            {
                const string id = @"USB\VID_03F0&PID_0667\5CG1234";
                m.Write("devices.txt", id + " 0\nUSB\\VID_1111&PID_2222\\X 28\n");
                Assert.Equal(0, NativeMethods.DevConStatus(id));
                Assert.Equal(28, NativeMethods.DevConStatus(@"USB\VID_1111&PID_2222\X"));
                Assert.True(NativeMethods.DevConEnable(id, false));
                Assert.NotEqual(0, NativeMethods.DevConStatus(id));
                Assert.True(NativeMethods.DevConEnable(id, true));
                Assert.Equal(0, NativeMethods.DevConStatus(id));

                Assert.True(NativeMethods.DevConRemove(id));
                Assert.Equal(-1, NativeMethods.DevConStatus(id));
                Assert.False(NativeMethods.DevConRemove(id));
                Assert.True(NativeMethods.DevConRescan());
                Assert.Equal(0, NativeMethods.DevConStatus(id));
                Assert.False(NativeMethods.DevConEnable(@"USB\VID_0000&PID_0000\NONE", true));
            }
        }
    }
}
