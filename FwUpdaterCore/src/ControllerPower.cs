/*
 * Sets or clears a force-power bit by one of three routes. The first reads and rewrites bit 0 of a
 * 4-byte register, reached by mapping a physical address through EtdDriverDllApi. The second calls
 * SetForcePower, with Data 1 or 0, on every instance of a WMI class. The third, ForcePowerZeus,
 * changes bit 0 of a byte through I/O ports. SetPower picks between the first two.
 */
using System;
using System.Linq;
using System.Management;

namespace FwUpdaterCore
{
    internal class ControllerPower
    {
        /// <summary>
        /// With viaAcpi false, an mmio of 0 does nothing at all. With viaAcpi true, mmio is
        /// ignored.
        /// </summary>
        public static void SetPower(uint mmio, bool set = true, bool viaAcpi = false)
        {
            if (viaAcpi == false)
            {
                if (mmio != 0)
                {
                    if (set)
                    {
                        Global.Log.Information($"Setting Force Power with mmio: {mmio}");
                        SetForcePower(mmio);
                    }
                    else
                    {
                        Global.Log.Information($"Resetting Power with mmio: {mmio}");
                        ResetPower(mmio);
                    }
                }
            }
            else
            {
                Global.Log.Information("Setting Force Power Via Acpi");
                SetForcePowerViaAcpi(Convert.ToInt32(set));
            }
        }

        public static void SetForcePower(uint address)
        {
            ulong mapAddr = 0;
            ulong value = 0;

            // A failed map returns silently. The write happens only when bit 0 is clear: reading
            // 0x10 writes 0x11, and reading 0x11 writes nothing.
            if (EtdDriverDllApi.MGSupportMapMemory(address, 1, ref mapAddr, 0, 0))
            {
                value = EtdDriverDllApi.EtdDrvrReadMemory(mapAddr, 4);

                if ((value & 1) != 1)
                {
                    EtdDriverDllApi.EtdDrvrWriteMemory(mapAddr, value |= 1, 4);
                }

                EtdDriverDllApi.MGSupportUnmapMemory(mapAddr, 1, 0, 0);
            }
        }

        public static void ResetPower(uint address)
        {
            ulong mapAddr = 0;
            ulong value = 0;

            if (EtdDriverDllApi.MGSupportMapMemory(address, 1, ref mapAddr, 0, 0))
            {
                value = EtdDriverDllApi.EtdDrvrReadMemory(mapAddr, 4);
                // Writes every time, clearing bit 0: 0x13 becomes 0x12.
                EtdDriverDllApi.EtdDrvrWriteMemory(mapAddr, value &= 0xfffffffe, 4);
                EtdDriverDllApi.MGSupportUnmapMemory(mapAddr, 1, 0, 0);
            }
        }

        private static bool SetForcePowerViaAcpi(int toggle)
        {
            try
            {
                // Any exception from the query or from a call yields false. Finding no instances
                // yields true without invoking anything.
                var query = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MTBT_ForcePower");
                var queryCollection = query.Get().Cast<ManagementObject>();
                foreach (var obj in queryCollection)
                {
                    var inputArgs = obj.GetMethodParameters("SetForcePower");
                    inputArgs["Data"] = toggle;
                    obj.InvokeMethod("SetForcePower", inputArgs, null);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The 0x0804 byte read at the start is written back as the last step, after 0x08FF is set
        /// back to 0.
        /// </summary>
        public static void ForcePowerZeus(bool power)
        {
            const byte pchIndex = 0x06;
            const byte bankIndex = 0xB5;

            // Clear bit 0 of the status at 0x0804
            EtdDriverDllApi.OutPortB(0x08FF, 0);
            var pmWakeStatus = EtdDriverDllApi.InPortB(0x800 + 4);
            var pmWakeStatus2 = pmWakeStatus & 0xFE;
            EtdDriverDllApi.OutPortB(0x800 + 4, (byte)pmWakeStatus2);

            // Set GPE control at offset
            EtdDriverDllApi.OutPortB(0x08FF, pchIndex);
            var status = EtdDriverDllApi.InPortB(0x800 + bankIndex);

            // Only bit 0 changes: 0x42 becomes 0x43 for true, and 0x43 becomes 0x42 for false.
            if (power)
            {
                status |= (1);
            }
            else
            {
                status &= 254;
            }

            EtdDriverDllApi.OutPortB(0x800 + bankIndex, status);

            EtdDriverDllApi.OutPortB(0x08FF, 0);
            EtdDriverDllApi.OutPortB(0x0804, pmWakeStatus);
        }
    }
}
