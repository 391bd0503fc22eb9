namespace CydaNia.Configuration.Installation.Installers
{
    /// <summary>
    /// Whether a product is installed fresh or an installed one is upgraded.
    /// </summary>
    public enum InstallationType
    {
        /// <summary>
        /// DatabaseProduct picks Install when the installed version text does not parse.
        /// </summary>
        Install,
        Upgrade
    }
}
