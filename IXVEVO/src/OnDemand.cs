using System;
using System.Management;
using System.Reflection;
using FwUpdaterCore;

namespace IXVEVO
{
    /// <summary>
    /// The device watcher: a permanent WMI event subscription that starts this program with
    /// -trigger when the device is connected.
    /// </summary>
    public static class OnDemand
    {
        private const string SubscriptionNamespace = @"\\.\root\subscription";

        /// <summary>
        /// Watches for a new Win32_PnPEntity with this vendor and product ID: an event filter, a
        /// command-line consumer and their binding, named after the package.
        /// </summary>
        public static bool Setup(string packageName, string vid, string pid)
        {
            try
            {
                var scope = new ManagementScope(SubscriptionNamespace);
                string name = $"{packageName} VID_{vid}&PID_{pid}";

                var filter = new ManagementClass(scope, new ManagementPath("__EventFilter"), null).CreateInstance();
                filter["Name"] = name;
                filter["QueryLanguage"] = "WQL";
                filter["EventNamespace"] = @"root\cimv2";
                filter["Query"] = "SELECT * FROM __InstanceCreationEvent WITHIN 5 WHERE TargetInstance ISA 'Win32_PnPEntity'"
                    + $" AND TargetInstance.DeviceID LIKE '%VID_{vid}&PID_{pid}%'";
                var filterPath = filter.Put();

                string exe = Assembly.GetExecutingAssembly().Location;
                var consumer = new ManagementClass(scope, new ManagementPath("CommandLineEventConsumer"), null).CreateInstance();
                consumer["Name"] = name;
                consumer["ExecutablePath"] = exe;
                consumer["CommandLineTemplate"] = $"\"{exe}\" -trigger";
                var consumerPath = consumer.Put();

                var binding = new ManagementClass(scope, new ManagementPath("__FilterToConsumerBinding"), null).CreateInstance();
                binding["Filter"] = filterPath.Path;
                binding["Consumer"] = consumerPath.Path;
                binding.Put();
                return true;
            }
            catch (Exception e)
            {
                Global.Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Deletes the package's filters, consumers and bindings.
        /// </summary>
        public static bool Remove(string packageName)
        {
            try
            {
                Delete("__FilterToConsumerBinding", "Filter", "Name=\"" + packageName + " ");
                Delete("CommandLineEventConsumer", "Name", packageName + " ");
                Delete("__EventFilter", "Name", packageName + " ");
                return true;
            }
            catch (Exception e)
            {
                Global.Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Deletes each instance of the class whose property holds the text.
        /// </summary>
        private static void Delete(string className, string property, string text)
        {
            using (var searcher = new ManagementObjectSearcher(SubscriptionNamespace, "SELECT * FROM " + className))
            {
                foreach (ManagementObject instance in searcher.Get())
                {
                    if (instance[property]?.ToString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        instance.Delete();
                    }
                }
            }
        }
    }
}
