using Microsoft.Win32;

namespace Utilities
{
    public class RegistryManager
    {
        /// <summary>
        /// The value as a string, or null when the key or value is missing.
        /// </summary>
        public string GetValue(string keyName, string valueName)
        {
            return Registry.GetValue(keyName, valueName, null)?.ToString();
        }
    }
}
