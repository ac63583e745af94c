/*
 * Checks the installer parts that run against a StubMachine: registering and removing a WMI device
 * watcher, and the two log writers. Each test drives the code and then reads the machine's files,
 * wmi.xml or the logs, back to see what was written.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IXVEVO;
using Xunit;

namespace FwUpdaterCore.Tests
{
    /// <summary>
    /// The installer's parts that run without WPF: the device watcher and its logs.
    /// </summary>
    public class InstallerTests
    {
        [Fact]
        public void DeviceWatcherSetupAndRemove()
        {
            // The filter named "Other 1" is here before setup so that removal can be shown to
            // leave entries of other names in place.
            using (var m = new StubMachine(null, null, @"<__EventFilter Namespace='root\subscription' Name='Other 1'/>"))
            {
                Assert.True(OnDemand.Setup("Dock", "03F0", "0667"));
                var subscription = XDocument.Load(m.PathOf("wmi.xml")).Root.Elements().ToList();
                // The watcher's name joins the given name with the VID and PID, here "Dock
                // VID_03F0&PID_0667", and the binding refers to both filter and consumer by it.
                var filter = subscription.Single(e => e.Name == "__EventFilter" && (string)e.Attribute("Name") == "Dock VID_03F0&PID_0667");
                Assert.Contains("TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.DeviceID LIKE '%VID_03F0&PID_0667%'", (string)filter.Attribute("Query"));
                var consumer = subscription.Single(e => e.Name == "CommandLineEventConsumer");
                Assert.EndsWith("\" -trigger", (string)consumer.Attribute("CommandLineTemplate"));
                var binding = subscription.Single(e => e.Name == "__FilterToConsumerBinding");
                Assert.Contains("__EventFilter.Name=\"Dock VID_03F0&PID_0667\"", (string)binding.Attribute("Filter"));
                Assert.Contains("CommandLineEventConsumer.Name=\"Dock VID_03F0&PID_0667\"", (string)binding.Attribute("Consumer"));

                Assert.True(OnDemand.Remove("Dock"));
                // Only "Other 1" is left, so Remove drops the filter, the consumer and the binding
                // given just the name.
                Assert.Equal(new[] { "Other 1" }, XDocument.Load(m.PathOf("wmi.xml")).Root.Elements().Select(e => (string)e.Attribute("Name")));
            }
        }

        [Fact]
        public void LogsAppendOrStartAnew()
        {
            using (var m = new StubMachine())
            {
                // Both logs already hold a line. With true, install.log keeps it and appends, but
                // check.txt ends with the new line alone, so the check-version log starts anew.
                File.WriteAllText(m.PathOf("install.log"), "earlier\n");
                File.WriteAllText(m.PathOf("check.txt"), "earlier\n");
                InstallLogWriter.InitializeLog(m.PathOf("install.log"), true);
                CheckVersionLogWriter.InitializeLog(m.PathOf("check.txt"), true);
                InstallLogWriter.Log.WriteLine("Exit code: {0}", 105);
                InstallLogWriter.Log.Error("broken");
                CheckVersionLogWriter.Log.WriteLine("DMC: installed 1.2.3.4");

                var install = File.ReadAllLines(m.PathOf("install.log"));
                Assert.Equal("earlier", install[0]);
                // Only the endings are compared because each entry has a prefix before a space;
                // Error puts "ERROR: " before its text.
                Assert.EndsWith(" Exit code: 105", install[1]);
                Assert.EndsWith(" ERROR: broken", install[2]);
                Assert.EndsWith(" DMC: installed 1.2.3.4", Assert.Single(File.ReadAllLines(m.PathOf("check.txt"))));

                // Disabled, or without a path, nothing is written.
                CheckVersionLogWriter.InitializeLog(m.PathOf("off.txt"), false);
                // An empty path writes nothing even when enabled, so these writes must neither
                // fail nor create a file.
                InstallLogWriter.InitializeLog("", true);
                CheckVersionLogWriter.Log.WriteLine("x");
                InstallLogWriter.Log.WriteLine("x");
                Assert.False(File.Exists(m.PathOf("off.txt")));
            }
        }
    }
}
