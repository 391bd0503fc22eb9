/*
 * Maps an operating system's platform and major.minor version to a supported server version, and
 * anything not on the Windows NT platform is unsupported. Only the version numbers are read, not
 * whether the edition is a server one.
 */
using System;

namespace CydaNia.Configuration.Installation.InstallProcess
{
    /// <summary>
    /// Tells which supported Windows server version an operating system is.
    /// </summary>
    public class SupportedOperatingSystemResolver
    {
        public PolicyServerSupportedOperatingSystems GetSupportedOperatingSystems(OperatingSystem operatingSystem)
        {
            if (operatingSystem.Platform != PlatformID.Win32NT)
            {
                return PolicyServerSupportedOperatingSystems.NotSupported;
            }
            Version version = operatingSystem.Version;
            switch (version.Major)
            {
                case 5:
                    // 5.0 gives Win2000 and any other 5.x, such as 5.2, gives Win2003; Win2003_R2
                    // is never returned.
                    return version.Minor == 0 ? PolicyServerSupportedOperatingSystems.Win2000 : PolicyServerSupportedOperatingSystems.Win2003;
                case 6:
                    switch (version.Minor)
                    {
                        case 0: return PolicyServerSupportedOperatingSystems.Win2008;
                        case 1: return PolicyServerSupportedOperatingSystems.Win2008R2;
                        case 2: return PolicyServerSupportedOperatingSystems.Win2012;
                        // Any 6.x with a minor of 3 or more, such as 6.3, gives Win2012R2.
                        default: return PolicyServerSupportedOperatingSystems.Win2012R2;
                    }
                case 10:
                    return PolicyServerSupportedOperatingSystems.WindowsServer2016;
                // Majors other than 5, 6 and 10, such as 4, are not supported.
                default:
                    return PolicyServerSupportedOperatingSystems.NotSupported;
            }
        }
    }
}
