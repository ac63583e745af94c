/*
 * Chooses a firmware image by scanning *.bin files in a bin folder beside the running assembly,
 * then in a bin folder in the directory above it. It returns the first file whose model ID and
 * optional flags match. The public properties are set-only inputs: GetControllerImageFile matches
 * HostSystemID plus both flags, while GetDeviceImageFile matches DeviceID alone. When nothing
 * matches or the search throws, the result is an FwFile built with a null path, not null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace FwUpdaterCore
{
    public class FwFilePackage
    {
        /// <summary>
        /// Both IDs default to "0000" and are compared as exact strings against each file's
        /// ModelId. Setting either one to null or empty lets every model ID pass in Matches.
        /// </summary>
        public string HostSystemID { private get; set; } = "0000";

        public string DeviceID { private get; set; } = "0000";

        /// <summary>
        /// Null leaves this flag out of matching.
        /// </summary>
        public bool? OsNativePciEnumeration { private get; set; }

        /// <summary>
        /// True if the Thunderbolt host is RTD3 capable. Used to select the matching controller FW package.
        /// </summary>
        public bool? Rtd3Capable { private get; set; }

        public FwFile GetControllerImageFile()
        {
            return GetImageFile(HostSystemID, OsNativePciEnumeration, Rtd3Capable);
        }

        public FwFile GetDeviceImageFile()
        {
            return GetImageFile(DeviceID);
        }

        internal FwFile GetImageFile(string ssid, bool? osNativePciEnumeration = null, bool? rtd3Capable = null)
        {
            Global.Log.TraceIn();

            var message = "Looking for image file with model ID: " + ssid;
            if (osNativePciEnumeration != null)
            {
                message += $" and OsNativePciEnumeration: {osNativePciEnumeration}";
            }
            if (rtd3Capable != null)
            {
                message += $" and Rtd3Capable: {rtd3Capable}";
            }
            Global.Log.Information(message);
            
            // Folder order sets priority: files beside the assembly are tried before those in the
            // parent's bin folder, and the first match ends the search. Within one folder the
            // order is whatever Directory.GetFiles returns.
            try
            {
                // CodeBase is a file URI, so LocalPath turns it into a plain path before its
                // directory is taken.
                var uri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
                var codeBase = uri.LocalPath;
                var images = new List<string>();
                var sImgPath = Path.GetDirectoryName(codeBase);
                if (sImgPath != null)
                {
                    var binFolder = Path.Combine(sImgPath, "bin");
                    if (Directory.Exists(binFolder))
                        images.AddRange(Directory.GetFiles(binFolder, "*.bin"));
                }

                // If sImgPath is null, Directory.GetParent throws ArgumentNullException and the
                // catch returns the null-path FwFile.
                var sAuxImgPath = Directory.GetParent(sImgPath)?.FullName;
                if (sAuxImgPath != null)
                {
                    var binFolder = Path.Combine(sAuxImgPath, "bin");
                    if (Directory.Exists(binFolder))
                    {
                        images.AddRange(Directory.GetFiles(binFolder, "*.bin"));
                    }
                }


                foreach (var image in images)
                {
                    var imgFwFile = new FwFile(image);
                    if (Matches(imgFwFile, ssid, osNativePciEnumeration, rtd3Capable))
                    {
                        return imgFwFile;
                    }
                }
            }
            catch (Exception ex)
            {
                Global.Log.Exception(ex);
                Global.Log.Error("Failed to get image file");
                return new FwFile(null);
            }

            Global.Log.Error("Failed to get image file");
            return new FwFile(null);
        }

        /// <summary>
        /// A non-empty ssid that differs from fwFile.ModelId rejects the file at once. After that,
        /// each non-null flag must equal the file's value, and with both flags null any file
        /// passing the ID check is chosen. Example: ssid "873E" with osNative true and rtd3 null,
        /// against a file with ModelId "873E" and OsNativePciEnumeration false, falls through to
        /// rejection.
        /// </summary>
        internal bool Matches(IFwFile fwFile, string ssid, bool? osNativePciEnumeration = null, bool? rtd3Capable = null)
        {
            Global.Log.TraceIn();

            if (!(string.IsNullOrEmpty(ssid)) && ssid.CompareTo(fwFile.ModelId) != 0)
            {
                Global.Log.Verbose(
                    $"Not selecting {fwFile.FilePath} (model ID: {fwFile.ModelId})");
                return false;
            }

            if (osNativePciEnumeration != null)
            {
                if (rtd3Capable != null)
                {
                    if (osNativePciEnumeration == fwFile.OsNativePciEnumeration && rtd3Capable == fwFile.Rtd3Capable)
                    {
                        Global.Log.Information(
                            $"Selected {fwFile.FilePath} (model ID: {fwFile.ModelId} and OsNativePciEnumeration: {osNativePciEnumeration} and Rtd3Capable: {rtd3Capable})");
                        return true;
                    }
                }
                else
                {
                    if (osNativePciEnumeration == fwFile.OsNativePciEnumeration)
                    {
                        Global.Log.Information(
                            $"Selected {fwFile.FilePath} (model ID: {fwFile.ModelId} and OsNativePciEnumeration: {osNativePciEnumeration})");
                        return true;
                    }
                }
            }
            else if (rtd3Capable != null)
            {
                if (rtd3Capable == fwFile.Rtd3Capable)
                {
                    Global.Log.Information(
                        $"Selected {fwFile.FilePath} (model ID: {fwFile.ModelId} and Rtd3Capable: {rtd3Capable})");
                    return true;
                }
            }
            else
            {
                Global.Log.Information(
                    $"Selected {fwFile.FilePath} (model ID: {fwFile.ModelId})");
                return true;
            }

            // The rejection log lists only the flags that were given.
            var logString = $"Not selecting {fwFile.FilePath} ";
            if (osNativePciEnumeration != null)
            {
                logString += $"(OsNativePciEnumeration: {osNativePciEnumeration}) ";
            }
            if (rtd3Capable != null)
            {
                logString += $"(Rtd3Capable: {rtd3Capable})";
            }
            Global.Log.Verbose(logString);
            return false;
        }
    }
}
