using System;
using Microsoft.Win32;

namespace IXVEVO
{
    /// <summary>
    /// A key under HKEY_LOCAL_MACHINE, opened or created on construction.
    /// </summary>
    public class WinRegistry
    {
        private readonly RegistryKey key;

        /// <summary>
        /// Opens HKLM\keyPath for writing, creating it when create is set.
        /// </summary>
        public WinRegistry(string keyPath, bool create)
        {
            try
            {
                key = create
                    ? Registry.LocalMachine.CreateSubKey(keyPath)
                    : Registry.LocalMachine.OpenSubKey(keyPath, true);
                if (key == null)
                {
                    LastError = $"Registry key HKLM\\{keyPath} does not exist";
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
        }

        /// <summary>
        /// True when the key is open.
        /// </summary>
        public bool IsOpened => key != null;

        /// <summary>
        /// The last failure's message.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;

        /// <summary>
        /// The value, or null when it is missing or cannot be read.
        /// </summary>
        public object GetValue(string name)
        {
            try
            {
                return key?.GetValue(name);
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return null;
            }
        }

        public bool SetValue(string name, object value, RegistryValueKind kind)
        {
            try
            {
                key.SetValue(name, value, kind);
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return false;
            }
        }

        public bool DeleteValue(string name)
        {
            try
            {
                key.DeleteValue(name, false);
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return false;
            }
        }
    }
}
