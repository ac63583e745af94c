/*
 * Declares the read-only properties a firmware update file exposes and groups four fixed model id
 * strings as constants.
 */
namespace FwUpdaterCore
{
    /// <summary>
    /// Interface for Firmware update files
    /// </summary>
    public interface IFwFile
    {
        string FilePath { get; }

        /// <summary>
        /// Nullable, so an implementation may return null instead of true or false.
        /// </summary>
        bool? Rtd3Capable { get; }

        string FwVersion { get; }

        string ModelId { get; }

        bool? OsNativePciEnumeration { get; }
    }

    /// <summary>
    /// Model Id
    /// </summary>
    public static class ModelId
    {
        public const string VENETIAN = "80D5";
        public const string ARIA = "80D6";
        public const string COMPUTRON = "83B2";
        public const string SKYFIRE = "83B3";
    }
}
