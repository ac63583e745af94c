/*
 * Holds a fixed table that maps a four-character hexadecimal subsystem ID string to an MMIO
 * address and a description, and answers lookups by that ID. The table is built once in the
 * constructor. Entries hands callers that same list. FindHpSystemMmio searches it in list order
 * and returns the first match's address, or 0 when the input is empty or no entry matches.
 */
using System.Collections.Generic;

namespace FwUpdaterCore
{
	// *** UPDATE THIS FILE WHEN ADDING HPIDs! ***
	internal class HostDictionary
	{
		/// <summary>
		/// Backing list for Entries and FindHpSystemMmio; it is set only in the constructor, so its
		/// order is the declaration order below.
		/// </summary>
		private List<DictionaryEntry> m_dictionary;
		internal HostDictionary()
		{
			// Several IDs share one address, so an address alone does not identify a system. IDs
			// are written here in uppercase hexadecimal and lookups compare strings exactly, so
			// "88be" would not find the "88BE" entry.
			m_dictionary = new List<DictionaryEntry>() {
				// Fioravanti +
				new DictionaryEntry{ Ssid ="88BE", Mmio = 0xFD6A0860, Description="Titan"},
				new DictionaryEntry{ Ssid ="88BF", Mmio = 0xFD6A0860, Description="Saturn" },
				// Penghu +
				new DictionaryEntry{ Ssid ="8750", Mmio = 0xFD6B0700, Description="Islands-PengHu Premium" },
				new DictionaryEntry{ Ssid ="8751", Mmio = 0xFD6B0700, Description="Islands-PengHu Entry" },
				// Oreti +
				new DictionaryEntry{ Ssid ="853D", Mmio = 0xFDAE05A0, Description="Oreti" },
				// Soltice
				new DictionaryEntry{ Ssid ="8591", Mmio = 0xFD6B0700, Description="Tuba-R" },
				new DictionaryEntry{ Ssid ="8592", Mmio = 0xFD6B0700, Description="Trumpet-R" },
				new DictionaryEntry{ Ssid ="8593", Mmio = 0xFD6B0700, Description="Harp-R" },
				new DictionaryEntry{ Ssid ="8594", Mmio = 0xFD6B0700, Description="Huluhu-R" },
				new DictionaryEntry{ Ssid ="8595", Mmio = 0xFD6B0700, Description="Banjo-R" },
				// Café-Louisa
				new DictionaryEntry{ Ssid ="8455", Mmio = 0xFD6B0700, Description="Café-Louisa" },
				// Café-Gabee
				new DictionaryEntry{ Ssid ="8456", Mmio = 0xFD6B0700, Description="Café-Gabee" },
				// Café-Cama Premium
				new DictionaryEntry{ Ssid ="8458", Mmio = 0xFD6B0700, Description="Café-Cama Premium" },
				// Beta2
				new DictionaryEntry{ Ssid ="8470", Mmio = 0xFDAE05A0, Description="Blurr" },
				// Havendale
				new DictionaryEntry{ Ssid ="83E1", Mmio = 0xFD6B0700, Description="Trumpet" },
				new DictionaryEntry{ Ssid ="83E0", Mmio = 0xFD6B0700, Description="Tuba" },
				new DictionaryEntry{ Ssid ="8409", Mmio = 0xFD6B0700, Description="Harp" },
				new DictionaryEntry{ Ssid ="845A", Mmio = 0xFD6B0700, Description="Huluhu" },
				new DictionaryEntry{ Ssid ="83E2", Mmio = 0xFD6B0700, Description="Banjo" },
				new DictionaryEntry{ Ssid ="83E5", Mmio = 0xFD6B0700, Description="Oboe" },
				// Zigzag
				new DictionaryEntry{ Ssid ="8427", Mmio = 0xFD6B0890, Description="Zigzag (non-360)" },
				new DictionaryEntry{ Ssid ="84E9", Mmio = 0xFD6B0890, Description="ZapMaster" },
				// First Aid (Bios only for BIOS code)
				new DictionaryEntry{ Ssid ="845D", Mmio = 0xFDAE05A0, Description="First aid" },
				// Barebones
				new DictionaryEntry{ Ssid ="8438", Mmio = 0xFDAE05A0, Description="Bumblebee" },
				new DictionaryEntry{ Ssid ="842D", Mmio = 0xFD6B0890, Description="Armorhide" },
				new DictionaryEntry{ Ssid ="842A", Mmio = 0xFD6B0890, Description="Vortex" },
				new DictionaryEntry{ Ssid ="844F", Mmio = 0xFD6B0890, Description="Zigzag" },
				new DictionaryEntry{ Ssid ="83B3", Mmio = 0xFDAE05A0, Description="SkyFire" },
				// Brando
				new DictionaryEntry{ Ssid ="8417", Mmio = 0xFDAE05A0, Description="Brando U" },
				// Own
				new DictionaryEntry{ Ssid ="8414", Mmio = 0xFDAE05A0, Description="Megatron" },
				new DictionaryEntry{ Ssid ="83B2", Mmio = 0xFDAE05A0, Description="Computron" },
				// Zork
				new DictionaryEntry{ Ssid = "81C5", Mmio = 0xFDAE0718, Description = "Z4G4 Pike" },
				new DictionaryEntry{ Ssid = "81C6", Mmio = 0xFD110470, Description = "Z6G4 Sierra" },
				new DictionaryEntry{ Ssid = "81C7", Mmio = 0xFD110470, Description = "Z8G4 Eldorado" },
				new DictionaryEntry{ Ssid = "8300", Mmio = 0xFDAE05A0, Description = "Eastwood" },
				// Picasso
				new DictionaryEntry{ Ssid = "82DE", Mmio = 0xFDAE0728, Description = "Brando" },
				new DictionaryEntry{ Ssid = "824C", Mmio = 0xFDAE05A0, Description = "Damon" },
				new DictionaryEntry{ Ssid = "827D", Mmio = 0xFDAE05A0, Description = "Oldman" },
				new DictionaryEntry{ Ssid = "82CA", Mmio = 0xFDAE05A0, Description = "Jolie" },
				// Picasso +
				new DictionaryEntry{ Ssid = "8275", Mmio = 0xFDAE0728, Description = "Vaughn" },
				// Picasso ++
				new DictionaryEntry{ Ssid = "8270", Mmio = 0xFDAE0728, Description = "Affleck" },
				new DictionaryEntry{ Ssid = "826B", Mmio = 0xFDAE0728, Description = "Zane" },
				// Renoir
				new DictionaryEntry{ Ssid = "80D4", Mmio = 0xFDAE0728, Description = "Zoltar" },
				new DictionaryEntry{ Ssid = "80D5", Mmio = 0xFDAE0728, Description = "Venetian" },
				new DictionaryEntry{ Ssid = "80D6", Mmio = 0xFDAE0728, Description = "Aria" },
				// Cezanne
				new DictionaryEntry{ Ssid = "8170", Mmio = 0xFDAE05E0, Description = "Encore" },
				// Cezanne+
				new DictionaryEntry{ Ssid = "80FC", Mmio = 0xFDAE05E0, Description = "Meritage" },
				// ID for Z1 G3 Zuri
				new DictionaryEntry{ Ssid = "0000", Mmio = 0xFDAE0758, Description = "HP Z1 G3 Zuri" }
			};
		}
		/// <summary>
		/// Returns the live list rather than a copy, so adding or removing entries through it
		/// changes what FindHpSystemMmio sees for this instance.
		/// </summary>
		public List<DictionaryEntry> Entries
		{
			get { return m_dictionary; }
		}
		/// <summary>
		/// Returns 0 both for a rejected input and for an unknown ID, so callers cannot tell the
		/// two apart from the result; for example "853D" yields 0xFDAE05A0 and "9999" yields 0.
		/// </summary>
		public uint FindHpSystemMmio(string sId)
		{
			// Null and empty strings are turned away before the search, so the lambda below never
			// compares against them.
			if (string.IsNullOrEmpty(sId))
			{
				return 0; // INVALID
			}

			// List.Find walks the list from the start and returns the first entry whose Ssid
			// equals sId by ordinal string comparison, or null when none does. Because of the
			// "0000" entry, that ID resolves to an address rather than 0.
			DictionaryEntry d = m_dictionary.Find(item => item.Ssid == sId);
			if (d != null)
			{
				return d.Mmio;
			}
			return 0;
		}
	}
}
