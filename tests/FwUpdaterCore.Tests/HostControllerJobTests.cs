/*
 * Checks the host-controller jobs of FwUpdateCoreAPI on stub machines built from a board ID, a
 * driver kind and, in some tests, extra XML elements. The jobs covered are driver detection,
 * forcing power through memory.txt, loading controllers, the factory workaround ID and the choice
 * of package image. The power tests read memory.txt before and after CleanUp, which is expected to
 * write back the value found before forcing. The image tests add package files after
 * LoadControllers and expect GetImageFile to see them.
 */
using System.IO;
using FwUpdateAPI;
using Xunit;

namespace FwUpdaterCore.Tests
{
    /// <summary>
    /// The host-controller jobs, called on FwUpdateCoreAPI as a caller does.
    /// </summary>
    public class HostControllerJobTests
    {
        [Fact]
        public void DriverDetection()
        {
            // A __NAMESPACE element named Thunderbolt in root\Intel, with UWD as driver kind, is
            // expected to give a UWD driver on a Thunderbolt platform.
            using (new StubMachine("8591", "UWD", @"<__NAMESPACE Namespace='root\Intel' Name='Thunderbolt'/>"))
            {
                Assert.Equal(DriverType.UWD, FwUpdateCoreAPI.Driver);
                Assert.True(FwUpdateCoreAPI.IsThunderboltPlatform);
            }
            using (var m = new StubMachine("8591", "Legacy"))
            {
                // With appx.txt present, the stubbed Get-AppxPackage query runs instead of
                // throwing, and its one unrelated package is expected to leave the driver Legacy.
                m.Write("appx.txt", "Microsoft.WindowsCalculator\n");
                Assert.Equal(DriverType.Legacy, FwUpdateCoreAPI.Driver);
            }
            // In the WMI stub this element makes root\Intel a namespace whose __NAMESPACE query
            // lists only Other: root\Intel\Other minus root\Intel\ gives Other. No Thunderbolt
            // namespace turns up, and the driver is Unknown.
            using (new StubMachine("8591", null, @"<Other Namespace='root\Intel\Other'/>"))
            {
                Assert.Equal(DriverType.Unknown, FwUpdateCoreAPI.Driver);
                Assert.False(FwUpdateCoreAPI.IsThunderboltPlatform);
            }
        }

        [Fact]
        public void InitControllersForcesPowerWhenNoHostEnumerates()
        {
            // Board 8591 has its force-power register at FD6B0700.
            using (var m = new StubMachine("8591", "Legacy"))
            {
                // An empty tbt folder means no host controller enumerates, which is the case where
                // power is forced.
                Directory.CreateDirectory(m.PathOf("tbt"));
                m.Write("memory.txt", "FD6B0700 00000034\n");
                Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.InitControllers());
                // Forcing power sets the lowest bit, 0x34 | 1 = 0x35, and CleanUp writes the old
                // 0x34 back.
                Assert.Equal("FD6B0700 00000035", m.Read("memory.txt").Trim());
                FwUpdateCoreAPI.CleanUp();
                Assert.Equal("FD6B0700 00000034", m.Read("memory.txt").Trim());
            }
        }

        [Fact]
        public void InitControllersLeavesPowerAloneWhenNotNeeded()
        {
            using (var m = new StubMachine("8591", "UWD"))
            {
                // A host that already enumerates needs no forcing, so memory.txt is never created.
                m.Controller("host0.bin", StubMachine.Image(0x15EB, 0x36));
                Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.InitControllers());
                Assert.False(File.Exists(m.PathOf("memory.txt")));
            }
            // Not a Thunderbolt platform: nothing to power, even on an unknown board.
            using (var m = new StubMachine("1234"))
            {
                Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.InitControllers());
                Assert.False(File.Exists(m.PathOf("memory.txt")));
            }
        }

        [Fact]
        public void InitControllersRefusesUnknownBoards()
        {
            using (new StubMachine("1234", "Legacy"))
            {
                // Board 1234 with a Legacy driver is refused, unlike the same board with no
                // driver, which succeeds above.
                Assert.Equal(FWU_CORE_API_RESULT.SYSTEM_NOT_SUPPORTED, FwUpdateCoreAPI.InitControllers());
            }
            // 82E7 is only a USB3 board, without a host register.
            using (var m = new StubMachine("82E7", "Legacy"))
            {
                Directory.CreateDirectory(m.PathOf("tbt"));
                // With tbt present but no host register for 82E7, the error names the board ID
                // instead.
                Assert.Equal(FWU_CORE_API_RESULT.SYSTEM_BOARD_ID_NOT_SUPPORTED, FwUpdateCoreAPI.InitControllers());
            }
        }

        [Fact]
        public void PengHuBoardsAlwaysPowerFirst()
        {
            using (var m = new StubMachine("8750", "UWD"))
            {
                m.Controller("host0.bin", StubMachine.Image(0x15EB, 0x36));
                Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.InitControllers());
                // Even with a host enumerating, board 8750 writes 00000001 to the register, which
                // creates memory.txt.
                Assert.Equal("FD6B0700 00000001", m.Read("memory.txt").Trim());
            }
        }

        [Fact]
        public void ForcePowerOnUsb3Host()
        {
            // Board 81C5 has its USB3 register at 4256040104 = FDAE04A8.
            using (var m = new StubMachine("81C5", "Legacy"))
            {
                m.Write("memory.txt", "FDAE04A8 80000000\n");
                Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.ForcePowerOnUSB3Host());
                // The USB3 register gets its lowest bit set, 0x80000000 to 0x80000001, and CleanUp
                // restores 0x80000000.
                Assert.Equal("FDAE04A8 80000001", m.Read("memory.txt").Trim());
                FwUpdateCoreAPI.CleanUp();
                Assert.Equal("FDAE04A8 80000000", m.Read("memory.txt").Trim());
            }
            using (new StubMachine("8591", "Legacy"))
            {
                // 8591 has a force-power register but no USB3 register, so this job refuses it.
                Assert.Equal(FWU_CORE_API_RESULT.SYSTEM_BOARD_ID_NOT_SUPPORTED, FwUpdateCoreAPI.ForcePowerOnUSB3Host());
            }
        }

        [Fact]
        public void LoadControllers()
        {
            using (var m = new StubMachine("83B3", "UWD"))
            {
                // Controller model 83B2 on board 83B3: the board ID is expected as both
                // FactoryWorkaroundModelId and SystemID. With 3 as the last Image argument,
                // Rtd3Capable is expected true.
                m.Controller("host0.bin", StubMachine.Image(0x83B2, 0x36, 0x01, 3));
                Assert.Equal(FWU_CORE_API_RESULT.SUCCESS, FwUpdateCoreAPI.LoadControllers());
                Assert.Equal("Load Controllers Succeeded", FwUpdateCoreAPI.LastError);
                var controller = Assert.Single(FwUpdateCoreAPI.LoadedControllersList);
                Assert.Equal("83B2", controller.ModelId);
                Assert.Equal("83B3", controller.FactoryWorkaroundModelId);
                Assert.True(controller.Rtd3Capable);
                Assert.Equal(new[] { "Thunderbolt Host Controller 36.0.0.0.0" }, FwUpdateCoreAPI.ToStringListControllers());
                Assert.Equal(new[] { "83B2" }, FwUpdateCoreAPI.ToStringListControllerModelIds());
                Assert.Equal("83B3", FwUpdateCoreAPI.SystemID);
            }
        }

        [Fact]
        public void LoadControllersFailures()
        {
            using (new StubMachine("1234", "Legacy"))
            {
                Assert.Equal(FWU_CORE_API_RESULT.SYSTEM_NOT_SUPPORTED, FwUpdateCoreAPI.LoadControllers());
                Assert.Equal("SYSTEM NOT SUPPORTTED", FwUpdateCoreAPI.LastError);
            }
            // No tbt folder: the driver interface is missing.
            using (new StubMachine("8591", "Legacy"))
            {
                Assert.Equal(FWU_CORE_API_RESULT.LOAD_CONTROLLER_FAILED, FwUpdateCoreAPI.LoadControllers());
                Assert.Equal("Thunderbolt driver interface not found\nFailed to load the Thunderbolt controller.", FwUpdateCoreAPI.LastError);
                Assert.Empty(FwUpdateCoreAPI.LoadedControllersList);
            }
        }

        [Fact]
        public void FactoryWorkaroundCrossesVenetianAndAria()
        {
            using (var m = new StubMachine("80D6", "Legacy"))
            {
                // A controller of model 80D5 on board 80D6 gets 80D6 as its second ID; the reverse
                // case follows.
                m.Controller("host0.bin", StubMachine.Image(0x80D5, 0x20));
                FwUpdateCoreAPI.LoadControllers();
                Assert.Equal("80D6", FwUpdateCoreAPI.LoadedControllersList[0].FactoryWorkaroundModelId);
                m.Controller("host0.bin", StubMachine.Image(0x80D6, 0x20));
                // The rewritten wmi.xml gives 80D5 through the HP BIOS string named System Board
                // ID and includes the Thunderbolt namespace element, so the 80D6 controller now
                // gets 80D5.
                m.Write("wmi.xml", @"<wmi><HP_BIOSString Namespace='root\HP\InstrumentedBIOS' Name='System Board ID' Value='80D5'/>"
                    + @"<__NAMESPACE Namespace='root\Intel' Name='Thunderbolt'/></wmi>");
                FwUpdateCoreAPI.LoadControllers();
                Assert.Equal("80D5", FwUpdateCoreAPI.LoadedControllersList[0].FactoryWorkaroundModelId);
                // A controller on its own board gets no second ID.
                m.Controller("host0.bin", StubMachine.Image(0x80D5, 0x20));
                FwUpdateCoreAPI.LoadControllers();
                Assert.Null(FwUpdateCoreAPI.LoadedControllersList[0].FactoryWorkaroundModelId);
            }
        }

        [Fact]
        public void ImageChoice()
        {
            using (var m = new StubMachine("8591", "Legacy"))
            {
                // Among the package images, other.bin has another model, and rtd3.bin has the
                // controller's model but a lower version and a different last Image argument. Only
                // fit.bin is expected to be chosen.
                m.Controller("host0.bin", StubMachine.Image(0x15EB, 0x36, 0x01, 1));
                StubMachine.PackageImage("other.bin", StubMachine.Image(0x15EA, 0x40, 0x00, 1));
                StubMachine.PackageImage("rtd3.bin", StubMachine.Image(0x15EB, 0x40, 0x00, 3));
                var fit = StubMachine.PackageImage("fit.bin", StubMachine.Image(0x15EB, 0x41, 0x00, 1));
                FwUpdateCoreAPI.LoadControllers();

                Assert.Equal(fit, FwUpdateCoreAPI.ControllerImageFile.FilePath);
                Assert.Equal(fit, FwUpdateCoreAPI.GetImageFile(FwUpdateCoreAPI.LoadedControllersList[0]).FilePath);
                Assert.True(FwUpdateCoreAPI.GetImageFile().IsValid);
            }
        }

        [Fact]
        public void ImageChoiceFallsBackToFactoryWorkaroundId()
        {
            using (var m = new StubMachine("83B3", "Legacy"))
            {
                m.Controller("host0.bin", StubMachine.Image(0x83B2, 0x36));
                // Only an image for board 83B3 exists, so the controller's own model 83B2 finds
                // none. GetImageFile falls back to the second ID, while ControllerImageFile stays
                // invalid.
                var board = StubMachine.PackageImage("skyfire.bin", StubMachine.Image(0x83B3, 0x37));
                FwUpdateCoreAPI.LoadControllers();
                var controller = FwUpdateCoreAPI.LoadedControllersList[0];

                Assert.Equal(board, FwUpdateCoreAPI.GetImageFile(controller).FilePath);
                Assert.False(FwUpdateCoreAPI.ControllerImageFile.IsValid);
                var own = StubMachine.PackageImage("computron.bin", StubMachine.Image(0x83B2, 0x37));
                // Once an image for the controller's own model appears, the same call prefers it
                // over the board image.
                Assert.Equal(own, FwUpdateCoreAPI.GetImageFile(controller).FilePath);
            }
        }
    }
}
