/*
 * Shows one product's name, embedded version and installed version, and offers install, uninstall
 * and licence buttons in place of Continue and Back. Each call to ShowProduct reloads the labels
 * and button states from the product, then displays the panel.
 */
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Data.AdminTypes;
using CydaNia.PolicyServer.Installation.InstallProcess;

namespace CydaNia.Configuration.Installation.Panels
{
    /// <summary>
    /// The product with its embedded and installed versions, and what can be done with it.
    /// </summary>
    public class ProductPanel : BasePanel
    {
        private readonly PolicyServerProduct _product;
        internal readonly Label Product, EmbeddedVersion, InstalledVersion;
        internal readonly Button InstallButton, UninstallButton, LicenseButton;

        public ProductPanel(PolicyServerProduct product)
            : base(NonBrandedResources.ProductTitle)
        {
            _product = product;
            Product = AddRow(new Label());
            EmbeddedVersion = AddRow(new Label());
            InstalledVersion = AddRow(new Label());
            // This screen leads to no next or previous step; the three buttons added below replace
            // Continue and Back.
            ContinueButton.Visible = false;
            BackButton.Visible = false;
            LicenseButton = AddButton(NonBrandedResources.ButtonLicense, null);
            UninstallButton = AddButton(NonBrandedResources.ButtonUninstall, null);
            InstallButton = AddButton(NonBrandedResources.ButtonInstall, null);
        }

        /// <summary>Shows the product as it is now installed.</summary>
        public void ShowProduct()
        {
            Product.Text = _product.DisplayName;
            EmbeddedVersion.Text = string.Format(NonBrandedResources.LabelEmbeddedVersion, _product.EmbeddedVersionDisplayText);
            InstalledVersion.Text = string.Format(NonBrandedResources.LabelInstalledVersion, _product.InstalledVersionDisplayText);
            InstallButton.Enabled = _product.AllowInstall;
            UninstallButton.Enabled = _product.AllowUninstall;
            // The licence button works only once some version is installed; the install and
            // uninstall buttons follow the product's own flags.
            LicenseButton.Enabled = _product.InstalledVersion != null;
            DisplayPanel();
        }
    }
}
