/*
 * Changes one named privilege of the current process in three Win32 steps: open the process token
 * with adjust and query rights, look up the privilege's LUID on the local system (null host), then
 * apply a one-entry privilege set. The token handle is closed on every path once opened.
 */
using System;
using System.Runtime.InteropServices;

namespace FwUpdaterCore
{
    /// <summary>
    /// Enables or disables a privilege in the current process token.
    /// </summary>
    public class TokenAdjuster
    {
        private const int SE_PRIVILEGE_ENABLED = 0x00000002;
        private const int TOKEN_QUERY = 0x00000008;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;

        /// <summary>
        /// Mirrors a TOKEN_PRIVILEGES with one entry; Pack = 1 puts the LUID at offset 4 as the
        /// native layout does, where default packing would move the long to offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, ref IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string host, string name, ref long luid);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref TokPriv1Luid newState,
            int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// False when the token cannot be opened, the privilege is unknown or cannot be adjusted,
        /// or advapi32 is not there at all.
        /// </summary>
        public static bool EnablePrivilege(string privilege, bool enable)
        {
            IntPtr token = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref token))
                    return false;
                // Attr 0 clears the enabled flag, so enable false disables the privilege rather
                // than leaving it unchanged.
                var tp = new TokPriv1Luid { Count = 1, Attr = enable ? SE_PRIVILEGE_ENABLED : 0 };
                if (!LookupPrivilegeValue(null, privilege, ref tp.Luid))
                    return false;
                // AdjustTokenPrivileges succeeds even when it could not assign the privilege;
                // ERROR_NOT_ALL_ASSIGNED (1300) then tells.
                return AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)
                    && Marshal.GetLastWin32Error() != 1300;
            }
            catch (Exception e)
            {
                Global.Log.Exception(e);
                return false;
            }
            finally
            {
                // Stays zero when OpenProcessToken failed, so only a handle actually opened is
                // closed, including after an exception.
                if (token != IntPtr.Zero)
                    CloseHandle(token);
            }
        }
    }
}
