namespace CydaNia.Configuration.Installation.Installers
{
    /// <summary>
    /// Whether a package is installed or uninstalled.
    /// </summary>
    public enum InstallUninstall
    {
        /// <summary>
        /// Install is the enum's default value, 0.
        /// </summary>
        Install,
        Uninstall
    }
}
