using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using FwUpdaterCore;

namespace IXVEVO
{
    /// <summary>
    /// Starts the program again in the desktop session of the user at the console, elevated.
    /// </summary>
    public static class ProcessLauncher
    {
        private const int TokenLinkedToken = 19;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int tokenInformationClass, out IntPtr linkedToken,
            int length, out int returnLength);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// True when the program runs as LocalSystem, as a WMI event consumer starts it.
        /// </summary>
        public static bool IsRunningAsSystem()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return identity.IsSystem;
            }
        }

        /// <summary>
        /// Runs commandLine as the active console user, with that user's elevated (linked) token
        /// where there is one. False when no user is logged on or the process cannot be created.
        /// </summary>
        public static bool LaunchProcessAsActiveUserWithAdminRights(string commandLine)
        {
            IntPtr userToken = IntPtr.Zero, linkedToken = IntPtr.Zero, environment = IntPtr.Zero;
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                if (sessionId == INVALID_SESSION_ID || !WTSQueryUserToken(sessionId, out userToken))
                {
                    Global.Log.Error($"No active console user: {Marshal.GetLastWin32Error()}");
                    return false;
                }
                IntPtr token = GetTokenInformation(userToken, TokenLinkedToken, out linkedToken, IntPtr.Size, out _)
                    ? linkedToken : userToken;
                CreateEnvironmentBlock(out environment, token, false);
                var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
                if (!CreateProcessAsUser(token, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT, environment, null, ref startupInfo, out var processInformation))
                {
                    Global.Log.Error($"CreateProcessAsUser failed: {Marshal.GetLastWin32Error()}");
                    return false;
                }
                CloseHandle(processInformation.hThread);
                CloseHandle(processInformation.hProcess);
                return true;
            }
            catch (Exception e)
            {
                Global.Log.Exception(e);
                return false;
            }
            finally
            {
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                if (linkedToken != IntPtr.Zero) CloseHandle(linkedToken);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
            }
        }
    }
}
