/*
 * Shows the activation code and expiry of the licence in force and offers a box for a new code.
 * ShowLicense fills the two labels; this panel does not check the code typed in.
 */
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.License;

namespace CydaNia.Configuration.Installation.Panels
{
    /// <summary>
    /// The licence in force, and an activation code to renew it with.
    /// </summary>
    public class LicenseManagementRenewPanel : BasePanel
    {
        internal readonly Label Current, Expiration;
        internal readonly TextBox ActivationCode;

        public LicenseManagementRenewPanel()
            : base(NonBrandedResources.RenewLicenseTitle)
        {
            Current = AddRow(new Label());
            Expiration = AddRow(new Label());
            ActivationCode = AddTextBox(NonBrandedResources.LabelActivationCode);
        }

        public void ShowLicense(PrLicensingModule.PrLicenseInfo license)
        {
            Current.Text = string.Format(NonBrandedResources.LabelCurrentLicense, license.AC);
            // string.Format is given no provider, so the expiry date follows the format in the
            // resource string and the current culture.
            Expiration.Text = string.Format(NonBrandedResources.LabelLicenseExpires, license.ExpirationDate);
        }
    }
}
