using System;
using System.IO;

namespace IXVEVO
{
    /// <summary>
    /// A text log; a disabled one, or one without a path, writes nothing.
    /// </summary>
    public class LogWriter
    {
        private readonly string path;
        private readonly object sync = new object();

        public LogWriter(string path, bool enabled, bool append)
        {
            this.path = enabled && !string.IsNullOrEmpty(path) ? path : null;
            if (this.path != null && !append)
            {
                File.WriteAllText(this.path, string.Empty);
            }
        }

        public void WriteLine(string format, params object[] args)
        {
            WriteLine(string.Format(format, args));
        }

        public void WriteLine(string line)
        {
            if (path == null)
            {
                return;
            }
            lock (sync)
            {
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }

        public void Error(string message)
        {
            WriteLine("ERROR: " + message);
        }
    }

    /// <summary>
    /// The install log; it appends to the file.
    /// </summary>
    public static class InstallLogWriter
    {
        public static LogWriter Log { get; private set; } = new LogWriter(null, false, true);

        public static void InitializeLog(string path, bool enabled)
        {
            Log = new LogWriter(path, enabled, true);
        }
    }

    /// <summary>
    /// The version check file (-check); it starts anew on each run.
    /// </summary>
    public static class CheckVersionLogWriter
    {
        public static LogWriter Log { get; private set; } = new LogWriter(null, false, false);

        public static void InitializeLog(string path, bool enabled)
        {
            Log = new LogWriter(path, enabled, false);
        }
    }
}
