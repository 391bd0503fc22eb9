/*
 * Shows the licence in force and, on Continue, takes a new activation code. An empty code, or one
 * the validator rejects, leaves the screen showing a message; an accepted one becomes
 * ValidEnterpriseCredentials and setup goes on. The credentials are set only after validation
 * succeeds, so while they are null no code has been accepted.
 */
using System;
using System.Windows.Forms;
using CydaNia.Configuration.Installation;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Configuration.Installation.Panels;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.License;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// Shows the licence in force; goes on only with an activation code that the licensing module accepts.
    /// </summary>
    public sealed class LicenseManagementRenewController : BasePanelController
    {
        private readonly LicenseManagementRenewPanel _renewPanel = new LicenseManagementRenewPanel();

        public LicenseManagementRenewController(Control.ControlCollection parentControl, string name)
            : base(parentControl)
        {
            SetupPanel(_renewPanel, name);
        }

        public PrLicensingModule.PrLicenseInfo PrLicenseInfo
        {
            set { _renewPanel.ShowLicense(value); }
        }

        public bool IsLicensingOnly { get; set; }

        /// <summary>The licence of the activation code accepted.</summary>
        public EnterpriseCredentials ValidEnterpriseCredentials { get; private set; }

        protected override void panel_Continue(object sender, EventArgs args)
        {
            var code = _renewPanel.ActivationCode.Text;
            // An empty box gets its own message and returns early, so the validator is never given
            // an empty code.
            if (code.Length == 0)
            {
                _renewPanel.ShowMessage(NonBrandedResources.RenewActivationCodeRequired);
                return;
            }
            var validator = new ActivationCodeValidator(code);
            if (!validator.Validate())
            {
                _renewPanel.ShowMessage(NonBrandedResources.ActivationCodeNotValid);
                return;
            }
            var license = validator.ValidedLicenseInfo;
            // The credentials come from the validated licence: the analyzer supplies the enabled
            // applications, the expiry date and the grace period, and the licence itself supplies
            // the code and the seat count.
            ValidEnterpriseCredentials = new EnterpriseCredentials(PrLicenseAnalyzer.ApplicationsEnableStatus(license),
                PrLicenseAnalyzer.ExpiredDate(license), PrLicenseAnalyzer.GracePeriodDays(license), license.AC, license.SeatsNumber);
            RaiseContinue(args);
        }
    }
}
