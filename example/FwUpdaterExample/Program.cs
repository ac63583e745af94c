using System;
using FwUpdaterCore;

namespace FwUpdaterExample
{
    /// <summary>
    /// Updates the host controller's firmware as a caller of FwUpdaterCore does.
    /// </summary>
    internal static class Program
    {
        private static FWU_CORE_API_RESULT Report(string step, FWU_CORE_API_RESULT result)
        {
            Console.WriteLine($"{step}: {result} ({FwUpdateCoreAPI.LastError})");
            return result;
        }

        private static int Main()
        {
            var result = Report("InitControllers", FwUpdateCoreAPI.InitControllers());
            if (result != FWU_CORE_API_RESULT.SUCCESS)
                return (int)result;
            try
            {
                result = Report("LoadControllers", FwUpdateCoreAPI.LoadControllers());
                if (result != FWU_CORE_API_RESULT.SUCCESS)
                    return (int)result;
                foreach (var controller in FwUpdateCoreAPI.ToStringListControllers())
                    Console.WriteLine("  host: " + controller);
                var image = FwUpdateCoreAPI.ControllerImageFile;
                Console.WriteLine($"  image: {image.FilePath} (model {image.ModelId}, version {image.FwVersion})");

                result = Report("UpdateController", FwUpdateCoreAPI.UpdateController());
                foreach (var controller in FwUpdateCoreAPI.ToStringListControllers())
                    Console.WriteLine("  host: " + controller);

                Report("LoadDevices", FwUpdateCoreAPI.LoadDevices());
                foreach (var device in FwUpdateCoreAPI.ToStringListDevices())
                    Console.WriteLine("  device: " + device);
                return (int)result;
            }
            finally
            {
                FwUpdateCoreAPI.CleanUp();
                Console.WriteLine("CleanUp: done");
            }
        }
    }
}
