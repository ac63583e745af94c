using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace FwUpdaterCore
{
    /// <summary>
    /// Shared services of the updater.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// The updater's log, written through System.Diagnostics.Trace.
        /// </summary>
        public static class Log
        {
            public static void Information(string message)
            {
                Trace.TraceInformation(message);
            }

            public static void Warning(string message)
            {
                Trace.TraceWarning(message);
            }

            public static void Error(string message)
            {
                Trace.TraceError(message);
            }

            public static void Verbose(string message)
            {
                Trace.WriteLine(message, "Verbose");
            }

            public static void Exception(Exception e)
            {
                Trace.TraceError(e.ToString());
            }

            /// <summary>
            /// Records entry into the calling method, with an optional note.
            /// </summary>
            public static void TraceIn(string message = null, [CallerMemberName] string caller = "")
            {
                Trace.WriteLine(string.IsNullOrEmpty(message) ? caller : caller + ": " + message, "TraceIn");
            }
        }
    }
}
