/*
 * Drives the flashing paths of FwUpdateCoreAPI on a StubMachine. Each test writes controller
 * images and package images, loads controllers or devices, and flashes. It then checks the
 * controller file's bytes, the reported version, the progress reports, LastError and whether
 * bios.txt appeared. The tests read static state such as LoadedControllersList and LastError right
 * after the call that sets it, inside one StubMachine that the using block disposes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace FwUpdaterCore.Tests
{
    /// <summary>
    /// Flashing host and device controllers, and the device-controller jobs.
    /// </summary>
    public class FlashJobTests
    {
        /// <summary>
        /// Keeps every progress value in the order reported, so a test can check the last value and
        /// how many came.
        /// </summary>
        private sealed class Recorder : IProgress<uint>
        {
            public readonly List<uint> Reports = new List<uint>();
            public void Report(uint value) => Reports.Add(value);
        }

        [Fact]
        public void UpdateControllerFlashesTheChosenImage()
        {
            using (var m = new StubMachine("8591", "Legacy"))
            {
                m.Controller("host0.bin", StubMachine.Image(0x15EB, 0x36));
                // The package image has the installed model 15EB at version 41 against the
                // installed 36, so UpdateController with no file is expected to pick it.
                var image = StubMachine.PackageImage("new.bin", StubMachine.Image(0x15EB, 0x41));
                Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.LoadControllers());

                Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.UpdateController());
                Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(m.PathOf("tbt/host0.bin")));
                // The loaded controller is expected to report the new version without
                // LoadControllers being called again.
                Assert.Equal(new FwFile(image).FwVersion, FwUpdateCoreAPI.LoadedControllersList[0].Version);
                // A successful UpdateController is expected to leave 1 in bios.txt, while the
                // async flash and the device flash below leave no bios.txt.
                Assert.Equal("1", m.Read("bios.txt").Trim());
                Assert.Equal("Firmware update complete.\nThe firmware was updated successfully.", FwUpdateCoreAPI.LastError);
            }
        }

        [Fact]
        public void UpdateControllerFailures()
        {
            using (var m = new StubMachine("8591", "Legacy"))
            {
                var flash = StubMachine.Image(0x15EB, 0x36);
                m.Controller("host0.bin", flash);
                // No package image exists yet, so there is nothing to choose.
                Assert.Equal(FWU_CORE_API_RESULT.NO_FW_IMAGE_FOUND, FwUpdateCoreAPI.UpdateController());
                Assert.Equal("NO FW IMAGE FOUND TO BE USED", FwUpdateCoreAPI.LastError);

                var foreign = StubMachine.PackageImage("foreign.bin", StubMachine.Image(0x15EA, 0x41));
                // Model 15EA does not fit the 15EB controller: the update fails, and the
                // controller file and bios.txt stay as they were.
                Assert.Equal(FWU_CORE_API_RESULT.FW_UPDATE_FAILED, FwUpdateCoreAPI.UpdateController(foreign));
                Assert.Equal("Image for model 15EA does not fit controller model 15EB\nFirmware update failed.  Filename " + foreign,
                    FwUpdateCoreAPI.LastError);
                Assert.Equal(flash, File.ReadAllBytes(m.PathOf("tbt/host0.bin")));
                Assert.False(File.Exists(m.PathOf("bios.txt")));

                m.Controller("host1.bin", flash);
                // With true as second argument the controllers are loaded again, so host1.bin,
                // written after the last load, counts, and two controllers are refused.
                Assert.Equal(FWU_CORE_API_RESULT.MULTIPLE_CONTROLLERS_FOUND, FwUpdateCoreAPI.UpdateController(foreign, true));
                Assert.Equal("More than one controller is connected. Connect only one.", FwUpdateCoreAPI.LastError);

                // A reload that fails reports the failed load.
                Directory.Delete(m.PathOf("tbt"), true);
                Assert.Equal(FWU_CORE_API_RESULT.LOAD_CONTROLLER_FAILED, FwUpdateCoreAPI.UpdateController(foreign, true));
                Assert.Equal("Failed to load the Thunderbolt controller.", FwUpdateCoreAPI.LastError);
            }
        }

        [Fact]
        public async Task UpdateFirmwareAsyncReportsProgress()
        {
            using (var m = new StubMachine("8591", "Legacy"))
            {
                m.Controller("host0.bin", StubMachine.Image(0x15EB, 0x36));
                // The 10000 zero bytes make the write long enough that more than one progress
                // value is expected, the last being 100.
                var image = StubMachine.Image(0x15EB, 0x41).Concat(new byte[10000]).ToArray();
                var file = StubMachine.PackageImage("big.bin", image);
                FwUpdateCoreAPI.LoadControllers();
                var progress = new Recorder();

                await FwUpdateCoreAPI.LoadedControllersList[0].UpdateFirmwareAsync(file, false, progress);

                Assert.Equal(image, File.ReadAllBytes(m.PathOf("tbt/host0.bin")));
                Assert.Equal(100u, progress.Reports.Last());
                Assert.True(progress.Reports.Count > 1);
                Assert.False(File.Exists(m.PathOf("bios.txt")));
            }
        }

        [Fact]
        public void LoadDevices()
        {
            using (var m = new StubMachine("8591", "Legacy"))
            {
                m.Controller("host0.bin", StubMachine.Image(0x15EB, 0x36));
                // A device controller of model 8414 next to the host; its 0x20 shows as version
                // 20.0.0.0.0.
                m.Controller("device0.bin", StubMachine.Image(0x8414, 0x20));
                Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.LoadDevices());
                Assert.Equal("Load Devices Succeeded", FwUpdateCoreAPI.LastError);
                Assert.Single(FwUpdateCoreAPI.LoadedDevicesList);
                Assert.Equal(new[] { "Thunderbolt Device Controller 20.0.0.0.0" }, FwUpdateCoreAPI.ToStringListDevices());
                Assert.Equal(new[] { "8414" }, FwUpdateCoreAPI.ToStringListDeviceModelIds());

                m.Controller("device0.bin", StubMachine.Image(0x15EF, 0x20));
                Assert.Equal(FWU_CORE_API_RESULT.DEVICE_NOT_SUPPORTTED, FwUpdateCoreAPI.LoadDevices());

                // The device side's own error, not the host side's.
                Directory.Delete(m.PathOf("tbt"), true);
                Assert.Equal(FWU_CORE_API_RESULT.LOAD_CONTROLLER_FAILED, FwUpdateCoreAPI.LoadDevices());
                Assert.Equal("Thunderbolt driver interface not found\nFailed to load the Thunderbolt controller.", FwUpdateCoreAPI.LastError);
                // With tbt gone both messages are reported; with an empty tbt the message starts
                // with no controller found instead.
                Directory.CreateDirectory(m.PathOf("tbt"));
                Assert.Equal(FWU_CORE_API_RESULT.LOAD_CONTROLLER_FAILED, FwUpdateCoreAPI.LoadDevices());
                Assert.StartsWith("No Thunderbolt controller was found.", FwUpdateCoreAPI.LastError);
            }
        }

        [Fact]
        public void DeviceImageAndFlash()
        {
            using (var m = new StubMachine("8591", "Legacy"))
            {
                // The package holds a host image and a newer image for device model 8414, so the
                // device image, not host.bin, is expected to be chosen.
                m.Controller("device0.bin", StubMachine.Image(0x8414, 0x20, 0x00, 1));
                StubMachine.PackageImage("host.bin", StubMachine.Image(0x15EB, 0x41));
                var image = StubMachine.PackageImage("device.bin", StubMachine.Image(0x8414, 0x21, 0x00, 2));
                FwUpdateCoreAPI.LoadDevices();
                var device = FwUpdateCoreAPI.LoadedDevicesList[0];

                Assert.Equal(image, FwUpdateCoreAPI.DeviceImageFile.FilePath);
                Assert.Equal(image, FwUpdateCoreAPI.GetImageFile(device).FilePath);
                device.UpdateFirmware(image, false);
                // The device object itself reports version 21.0.0.0.0, from the image's 0x21.
                Assert.Equal("21.0.0.0.0", device.Version);
                Assert.False(File.Exists(m.PathOf("bios.txt")));
            }
        }
    }
}
