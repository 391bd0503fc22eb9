using CydaNia.PolicyServer.Installation.InstallProcess;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// What drives an installation (the console or the wizard): the Policy Server product it installs.
    /// </summary>
    public interface IInstallController
    {
        /// <summary>
        /// Get-only, so callers cannot replace the product being installed.
        /// </summary>
        PolicyServerProduct PolicyServerProduct { get; }
    }
}
