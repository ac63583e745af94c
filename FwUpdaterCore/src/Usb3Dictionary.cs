/*
 * Looks up a fixed in-memory table of Ssid strings to Mmio values. FindHpSystemMmio returns 0 for
 * a null or empty ID, for an ID not in the table, or for an entry whose Mmio is 0, so callers
 * cannot tell these cases apart.
 */
using System.Collections.Generic;

namespace FwUpdaterCore
{
    internal class Usb3Dictionary
    {
        private List<DictionaryEntry> m_dictionary;

        internal Usb3Dictionary()
        {
            m_dictionary = new List<DictionaryEntry>()
            {
                new DictionaryEntry {Ssid = "873E", Mmio = 4256040104, Description = "Z4R Flatiron"},
                new DictionaryEntry {Ssid = "82E7", Mmio = 0, Description = "FIO-P/E"},
                new DictionaryEntry {Ssid = "81C5", Mmio = 4256040104, Description = "Z4G4 Pike"},
                new DictionaryEntry {Ssid = "81C6", Mmio = 4256040104, Description = "Z6G4 Sierra"},
                new DictionaryEntry {Ssid = "81C7", Mmio = 4256040104, Description = "Z8G4 Eldorado"},
            };
        }

        public List<DictionaryEntry> Entries => m_dictionary;

        public uint FindHpSystemMmio(string sId)
        {
            if (string.IsNullOrEmpty(sId))
            {
                return 0;
            }

            // Matching uses exact, case-sensitive string equality, so "873e" finds nothing.
            var entry = m_dictionary.Find(item => item.Ssid == sId);
            if (entry != null)
                return entry.Mmio;
            return 0;
        }
    }
}
