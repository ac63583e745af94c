/*
 * Builds the list of host controllers by asking the SDK for controllers through the query that
 * matches the detected driver type, wrapping each one in a HostController. For some pairings of
 * controller model ID with system ID, it also records a factory workaround model ID on the SDK
 * object so a later image lookup can try it. An empty result is retried up to three times with a
 * pause between attempts. FwUpdateCoreAPI.LoadControllers calls this and then reads the first
 * entry of Controllers; ErrorMessage holds the text of the last exception and is never reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using FwUpdateAPI;

namespace FwUpdaterCore
{
    class HostControllers
    {
        public List<HostController> Controllers { get; private set; } = new List<HostController>();

        public string ErrorMessage = "";

        public HostControllers()
        {
        }

        public bool LoadControllers()
        {
            // Cleared first so a reload replaces the old entries instead of appending to them.
            Controllers.Clear();
            bool retVal = false;
            try
            {
                int triesRemaining = 3;
                int delayBetweenTriesInMilliseconds = 15000;

                // The post-decrement runs the body for 3, 2 and 1, so there are three attempts.
                // Each empty attempt sleeps 15 s before the loop test, including the last one, so
                // a full failure takes about 45 s.
                while (triesRemaining-- > 0)
                {
                    // Dictionary with 'Instance = FwUpdateTbtControllers' entry instance names as the Keys
                    Dictionary<string, SdkTbtController> controllers = new Dictionary<string, SdkTbtController>();
                    // An unknown driver leaves the dictionary empty, so that attempt counts as
                    // empty and is retried.
                    switch (FwUpdateCoreAPI.Driver)
                    {
                        case DriverType.Legacy:
                            controllers = SdkTbtController.GetControllersFromWmi();
                            break;
                        case DriverType.UWD:
                            controllers = SdkTbtController.GetControllers();
                            break;
                        default:
                            Global.Log.Warning("Unexpected driver type: " + FwUpdateCoreAPI.Driver);
                            break;
                    }
                    if (controllers.Any())
                    {
                        // The system ID is read once per attempt and compared with every
                        // controller's model ID.
                        string systemId = FwUpdateCoreAPI.SystemID;

                        foreach (var instanceController in controllers)
                        {
                            HostController hostController = new HostController(instanceController.Value);
                            // A model ID that fails to parse comes back as "", which matches none
                            // of the pairs below.
                            string hostControllerModelId = hostController.ModelId;

                            // The workaround is written to the SDK object, which hostController
                            // wraps, so its FactoryWorkaroundModelId property sees the value at
                            // once.
                            if (ModelId.COMPUTRON.Equals(hostControllerModelId) && ModelId.SKYFIRE.Equals(systemId))
                            {
                                Global.Log.Information("Skyfile (83B3) platform with Computron (83B2) controller found");
                                Global.Log.Information("Assign factory workaround model ID to 83B3");

                                instanceController.Value.FactoryWorkaroundModelId = ModelId.SKYFIRE;
                            }
                            else if (ModelId.VENETIAN.Equals(hostControllerModelId) && ModelId.ARIA.Equals(systemId))
                            {
                                Global.Log.Information("Aria (80D6) platform with Venetian (80D5) controller found");
                                Global.Log.Information("Assign factory workaround model ID to 80D6");

                                instanceController.Value.FactoryWorkaroundModelId = ModelId.ARIA;
                            }
                            else if (ModelId.ARIA.Equals(hostControllerModelId) && ModelId.VENETIAN.Equals(systemId))
                            {
                                Global.Log.Information("Venetian (80D5) platform with Aria (80D6) controller found");
                                Global.Log.Information("Assign factory workaround model ID to 80D5");

                                instanceController.Value.FactoryWorkaroundModelId = ModelId.VENETIAN;
                            }

                            Controllers.Add(hostController);
                        }

                        if (!Controllers.Any())
                            break;

                        retVal = true;
                        break;
                    }

                    System.Threading.Thread.Sleep(delayBetweenTriesInMilliseconds);
                }
            }
            catch (Exception e)
            {
                // An exception ends every remaining attempt and the method returns false.
                ErrorMessage = e.Message;
            }

            return retVal;
        }
    }
}
