/*
 * Exercises the library's system checks against a StubMachine whose wmi.xml holds the instances
 * each test needs: the Thunderbolt driver version, the BIOS VT-d setting and the reboot call. The
 * Windows Installer wrapper runs against the msiexec.exe in a stubs folder put on PATH, and a
 * resource file is unpacked into a temporary working directory. PATH and the current directory are
 * process-wide, so the tests that change them restore them in finally blocks.
 */
using System;
using System.IO;
using System.Xml.Linq;
using FwUpdateAPI;
using Xunit;

namespace FwUpdaterCore.Tests
{
    /// <summary>
    /// Driver and BIOS checks, the software installer, reboot and resource unpacking.
    /// </summary>
    public class LibraryJobTests
    {
        /// <summary>
        /// {0} takes the driver version; the checks read it from the TbtSWDetails instance in
        /// root\Intel\Thunderbolt.
        /// </summary>
        private const string LegacyDriver = @"<TbtSWDetails Namespace='root\Intel\Thunderbolt' DriverVersion='{0}'/>";

        [Fact]
        public void DriverVersionChecks()
        {
            // No driver argument is given, yet this instance alone is enough for Driver to report
            // Legacy.
            using (new StubMachine("8591", null, string.Format(LegacyDriver, "99.0.0.1")))
            {
                Assert.Equal(DriverType.Legacy, FwUpdateCoreAPI.Driver);
                Assert.Equal("99.0.0.1", FwUpdateCoreAPI.GetThunderboltDriverVersionFromWmi());
                Assert.False(FwUpdateCoreAPI.IsHostDriverVersionTooOld(out var min, out var current));
                Assert.Equal("99.0.0.1", current);
                Assert.False(FwUpdateCoreAPI.IsDeviceDriverVersionTooOld(out _, out _));

                // One below the minimum in the last compared field.
                var minimum = new Version(min);
                // For a minimum a.b.c.d this builds a.b.(c-1).9999, so the high last field must
                // not lift a version whose third field is one below.
                var older = new Version(minimum.Major, minimum.Minor, minimum.Build - 1, 9999).ToString();
                Assert.True(FwUpdateCoreAPI.IsDriverVersionTooOld(min, older));
                // The minimum itself is not too old.
                Assert.False(FwUpdateCoreAPI.IsDriverVersionTooOld(min, min));
            }
            using (new StubMachine("8591", null, string.Format(LegacyDriver, "1.0.0.1")))
            {
                Assert.True(FwUpdateCoreAPI.IsHostDriverVersionTooOld(out _, out _));
                Assert.True(FwUpdateCoreAPI.IsDeviceDriverVersionTooOld(out _, out var current));
                Assert.Equal("1.0.0.1", current);
            }
            // The version cannot be read: too old.
            using (new StubMachine("8591", "Legacy"))
            {
                // The namespace exists but holds no TbtSWDetails instance, so the version reads as
                // "" and counts as too old.
                Assert.True(FwUpdateCoreAPI.IsHostDriverVersionTooOld(out _, out var current));
                Assert.Equal("", current);
                // A single-field version such as "17" is also reported too old.
                Assert.True(FwUpdateCoreAPI.IsDriverVersionTooOld("17.4.77.500", "17"));
            }
            // Moving the instance to another namespace leaves no legacy driver; for a UWD driver
            // and for none the checks return false with null outputs.
            foreach (var driver in new[] { "UWD", null })
            {
                using (new StubMachine("8591", driver, string.Format(LegacyDriver, "1.0.0.1").Replace("Thunderbolt'", "Other'")))
                {
                    Assert.False(FwUpdateCoreAPI.IsHostDriverVersionTooOld(out var min, out var current));
                    Assert.False(FwUpdateCoreAPI.IsDeviceDriverVersionTooOld(out _, out _));
                    Assert.Null(min);
                    Assert.Null(current);
                }
            }
        }

        [Fact]
        public void BiosAndOsChecks()
        {
            const string vtd = @"<HP_BIOSSetting Namespace='root\HP\InstrumentedBIOS' Name='Virtualization Technology for Directed I/O (VTd)' CurrentValue='{0}'/>";
            const string other = @"<HP_BIOSSetting Namespace='root\HP\InstrumentedBIOS' Name='Other' CurrentValue='Enable'/>";
            // A lower-case "enable" still counts as enabled.
            using (new StubMachine(null, null, string.Format(vtd, "enable")))
                Assert.True(FwUpdateCoreAPI.IsVtdEnabled);
            // The Other setting's Enable must not be taken for the VT-d value.
            using (new StubMachine(null, null, string.Format(vtd, "Disable"), other))
                Assert.False(FwUpdateCoreAPI.IsVtdEnabled);
            using (new StubMachine(null, null, other))
                Assert.False(FwUpdateCoreAPI.IsVtdEnabled);
            // Without the BIOS namespace the query fails: disabled.
            using (new StubMachine())
                Assert.False(FwUpdateCoreAPI.IsVtdEnabled);

            // Windows 7 and 10 exclude each other, and a release ID exists only on Windows 10.
            Assert.False(FwUpdateCoreAPI.IsWindows7 && FwUpdateCoreAPI.IsWindows10);
            // Off Windows 10 the release ID must be null; on Windows 10 its value depends on the
            // host.
            if (!FwUpdateCoreAPI.IsWindows10)
                Assert.Null(FwUpdateCoreAPI.Windows10ReleaseId);
        }

        [Fact]
        public void SoftwareInstaller()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            using (var m = new StubMachine())
            {
                var package = m.PathOf("tool.msi");
                File.WriteAllText(package, "package");
                try
                {
                    // The stubs folder goes first so that the wrapper's msiexec call reaches that
                    // msiexec.exe before any other.
                    Environment.SetEnvironmentVariable("PATH", StubsFolder() + Path.PathSeparator + path);
                    // Windows Installer's 1605 and 1619 reach a Unix parent as their low byte.
                    Assert.Equal(1605 & 0xFF, SWInstaller.RepairSW(package));
                    Assert.Equal(0, SWInstaller.InstallSW(package));
                    Assert.Equal("tool.msi", m.Read("msi.txt").Trim());
                    Assert.Equal(0, SWInstaller.RepairSW(package));
                    Assert.Equal(0, SWInstaller.UninstallSW(package));
                    // Uninstalling again fails the same way, as nothing is installed any more.
                    Assert.Equal(1605 & 0xFF, SWInstaller.UninstallSW(package));
                    Assert.Equal(1619 & 0xFF, SWInstaller.InstallSW(m.PathOf("missing.msi")));

                    // With PATH set to the machine folder no msiexec.exe is found, and InstallSW
                    // returns -1 rather than throwing.
                    Environment.SetEnvironmentVariable("PATH", m.Root);
                    Assert.Equal(-1, SWInstaller.InstallSW(package));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }

        /// <summary>
        /// Walks up from the test assembly's folder until stubs/msiexec.exe is found; one must
        /// exist above it, or the walk runs past the root.
        /// </summary>
        private static string StubsFolder()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "msiexec.exe")))
                folder = folder.Parent;
            return Path.Combine(folder.FullName, "stubs");
        }

        [Fact]
        public void SystemShutdownAsksWmiToReboot()
        {
            using (var m = new StubMachine(null, null, "<Win32_OperatingSystem Name='Windows'/>"))
            {
                // Here the privilege cannot be enabled, yet Init still goes on to make the WMI
                // call.
                Assert.False(TokenAdjuster.EnablePrivilege("SeShutdownPrivilege", true));
                SystemShutdown.Init(10);
                var os = XDocument.Load(m.PathOf("wmi.xml")).Root.Element("Win32_OperatingSystem");
                Assert.Equal("Win32Shutdown", (string)os.Attribute("Method"));
                // Flags 2 is the reboot flag of Win32_OperatingSystem's Win32Shutdown method.
                Assert.Equal("2", (string)os.Attribute("Flags"));
                Assert.Equal("0", (string)os.Attribute("Reserved"));
            }
        }

        [Fact]
        public void ResourceFilesUnpackAndRemove()
        {
            var current = Directory.GetCurrentDirectory();
            using (var m = new StubMachine())
            {
                try
                {
                    // UnpackFwFile writes relative to the current directory, which is how fw.bin
                    // lands in the machine folder.
                    Directory.SetCurrentDirectory(m.Root);
                    ResourceFiles.Instance.UnpackFwFile(new byte[] { 1, 2, 3 }, "fw.bin");
                    Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(m.PathOf("fw.bin")));
                    // The shared Instance removes the file it unpacked earlier.
                    ResourceFiles.Instance.RemoveUnpackedFiles();
                    Assert.False(File.Exists(m.PathOf("fw.bin")));
                }
                finally
                {
                    Directory.SetCurrentDirectory(current);
                }
            }
        }
    }
}
