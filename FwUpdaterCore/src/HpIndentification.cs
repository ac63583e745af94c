/*
 * Reads the machine's identity through WMI: the product name and board ID come from the BIOS
 * string records in the HP namespace, and a short subsystem code comes from scanning Plug and Play
 * device IDs. Every method swallows all exceptions and returns an empty string when the query
 * fails or nothing matches, so callers must treat empty as unknown. HpDictionary matches the board
 * ID from GetHpSystemId against its entries.
 */
using System.Management;
using System.Linq;

namespace FwUpdaterCore
{
	public class HpIndentification
	{
		/// <summary>
		/// Looks at records named "Product Name" and returns the first value containing "HP"; if
		/// none does, it returns the last such value seen, which may lack "HP", or empty when there
		/// is none.
		/// </summary>
		protected string GetHpSystemName()
		{
			string hpSystemName = string.Empty;

			try
			{
				using ManagementObjectSearcher mosEntries = new ManagementObjectSearcher(@"root\HP\InstrumentedBIOS", "SELECT * FROM HP_BIOSString");
				using var entries = mosEntries.Get();
				var col = entries.Cast<ManagementObject>();
				foreach (var record in col)
				{
					if (record.GetPropertyValue("Name").ToString() == "Product Name")
					{
						hpSystemName = record.GetPropertyValue("Value").ToString();
						if (hpSystemName.Contains("HP"))
						{
							return hpSystemName;
						}
					}
				}
			}
			catch { } // Something failed while querying COM objects
			return hpSystemName;
		}
		/// <summary>
		/// Returns the value of the first record named "System Board ID"; a null property throws
		/// inside the try and also ends in an empty result.
		/// </summary>
		public string GetHpSystemId()
		{
			string hpSystemId = string.Empty;
			try
			{
				using ManagementObjectSearcher mosEntries = new ManagementObjectSearcher(@"root\HP\InstrumentedBIOS", "SELECT * FROM HP_BIOSString");
				using var col = mosEntries.Get();
				if (col.Count > 0)
				{
					foreach (ManagementBaseObject record in col)
					{
						if (record.GetPropertyValue("Name").ToString() == "System Board ID")
						{
							hpSystemId = record.GetPropertyValue("Value").ToString();
							return hpSystemId;
						}
					}
				}
			}
			catch { } //  Something failed while querying COM objects
			return hpSystemId;
		}

		/// <summary>
		/// Stops at the first Plug and Play entity whose ID holds the keyword plus a listed
		/// subsystem suffix, so with several such devices the result follows WMI enumeration order;
		/// both the 0E56 and 1142 suffixes yield "0E56".
		/// </summary>
		protected string GetThunderboltDeviceId()
		{
			const string HP_USB_PORT_VENDOR_KEYWORD = "VEN_1B21&DEV_1142";

			string strDeviceWhichIsSubSystemParameter = string.Empty;

			try
			{
				using ManagementObjectSearcher mosEntries = new ManagementObjectSearcher("Select * from Win32_PnPEntity");

				using var col = mosEntries.Get();
				// Each suffix is checked per record in turn, so one record can only produce the
				// first code it matches.
				foreach (ManagementObject record in col)
				{
					// Titan/Saturn
					if (record["DeviceID"].ToString().Contains(HP_USB_PORT_VENDOR_KEYWORD + "&SUBSYS_0467"))
					{
						strDeviceWhichIsSubSystemParameter = "0467";
						break;
					}

					// Tuba-R/Trumpet-R/Harp-R/Huluhu-R/Banjo-R/Tuba/Trumpet/Harp/Huluhu/Banjo/Café-Louisa/Café-Gabee/Café-Cama/Blurr
					if (record["DeviceID"].ToString().Contains(HP_USB_PORT_VENDOR_KEYWORD + "&SUBSYS_8190"))
					{
						strDeviceWhichIsSubSystemParameter = "8190";
						break;
					}

					// Zigzag/Armorhide/Vortex/ZapMaster/Zigzag3000/Oreti/Mauna Kea/Niihau/Islands-PengHu Premium/Islands-PengHu Entry
					if (record["DeviceID"].ToString().Contains(HP_USB_PORT_VENDOR_KEYWORD + "&SUBSYS_0E56")
						|| record["DeviceID"].ToString().Contains(HP_USB_PORT_VENDOR_KEYWORD + "&SUBSYS_1142")) // Megatron
					{
						strDeviceWhichIsSubSystemParameter = "0E56";
						break;
					}
				}
			}
			catch { } // This should never happen

			return strDeviceWhichIsSubSystemParameter;
		}
		/// <summary>
		/// Same scan as GetThunderboltDeviceId with one suffix: "82E7" when found, otherwise empty.
		/// </summary>
		protected string GetFrontIOPDeviceId()
		{
			string frontIoPackInSubSys = string.Empty;

			const string HP_USB_PORT_VENDOR_KEYWORD = "VEN_1B21&DEV_1142";

			try
			{
				using ManagementObjectSearcher mosEntries = new ManagementObjectSearcher("Select * from Win32_PnPEntity");

				using var col = mosEntries.Get();
				foreach (ManagementObject record in col)
				{
					// 8Targus_HBC_Pack
					if (record["DeviceID"].ToString().Contains(HP_USB_PORT_VENDOR_KEYWORD + "&SUBSYS_82E7"))
					{
						frontIoPackInSubSys = "82E7";
						break;
					}
				}
			}
			catch { } // This should never happen

			return frontIoPackInSubSys;
		}
	}
}
