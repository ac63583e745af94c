/*
 * Checks the rules the jobs rely on, each against fixed inputs: how FwFilePackage.Matches pairs an
 * image with a model ID and optional flags, how FwFile reads an image file, how HpSystem looks up
 * the board ID, how ControllerPower changes one register bit, and how loaded controllers report
 * their model ID. The register and board cases read and write a StubMachine's memory.txt and WMI
 * board ID.
 */
using System.IO;
using Xunit;

namespace FwUpdaterCore.Tests
{
    /// <summary>
    /// The rules the jobs rest on: image matching, dictionary lookups, the power bit and model IDs.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Only ModelId and the two nullable flags change between cases; the other members are
        /// fixed.
        /// </summary>
        private class Image : IFwFile
        {
            public string FilePath => "image.bin";
            public bool? Rtd3Capable { get; set; }
            public string FwVersion => "36.0.0.0.0";
            public string ModelId { get; set; } = "15EB";
            public bool? OsNativePciEnumeration { get; set; }
        }

        [Fact]
        public void MatchingTakesModelThenEachGivenFlag()
        {
            var package = new FwFilePackage();
            var image = new Image { OsNativePciEnumeration = true, Rtd3Capable = false };

            Assert.True(package.Matches(image, "15EB"));
            // A null model ID skips the model check, so this matches on the two flags alone.
            Assert.True(package.Matches(image, null, true, false));
            // The model check is case-sensitive: "15eb" fails against "15EB".
            Assert.False(package.Matches(image, "15eb"));
            // The first flag is compared with OsNativePciEnumeration and the second with
            // Rtd3Capable, so true, true fails on the image's false.
            Assert.False(package.Matches(image, "15EB", true, true));
            Assert.False(package.Matches(image, "15EB", false));
            // A null flag is skipped, so only Rtd3Capable is compared here.
            Assert.True(package.Matches(image, "15EB", null, false));
            Assert.False(package.Matches(image, "15EB", null, true));
            // An image whose flag is null does not match a required true.
            Assert.False(package.Matches(new Image(), "15EB", true));
        }

        [Fact]
        public void FwFileReadsImagesAndRefusesOthers()
        {
            using (var m = new StubMachine())
            {
                // Flags 2 sets only bit 1, so OsNativePciEnumeration reads false and Rtd3Capable
                // true; model 0x83B2 becomes "83B2" and the byte 0x36 leads the version as 36.
                File.WriteAllBytes(m.PathOf("real.bin"), StubMachine.Image(0x83B2, 0x36, 0x01, 2));
                File.WriteAllBytes(m.PathOf("short.bin"), new byte[] { 1, 2, 3 });

                var real = new FwFile(m.PathOf("real.bin"));
                Assert.Equal(("83B2", "36.0.0.0.0", false, true, true),
                    (real.ModelId, real.FwVersion, real.OsNativePciEnumeration, real.Rtd3Capable, real.IsValid));
                // A missing file gives defaults instead of an exception: model "0000", a zero
                // version, null flags and IsValid false.
                var missing = new FwFile(m.PathOf("missing.bin"));
                Assert.Equal(("0000", "0.0.0.0.0", null, null, false),
                    (missing.ModelId, missing.FwVersion, missing.OsNativePciEnumeration, missing.Rtd3Capable, missing.IsValid));
                // Three bytes are too short to be a valid image.
                Assert.False(new FwFile(m.PathOf("short.bin")).IsValid);
            }
        }

        [Fact]
        public void DictionariesLookUpTheBoard()
        {
            using (new StubMachine("81C6"))
            {
                var dictionary = new HpSystem();
                Assert.True(dictionary.IsSupported);
                // The same board gives a different MMIO address for Host and for USB3.
                Assert.Equal(0xFD110470u, dictionary.FindHpSystemMmio(OperationMode.Host));
                Assert.Equal(4256040104u, dictionary.FindHpSystemMmio(OperationMode.USB3));
                Assert.True(dictionary.IsDeviceIdSupported("83B2"));
                Assert.False(dictionary.IsDeviceIdSupported("873E"));
            }
            using (new StubMachine("873e"))
            {
                // A board ID of 873e is not supported.
                Assert.False(new HpSystem().IsSupported);
            }
            using (new StubMachine())
            {
                var dictionary = new HpSystem();
                Assert.False(dictionary.IsSupported);
                // With no board ID the lookup gives 0, the address SetPower treats as no register.
                Assert.Equal(0u, dictionary.FindHpSystemMmio(OperationMode.Host));
            }
        }

        [Fact]
        public void PowerBitIsTheOnlyBitChanged()
        {
            using (var m = new StubMachine())
            {
                // Each line is an address and a 32-bit value, both in hex.
                m.Write("memory.txt", "FD6B0700 FFFFFFFE\nFD6B0704 00000007\n");
                // Turning power on sets bit 0 only: FFFFFFFE becomes FFFFFFFF, and 00000007, whose
                // bit 0 is set already, stays as it is.
                ControllerPower.SetPower(0xFD6B0700);
                ControllerPower.SetPower(0xFD6B0704);
                Assert.Equal("FD6B0700 FFFFFFFF\nFD6B0704 00000007", m.Read("memory.txt").Trim());
                // Turning it off clears bit 0 only: 7 becomes 6, and bits 1 and 2 stay set.
                ControllerPower.SetPower(0xFD6B0704, false);
                Assert.Equal("FD6B0700 FFFFFFFF\nFD6B0704 00000006", m.Read("memory.txt").Trim());
                // An address of 0 means no register: nothing is touched.
                ControllerPower.SetPower(0, false);
                Assert.Equal("FD6B0700 FFFFFFFF\nFD6B0704 00000006", m.Read("memory.txt").Trim());
            }
        }

        [Fact]
        public void ModelIdsAreFourUpperCaseHexDigits()
        {
            using (var m = new StubMachine("8591", "Legacy"))
            {
                // LoadControllers picks this file up from the machine's tbt folder.
                m.Controller("host0.bin", StubMachine.Image(0x001A, 0x36));
                FwUpdateCoreAPI.LoadControllers();
                // Model 0x001A keeps its leading zeros as "001A".
                Assert.Equal("001A", FwUpdateCoreAPI.LoadedControllersList[0].ModelId);
            }
        }
    }
}
