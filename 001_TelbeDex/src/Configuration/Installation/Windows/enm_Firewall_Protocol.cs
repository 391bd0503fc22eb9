namespace CydaNia.Configuration.Installation.Windows
{
    /// <summary>
    /// The protocol of a firewall rule; its value indexes the protocol names netsh takes.
    /// </summary>
    public enum enm_Firewall_Protocol
    {
        /// <summary>
        /// The values index the protocol names netsh takes, so they must not be renumbered.
        /// </summary>
        TCP = 1,
        All = 3
    }
}
