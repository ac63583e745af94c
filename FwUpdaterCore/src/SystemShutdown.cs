/*
 * Waits timeMilli milliseconds, then calls the WMI Win32Shutdown method with Flags "2" on each
 * Win32_OperatingSystem instance. Before any call, SeShutdownPrivilege is requested through the
 * inherited EnablePrivilege and the management scope is set to enable privileges. A
 * ManagementException from one instance is printed and the loop moves on.
 */
using System;
using System.Management;
using System.Threading;

namespace FwUpdaterCore
{
    public class SystemShutdown : TokenAdjuster
    {
        public static void Init(int timeMilli)
        {
            Thread.Sleep(timeMilli);
            using var shutdown = new ManagementClass("Win32_OperatingSystem");
            shutdown.Get();
            const string ENABLE_PRIVILEGE = "SeShutdownPrivilege";
            // A failure here is only printed; the shutdown calls are still made.
            if (!EnablePrivilege(ENABLE_PRIVILEGE, true))
            {
                Console.WriteLine(@"Could not enable SeShutdownPrivilege");
            }else
            {
                Console.WriteLine(@"Enabled SeShutdownPrivilege");
            }
            shutdown.Scope.Options.EnablePrivileges = true;
            var inParams = shutdown.GetMethodParameters("Win32Shutdown");
            inParams["Flags"] = "2";
            inParams["Reserved"] = "0";
            using var instances = shutdown.GetInstances();
            foreach (ManagementObject instance in instances)
            {
                try
                {
                    instance.InvokeMethod("Win32Shutdown", inParams, null);
                }
                catch (ManagementException e)
                {
                    Console.WriteLine(e.ToString());
                    // Waits for a key only where a console reads input; an unattended run (a
                    // service, or no console) goes on.
                    if (!Console.IsInputRedirected)
                        Console.ReadKey();
                }
                // Each instance is disposed after its call, whether or not the call threw a
                // ManagementException.
                instance.Dispose();
            }
        }
    }
}
