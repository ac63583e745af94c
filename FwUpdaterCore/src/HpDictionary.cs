namespace FwUpdaterCore
{
    /// <summary>
    /// Looks the system's board ID up in the host and USB3 dictionaries.
    /// </summary>
    internal class HpDictionary : HpIndentification
    {
        private readonly HostDictionary m_hostDictionary = new HostDictionary();
        private readonly Usb3Dictionary m_usb3Dictionary = new Usb3Dictionary();

        /// <summary>
        /// True when the board ID has an entry in either dictionary.
        /// </summary>
        protected bool FindSystem()
        {
            string systemId = GetHpSystemId();
            return m_hostDictionary.Entries.Exists(item => item.Ssid == systemId)
                || m_usb3Dictionary.Entries.Exists(item => item.Ssid == systemId);
        }

        /// <summary>
        /// The force-power address of this board for the mode; 0 when the board has none.
        /// </summary>
        public uint FindHpSystemMmio(OperationMode mode)
        {
            string systemId = GetHpSystemId();
            return mode == OperationMode.USB3
                ? m_usb3Dictionary.FindHpSystemMmio(systemId)
                : m_hostDictionary.FindHpSystemMmio(systemId);
        }

        public bool IsDeviceIdSupported(string id)
        {
            return m_hostDictionary.Entries.Exists(item => item.Ssid == id);
        }
    }
}
