using System.Collections.Generic;

namespace CydaNia.Configuration.Installation.Installers.Processes
{
    /// <summary>
    /// An install of MSI packages; it also opens firewall ports.
    /// </summary>
    public abstract class MsiInstallProcess : MsiProcess
    {
        protected MsiInstallProcess(int waitTime, string waitMessage)
            : base(waitTime, waitMessage)
        {
        }

        /// <summary>Firewall rules (port, rule name) the process adds.</summary>
        protected List<KeyValuePair<int, string>> FirewallRuleForAdding { get; } = new List<KeyValuePair<int, string>>();

        /// <summary>
        /// This only records the port and name pair and does not touch the firewall. Adding the
        /// same pair twice keeps both entries.
        /// </summary>
        public void AddFirewallRule(int port, string ruleName)
        {
            FirewallRuleForAdding.Add(new KeyValuePair<int, string>(port, ruleName));
        }
    }
}
