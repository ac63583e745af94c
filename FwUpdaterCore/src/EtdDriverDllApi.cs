/*
 * Binds the same native entry points from two libraries, EtdDrvrSupp.dll and EtdDrvrSuppWin32.dll.
 * For each entry point there is one public wrapper that checks Environment.Is64BitProcess and
 * forwards to the matching import. The wrappers cover driver setup and cleanup, byte, word and
 * dword port input and output, mapping and unmapping physical memory, reading and writing through
 * a mapped address, and reading PCI configuration. Memory access runs as map, then read or write
 * at the returned address, then unmap, as ControllerPower does.
 */
using System;
using System.Runtime.InteropServices;

namespace FwUpdaterCore
{
    /// <summary>
    /// Every extern is private and every wrapper is public static. The x64 and Win32 suffixes only
    /// keep the two same-named imports apart in C#, while EntryPoint gives the exported name
    /// actually called.
    /// </summary>
    internal class EtdDriverDllApi
    {
        #region "x64"

        /// <summary>
        /// P/Invoke loads a library only when one of its imports is first called, so a process
        /// needs only the DLL matching its bitness. Cdecl must match how the native exports are
        /// built; in a 32-bit process a mismatched convention leaves the stack unbalanced.
        /// </summary>
        [DllImport("EtdDrvrSupp.dll", EntryPoint = "EtdDriverInitialize", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EtdDriverInitializex64();

        [DllImport("EtdDrvrSupp.dll", EntryPoint = "EtdDriverCleanup", CallingConvention = CallingConvention.Cdecl)]
        private static extern void EtdDriverCleanupx64();

        [DllImport("EtdDrvrSupp.dll", EntryPoint = "InPortB", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte InPortBx64(Int32 port);

        /// <summary>
        /// The word result is a signed Int16, so a port value of 0x8000 or above comes back
        /// negative and needs masking or a cast before comparing.
        /// </summary>
        [DllImport("EtdDrvrSupp.dll", EntryPoint = "InPortW", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int16 InPortWx64(Int32 port);

        /// <summary>
        /// Likewise, a dword of 0x80000000 or above comes back as a negative Int32.
        /// </summary>
        [DllImport("EtdDrvrSupp.dll", EntryPoint = "InPortD", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 InPortDx64(Int32 port);

        /// <summary>
        /// The bool results use default bool marshalling, which reads a 4-byte Win32 BOOL, where
        /// any nonzero value means true.
        /// </summary>
        [DllImport("EtdDrvrSupp.dll", EntryPoint = "OutPortB", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool OutPortBx64(Int32 port, byte data);

        [DllImport("EtdDrvrSupp.dll", EntryPoint = "OutPortW", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool OutPortWx64(Int32 port, Int16 data);

        [DllImport("EtdDrvrSupp.dll", EntryPoint = "OutPortD", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool OutPortDx64(Int32 port, Int32 data);

        /// <summary>
        /// ppMappedMemory receives the mapped address by reference. pszError and ErrorSize are
        /// passed as plain integers, and ControllerPower passes 0 for both.
        /// </summary>
        [DllImport("EtdDrvrSupp.dll", EntryPoint = "MGSupportMapMemory", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool MGSupportMapMemoryx64(ulong PhysicalAddress, uint Length, ref ulong ppMappedMemory,
            Int64 pszError, ulong ErrorSize);

        [DllImport("EtdDrvrSupp.dll", EntryPoint = "MGSupportUnmapMemory", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool MGSupportUnmapMemoryx64(ulong pMappedMemory, uint length, Int64 pszError,
            ulong ErrorSize);

        /// <summary>
        /// data is a 64-bit ulong whatever byteLength is; ControllerPower passes 4 as byteLength.
        /// </summary>
        [DllImport("EtdDrvrSupp.dll", EntryPoint = "EtdDrvrWriteMemory", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool EtdDrvrWriteMemoryx64(ulong memAddress, ulong data, uint byteLength);

        [DllImport("EtdDrvrSupp.dll", EntryPoint = "EtdDrvrReadMemory", CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong EtdDrvrReadMemoryx64(ulong tbtForcePowerGpioAdd, uint byteLength);

        [DllImport("EtdDrvrSupp.dll", EntryPoint = "ReadPciConfig", CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong ReadPciConfigx64(int bus, int slot, int offset, int size);

        #endregion

        #region "Win32"

        /// <summary>
        /// Same signatures as the x64 region. ulong and Int64 stay 64 bits wide in a 32-bit
        /// process, so the Win32 library's exports must take those widths for the arguments to line
        /// up.
        /// </summary>
        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "EtdDriverInitialize", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EtdDriverInitializeWin32();

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "EtdDriverCleanup", CallingConvention = CallingConvention.Cdecl)]
        private static extern void EtdDriverCleanupWin32();

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "InPortB", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte InPortBWin32(Int32 port);

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "InPortW", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int16 InPortWWin32(Int32 port);

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "InPortD", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 InPortDWin32(Int32 port);

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "OutPortB", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool OutPortBWin32(Int32 port, byte data);

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "OutPortW", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool OutPortWWin32(Int32 port, Int16 data);

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "OutPortD", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool OutPortDWin32(Int32 port, Int32 data);

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "MGSupportMapMemory", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool MGSupportMapMemoryWin32(ulong PhysicalAddress, uint Length, ref ulong ppMappedMemory,
            Int64 pszError, ulong ErrorSize);

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "MGSupportUnmapMemory", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool MGSupportUnmapMemoryWin32(ulong pMappedMemory, uint length, Int64 pszError,
            ulong ErrorSize);

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "EtdDrvrWriteMemory", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool EtdDrvrWriteMemoryWin32(ulong memAddress, ulong data, uint byteLength);

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "EtdDrvrReadMemory", CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong EtdDrvrReadMemoryWin32(ulong tbtForcePowerGpioAdd, uint byteLength);

        [DllImport("EtdDrvrSuppWin32.dll", EntryPoint = "ReadPciConfig", CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong ReadPciConfigWin32(int bus, int slot, int offset, int size);

        #endregion

        #region "Invokes"

        /// <summary>
        /// This test repeats in every wrapper below: a false Is64BitProcess picks the Win32 import,
        /// otherwise the x64 one. The value is fixed for the life of the process, so each call goes
        /// to the same library. The int result is passed back without interpretation.
        /// </summary>
        public static int EtdDriverInitialize()
        {
            return !Environment.Is64BitProcess ? EtdDriverInitializeWin32() : EtdDriverInitializex64();
        }

        public static void EtdDriverCleanup()
        {
            if (Environment.Is64BitProcess)
                EtdDriverCleanupx64();
            else
                EtdDriverCleanupWin32();
        }

        public static byte InPortB(Int32 port)
        {
            return !Environment.Is64BitProcess ? InPortBWin32(port) : InPortBx64(port);
        }

        public static Int16 InPortW(Int32 port)
        {
            return !Environment.Is64BitProcess ? InPortWWin32(port) : InPortWx64(port);
        }

        public static Int32 InPortD(Int32 port)
        {
            return !Environment.Is64BitProcess ? InPortDWin32(port) : InPortDx64(port);
        }

        public static bool OutPortB(Int32 port, byte data)
        {
            return !Environment.Is64BitProcess ? OutPortBWin32(port, data) : OutPortBx64(port, data);
        }

        public static bool OutPortW(Int32 port, Int16 data)
        {
            return !Environment.Is64BitProcess ? OutPortWWin32(port, data) : OutPortWx64(port, data);
        }

        public static bool OutPortD(Int32 port, Int32 data)
        {
            return !Environment.Is64BitProcess ? OutPortDWin32(port, data) : OutPortDx64(port, data);
        }

        /// <summary>
        /// ref carries the caller's variable through to whichever import runs, so the mapped
        /// address lands there. ControllerPower uses it only when the result is true.
        /// </summary>
        public static bool MGSupportMapMemory(ulong PhysicalAddress, uint Length, ref ulong ppMappedMemory,
            Int64 pszError, ulong ErrorSize)
        {
            return !Environment.Is64BitProcess
                ? MGSupportMapMemoryWin32(PhysicalAddress, Length, ref ppMappedMemory, pszError, ErrorSize)
                : MGSupportMapMemoryx64(PhysicalAddress, Length, ref ppMappedMemory, pszError, ErrorSize);
        }

        /// <summary>
        /// ControllerPower unmaps with the same length, 1, that it mapped with.
        /// </summary>
        public static bool MGSupportUnmapMemory(ulong pMappedMemory, uint length, Int64 pszError, ulong ErrorSize)
        {
            return !Environment.Is64BitProcess
                ? MGSupportUnmapMemoryWin32(pMappedMemory, length, pszError, ErrorSize)
                : MGSupportUnmapMemoryx64(pMappedMemory, length, pszError, ErrorSize);
        }

        public static bool EtdDrvrWriteMemory(ulong memAddress, ulong data, uint byteLength)
        {
            return !Environment.Is64BitProcess
                ? EtdDrvrWriteMemoryWin32(memAddress, data, byteLength)
                : EtdDrvrWriteMemoryx64(memAddress, data, byteLength);
        }

        /// <summary>
        /// The value read comes back in a ulong whatever byteLength is; ControllerPower reads 4
        /// bytes.
        /// </summary>
        public static ulong EtdDrvrReadMemory(ulong tbtForcePowerGpioAdd, uint byteLength)
        {
            return !Environment.Is64BitProcess
                ? EtdDrvrReadMemoryWin32(tbtForcePowerGpioAdd, byteLength)
                : EtdDrvrReadMemoryx64(tbtForcePowerGpioAdd, byteLength);
        }

        public static ulong ReadPciConfig(int bus, int slot, int offset, int size)
        {
            return !Environment.Is64BitProcess
                ? ReadPciConfigWin32(bus, slot, offset, size)
                : ReadPciConfigx64(bus, slot, offset, size);
        }

        #endregion
    }
}
