namespace FwUpdaterCore
{
    /// <summary>
    /// One system board in a dictionary: its board ID, the address of its force-power register
    /// and its name.
    /// </summary>
    internal class DictionaryEntry
    {
        public string Ssid { get; set; }

        public uint Mmio { get; set; }

        public string Description { get; set; }
    }
}
