using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace CydaNia.Data.AdminTypes.ActiveDirectory
{
    /// <summary>
    /// Reads the Active Directory synchronisation credentials that Policy Server versions before 5.0.0.3015 kept in the
    /// registry: one subkey per AD host (named by the host's distinguished name) under
    /// HKLM\Software\AlmeZo, Inc.\TMEEService\ADSync, with the string values UserName and UserPasscode.
    /// </summary>
    public static class CryptoApi
    {
        private const string ADSyncKeyPath = @"Software\AlmeZo, Inc.\TMEEService\ADSync";

        /// <summary>
        /// The credentials by host name in lower case; null when the registry holds none (a fresh install).
        /// </summary>
        public static Dictionary<string, ADHostCredentials> GetCredentialsDict()
        {
            // Registry.LocalMachine uses the process's view, so a 32-bit process on 64-bit Windows
            // reads the redirected 32-bit key.
            using (RegistryKey adSyncKey = Registry.LocalMachine.OpenSubKey(ADSyncKeyPath))
            {
                if (adSyncKey == null)
                {
                    return null;
                }

                var credentials = new Dictionary<string, ADHostCredentials>(StringComparer.OrdinalIgnoreCase);
                foreach (string hostName in adSyncKey.GetSubKeyNames())
                {
                    // A subkey removed between enumeration and opening leaves hostKey null and
                    // throws NullReferenceException.
                    using (RegistryKey hostKey = adSyncKey.OpenSubKey(hostName))
                    {
                        // ToLower follows the current culture, so "I" can lower to a different
                        // letter under some cultures. Since the comparer ignores case, subkeys
                        // that differ only in case overwrite one another.
                        credentials[hostName.ToLower()] = new ADHostCredentials
                        {
                            UserName = hostKey.GetValue("UserName") as string,
                            UserPasscode = hostKey.GetValue("UserPasscode") as string
                        };
                    }
                }
                return credentials;
            }
        }
    }
}
