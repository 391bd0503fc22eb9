/*
 * Answers setup's questions about the local machine: its Windows server version, whether .NET
 * Framework 2.0 or 4 and ASP.NET are installed, the IIS major version and the installed server
 * features. Registry checks read HKEY_LOCAL_MACHINE and treat a missing key or value as 0, that
 * is, not installed.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace CydaNia.Configuration.Installation.InstallProcess
{
    /// <summary>
    /// Facts about the machine the Policy Server is installed on.
    /// </summary>
    public static class EnvironmentChecker
    {
        public static PolicyServerSupportedOperatingSystems CurrentOS()
        {
            // Resolves the version the running process reports through Environment.OSVersion.
            return new SupportedOperatingSystemResolver().GetSupportedOperatingSystems(Environment.OSVersion);
        }

        public static bool IsFrameworkVersion20Installed()
        {
            // Only an Install value of exactly 1 counts as installed.
            return RegistryValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727", "Install") == 1;
        }

        public static bool IsFrameworkVersion40Installed()
        {
            return RegistryValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Install") == 1;
        }

        /// <summary>The major version of IIS; 0 when IIS is not installed.</summary>
        public static int GetIISVersion()
        {
            return WebSite.GetIisVersion().Major;
        }

        /// <summary>The Windows server features installed (Win32_ServerFeature: ID, Name).</summary>
        public static ManagementObjectCollection GetServerFeatures()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ServerFeature"))
            {
                return searcher.Get();
            }
        }

        /// <summary>ASP.NET is an installed IIS component.</summary>
        public static bool IsASPNETEnabled()
        {
            const string components = @"SOFTWARE\Microsoft\InetStp\Components";
            // Either component flag, ASPNET or ASPNET45, set to 1 is enough.
            return RegistryValue(components, "ASPNET") == 1 || RegistryValue(components, "ASPNET45") == 1;
        }

        private static int RegistryValue(string keyPath, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                // The 0 passed to GetValue is what a missing value yields.
                return key == null ? 0 : Convert.ToInt32(key.GetValue(valueName, 0));
            }
        }
    }
}
