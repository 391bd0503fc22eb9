using System;

namespace CydaNia.Configuration.Installation.InstallProcess
{
    /// <summary>
    /// Facts about the machine the Policy Server is installed on.
    /// </summary>
    public static class EnvironmentChecker
    {
        public static PolicyServerSupportedOperatingSystems CurrentOS()
        {
            return new SupportedOperatingSystemResolver().GetSupportedOperatingSystems(Environment.OSVersion);
        }
    }
}
