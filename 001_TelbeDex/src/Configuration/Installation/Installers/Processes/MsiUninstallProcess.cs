using CydaNia.Configuration.Installation.Windows;

namespace CydaNia.Configuration.Installation.Installers.Processes
{
    /// <summary>
    /// An uninstall of an installed MSI product; subclasses that remove more override OnProcessRun.
    /// </summary>
    public abstract class MsiUninstallProcess : MsiProcess
    {
        private readonly InstalledProduct _installedProduct;

        /// <param name="productName">The product's display name.</param>
        /// <param name="installedProduct">The product to uninstall (null: none).</param>
        protected MsiUninstallProcess(string productName, InstalledProduct installedProduct, int waitTime, string waitMessage)
            : base(waitTime, waitMessage)
        {
            _installedProduct = installedProduct;
        }

        protected override void OnProcessRun()
        {
            UninstallProduct(_installedProduct);
        }
    }
}
