/*
 * Forwards calls to a native bridge library covering BIOS update status, finding and opening a
 * device by vendor, product and usage page, reading, authenticating and writing firmware, power
 * and fan settings, and device enable, rescan, removal and status by ID. Every entry point is
 * declared twice, once against a 64-bit DLL and once against a 32-bit one, and each public wrapper
 * picks the pair matching Environment.Is64BitProcess. DllImport resolves a library only on its
 * first call, so a process loads just the DLL for its own bitness. The handle-taking calls expect
 * a handle from OpenDevice, which CloseDevice later releases.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace FwUpdaterCore {

	/// <summary>
	/// All members are static; the private extern declarations carry the marshaling, and callers
	/// use only the public wrappers further down.
	/// </summary>
	public class NativeMethods
	{
		// Bios RTD3/RTD3 Support pin set to high, allowing device to be powered in downstream ports.
		[DllImport("NativeBridgex64.dll", EntryPoint = "SetBiosUsbTypeCFirmwareUpdateStatus", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern private bool SetBiosUsbTypeCFirmwareUpdateStatusx64([MarshalAs(UnmanagedType.U1)] bool update);

		// Gets device path given device characteristics.
		[DllImport("NativeBridgex64.dll", EntryPoint = "GetDevicePath", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern private bool GetDevicePathx64(UInt16 vendorId, UInt16 productId, UInt16 usagePage, StringBuilder buffer, int buffer_length);

		// Open the device.
		[DllImport("NativeBridgex64.dll", EntryPoint = "OpenDevice", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		static private extern IntPtr OpenDevicex64(String path);

		// Close the device.
		[DllImport("NativeBridgex64.dll", EntryPoint = "CloseDevice", CallingConvention = CallingConvention.Cdecl)]
		static private extern void CloseDevicex64(IntPtr handle);

		// Read length data bytes from the device. Offset is the physical address within NAND from which to read at.
		[DllImport("NativeBridgex64.dll", EntryPoint = "ReadFirmware", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool ReadFirmwarex64(IntPtr handle, UInt32 offset, UInt32 length, [Out] byte[] buffer, int buffer_length);

		// Set device's power setting so that the device is always powered even when disconnected.
		// This only has effect on TCPD version 1.5.x devices.
		[DllImport("NativeBridgex64.dll", EntryPoint = "SetForcePower", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool SetForcePowerx64(IntPtr handle, [MarshalAs(UnmanagedType.U1)] bool force);

		// Sets fan speed as a percentage.
		[DllImport("NativeBridgex64.dll", EntryPoint = "SetFanPercentage", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool SetFanPercentagex64(IntPtr handle, byte percentage);

		// Sets the device's power sensitivity.
		[DllImport("NativeBridgex64.dll", EntryPoint = "SetPowerSensitivity", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool SetPowerSensitivityx64(IntPtr handle, byte sensitivity);

		// Validate an image, returns 0 on failure.
		[DllImport("NativeBridgex64.dll", EntryPoint = "AuthenticateImage", CallingConvention = CallingConvention.Cdecl)]
		static private extern UInt32 AuthenticateImagex64(IntPtr handle);

		// flash specified page using the provided buffer
		[DllImport("NativeBridgex64.dll", EntryPoint = "WritePage", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool WritePagex64(IntPtr handle, UInt32 page, byte[] buffer, UInt32 offset);

		// Get device status
		[DllImport("NativeBridgex64.dll", EntryPoint = "DevConStatus", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		static private extern int DevConStatusx64(string id);

		/// <summary>
		/// Sends the device ID as UTF-16 and the enable flag as a single byte; the result is read
		/// back as a one-byte bool.
		/// </summary>
		[DllImport("NativeBridgex64.dll", EntryPoint = "DevConEnable", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool DevConEnablex64(string id, [MarshalAs(UnmanagedType.U1)] bool enable);

		/// <summary>
		/// Takes no arguments; with no MarshalAs on the return, the result uses the default
		/// four-byte Win32 BOOL marshaling, unlike the one-byte returns elsewhere.
		/// </summary>
		[DllImport("NativeBridgex64.dll", EntryPoint = "DevConRescan", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		static private extern bool DevConRescanx64();

		/// <summary>
		/// Uses the same default four-byte BOOL return as DevConRescan; the ID goes over as UTF-16.
		/// </summary>
		[DllImport("NativeBridgex64.dll", EntryPoint = "DevConRemove", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		static private extern bool DevConRemovex64(string id);

		//
		// 32-bit DLLs
		//

		// Bios RTD3/RTD3 Support pin set to high, allowing device to be powered in downstream ports.
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "SetBiosUsbTypeCFirmwareUpdateStatus", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern private bool SetBiosUsbTypeCFirmwareUpdateStatusWin32([MarshalAs(UnmanagedType.U1)] bool update);

		// Gets device path given device characteristics.
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "GetDevicePath", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern private bool GetDevicePathWin32(UInt16 vendorId, UInt16 productId, UInt16 usagePage, StringBuilder buffer, int buffer_length);

		// Open the device.
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "OpenDevice", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		static private extern IntPtr OpenDeviceWin32(String path);

		// Close the device.
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "CloseDevice", CallingConvention = CallingConvention.Cdecl)]
		static private extern void CloseDeviceWin32(IntPtr handle);

		// Read length data bytes from the device. Offset is the physical address within NAND from which to read at.
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "ReadFirmware", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool ReadFirmwareWin32(IntPtr handle, UInt32 offset, UInt32 length, [Out] byte[] buffer, int buffer_length);

		// Set device's power setting so that the device is always powered even when disconnected.
		// This only has effect on TCPD version 1.5.x devices.
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "SetForcePower", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool SetForcePowerWin32(IntPtr handle, [MarshalAs(UnmanagedType.U1)] bool force);

		// Sets fan speed as a percentage.
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "SetFanPercentage", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool SetFanPercentageWin32(IntPtr handle, byte percentage);

		// Sets the device's power sensitivity.
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "SetPowerSensitivity", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool SetPowerSensitivityWin32(IntPtr handle, byte sensitivity);

		// Validate an image, returns 0 on failure.
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "AuthenticateImage", CallingConvention = CallingConvention.Cdecl)]
		static private extern UInt32 AuthenticateImageWin32(IntPtr handle);

		// flash specified page using the provided buffer
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "WritePage", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool WritePageWin32(IntPtr handle, UInt32 page, byte[] buffer, UInt32 offset);

		// Get device status
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "DevConStatus", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		static private extern int DevConStatusWin32(string id);

		/// <summary>
		/// 32-bit twin of DevConEnablex64 with identical marshaling.
		/// </summary>
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "DevConEnable", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		static private extern bool DevConEnableWin32(string id, [MarshalAs(UnmanagedType.U1)] bool enable);

		/// <summary>
		/// 32-bit twin of DevConRescanx64, also with the default four-byte BOOL return.
		/// </summary>
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "DevConRescan", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		static private extern bool DevConRescanWin32();

		/// <summary>
		/// 32-bit twin of DevConRemovex64, with the same UTF-16 ID and default BOOL return.
		/// </summary>
		[DllImport("NativeBridgeWin32.dll", EntryPoint = "DevConRemove", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		static private extern bool DevConRemoveWin32(string id);

		/// <summary>
		/// Each wrapper below follows the same pattern: a 32-bit process calls the Win32
		/// declaration and any other process calls the x64 one. Arguments are passed through
		/// unchanged and the native result is returned as is.
		/// </summary>
		public static bool SetBiosUsbTypeCFirmwareUpdateStatus(bool update)
		{
			if (!Environment.Is64BitProcess)
			{
				return SetBiosUsbTypeCFirmwareUpdateStatusWin32(update);
			}
			return SetBiosUsbTypeCFirmwareUpdateStatusx64(update);
		}

		/// <summary>
		/// The native side fills buffer, and buffer_length tells it how much room there is, so the
		/// StringBuilder is expected to have at least that capacity. The path comes back in the
		/// ANSI character set, the same set OpenDevice uses for its path argument.
		/// </summary>
		public static bool GetDevicePath(UInt16 vendorId, UInt16 productId, UInt16 usagePage, StringBuilder buffer, int buffer_length)
		{
			if (!Environment.Is64BitProcess)
			{
				return GetDevicePathWin32(vendorId, productId, usagePage, buffer, buffer_length);
			}
			return GetDevicePathx64(vendorId, productId, usagePage, buffer, buffer_length);
		}
		/// <summary>
		/// Returns the native handle that every handle-taking wrapper here needs; the path is
		/// marshaled as ANSI.
		/// </summary>
		public static IntPtr OpenDevice(String path)
		{
			if (!Environment.Is64BitProcess)
			{
				return OpenDeviceWin32(path);
			}
			return OpenDevicex64(path);
		}
		/// <summary>
		/// Tests the bitness condition the other way round from its neighbours, but selects the
		/// same DLL for each bitness.
		/// </summary>
		public static void CloseDevice(IntPtr handle)
		{
			if (Environment.Is64BitProcess)
			{
				CloseDevicex64(handle);
			} else
				CloseDeviceWin32(handle);
		}
		/// <summary>
		/// With [Out], the bytes the native side writes are copied back into buffer. length is the
		/// byte count requested and buffer_length is the array size reported to the native code.
		/// </summary>
		public static bool ReadFirmware(IntPtr handle, UInt32 offset, UInt32 length, [Out] byte[] buffer, int buffer_length)
		{
			if (!Environment.Is64BitProcess)
			{
				return ReadFirmwareWin32(handle, offset, length, buffer, buffer_length);
			}
			return ReadFirmwarex64(handle, offset, length, buffer, buffer_length);
		}
		/// <summary>
		/// force crosses as a one-byte bool, matching the U1 marshaling on the declarations.
		/// </summary>
		public static bool SetForcePower(IntPtr handle, bool force)
		{
			if (!Environment.Is64BitProcess)
			{
				return SetForcePowerWin32(handle, force);
			}
			return SetForcePowerx64(handle, force);
		}
		/// <summary>
		/// percentage travels as a single byte, so only values from 0 to 255 can be passed.
		/// </summary>
		public static bool SetFanPercentage(IntPtr handle, byte percentage)
		{
			if (!Environment.Is64BitProcess)
			{
				return SetFanPercentageWin32(handle, percentage);
			}
			return SetFanPercentagex64(handle, percentage);
		}
		/// <summary>
		/// sensitivity is likewise one byte wide, so its range is 0 to 255.
		/// </summary>
		public static bool SetPowerSensitivity(IntPtr handle, byte sensitivity)
		{
			if (!Environment.Is64BitProcess)
			{
				return SetPowerSensitivityWin32(handle, sensitivity);
			}
			return SetPowerSensitivityx64(handle, sensitivity);
		}
		/// <summary>
		/// Returns the native UInt32 unchanged; 0 is the failure value, and any other value is
		/// passed on without interpretation.
		/// </summary>
		public static UInt32 AuthenticateImage(IntPtr handle)
		{
			if (!Environment.Is64BitProcess)
			{
				return AuthenticateImageWin32(handle);
			}
			return AuthenticateImagex64(handle);
		}
		/// <summary>
		/// buffer is passed in only, without [Out], and offset is forwarded alongside page; the
		/// bool reports the native result for that page.
		/// </summary>
		public static bool WritePage(IntPtr handle, UInt32 page, byte[] buffer, UInt32 offset)
		{
			if (!Environment.Is64BitProcess)
			{
				return WritePageWin32(handle, page, buffer, offset);
			}
			return WritePagex64(handle, page, buffer, offset);
		}
		/// <summary>
		/// Returns the native int status unchanged; its meaning is defined by the native side.
		/// </summary>
		public static int DevConStatus(String id)
		{
			if (!Environment.Is64BitProcess)
			{
				return DevConStatusWin32(id);
			}
			return DevConStatusx64(id);
		}
		/// <summary>
		/// enable is marshaled as one byte on both declarations, so true and false reach either DLL
		/// the same way.
		/// </summary>
		public static bool DevConEnable(string id, bool enable)
		{
			if (!Environment.Is64BitProcess)
			{
				return DevConEnableWin32(id, enable);
			}
			return DevConEnablex64(id, enable);
		}
		/// <summary>
		/// The only wrapper with no arguments; its result is the four-byte BOOL of the chosen
		/// declaration.
		/// </summary>
		public static bool DevConRescan()
		{
			if (!Environment.Is64BitProcess)
			{
				return DevConRescanWin32();
			}
			return DevConRescanx64();
		}
		/// <summary>
		/// The ID is passed as UTF-16 to whichever DLL matches the process bitness.
		/// </summary>
		public static bool DevConRemove(string id)
		{
			if (!Environment.Is64BitProcess)
			{
				return DevConRemoveWin32(id);
			}
			return DevConRemovex64(id);
		}
	}
}
