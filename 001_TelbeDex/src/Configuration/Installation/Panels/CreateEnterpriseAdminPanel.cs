/*
 * Collects the enterprise name, its administrator and password, and combines them with licence
 * data from the previous screen into EnterpriseCredentials. LicenseInfo, LicenseProfile and
 * LicenseState can only be set from outside. Set them before reading EnterpriseAdminCredentials,
 * because its getter reads all three.
 */
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.License;

namespace CydaNia.Configuration.Installation.Panels
{
    /// <summary>
    /// The enterprise and its administrator, created with the licence chosen on the screen before.
    /// </summary>
    public class CreateEnterpriseAdminPanel : BasePanel
    {
        internal readonly TextBox Enterprise, Administrator, Password, Confirmation;

        public CreateEnterpriseAdminPanel()
            : base(NonBrandedResources.EnterpriseAdminTitle)
        {
            Enterprise = AddTextBox(NonBrandedResources.LabelEnterprise);
            Administrator = AddTextBox(NonBrandedResources.LabelAdministrator);
            Password = AddTextBox(NonBrandedResources.LabelPassword, true);
            Confirmation = AddTextBox(NonBrandedResources.LabelConfirmPassword, true);
        }

        /// <summary>
        /// Only EnterpriseAdminCredentials reads this. It passes the value to PrLicenseAnalyzer for
        /// the enable status, expiry and grace days, and copies its AC and SeatsNumber.
        /// </summary>
        public CydaNia.Data.AdminTypes.License.PrLicensingModule.PrLicenseInfo LicenseInfo { private get; set; }

        public CydaNia.Data.AdminTypes.License.PrLicensingModule.PrLicenseProfile LicenseProfile { private get; set; }

        public int LicenseState { private get; set; }

        public bool ValidateEnterpriseAdminData()
        {
            if (!Filled(Enterprise, Administrator, Password))
            {
                return false;
            }
            // An empty confirmation next to a filled password fails here, which is why
            // Confirmation is not passed to Filled.
            if (Password.Text != Confirmation.Text)
            {
                ShowMessage(NonBrandedResources.PasswordsDoNotMatch);
                return false;
            }
            return true;
        }

        public EnterpriseCredentials EnterpriseAdminCredentials
        {
            get
            {
                // Each read builds a new object from the boxes' current text; this getter does not
                // run ValidateEnterpriseAdminData itself.
                return new EnterpriseCredentials(Enterprise.Text, Administrator.Text, Password.Text,
                    PrLicenseAnalyzer.ApplicationsEnableStatus(LicenseInfo), PrLicenseAnalyzer.ExpiredDate(LicenseInfo),
                    PrLicenseAnalyzer.GracePeriodDays(LicenseInfo), LicenseInfo.AC, LicenseInfo.SeatsNumber)
                {
                    PrLicenseProfileStr = LicenseProfile.lic,
                    PrLicenseState = LicenseState
                };
            }
        }
    }
}
