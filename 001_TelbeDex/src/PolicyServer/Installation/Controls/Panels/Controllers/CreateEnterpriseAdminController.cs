/*
 * Wraps one create-enterprise-admin panel as a step in an installer page flow. The panel is
 * created once and shown again on both forward and backward navigation. When the panel raises
 * continue, the controller checks the panel's data, copies the credentials into its own property
 * and then raises continue to the flow. License info, profile and state are only passed through to
 * the panel.
 */
using System;
using System.Windows.Forms;
using CydaNia.Configuration.Installation;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Configuration.Installation.Panels;
using CydaNia.Data.AdminTypes.License.PrLicensingModule;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// CreateEnterpriseAdminController provides the signatures to create admin user panel within policy server page flow.
    /// </summary>
    public sealed class CreateEnterpriseAdminController : BasePanelController
    {
        private readonly CreateEnterpriseAdminPanel _createEnterpriseAdminPanel = new CreateEnterpriseAdminPanel();

        public CreateEnterpriseAdminController(Control.ControlCollection parentControl, string name)
            : base(parentControl)
        {
            SetupPanel(_createEnterpriseAdminPanel, name, null);
        }

        /// <summary>
        /// Returns the enterprise administrator credentials entered on the panel.
        /// </summary>
        public EnterpriseCredentials EnterpriseAdminCredentials { get; set; }

        public override void GoForward()
        {
            _createEnterpriseAdminPanel.DisplayPanel();
        }

        public override void GoBack()
        {
            // Backward navigation shows the same panel instance as forward navigation.
            _createEnterpriseAdminPanel.DisplayPanel();
        }

        protected override void panel_Continue(object sender, EventArgs args)
        {
            // If validation fails, continue is not raised and the flow stays on this panel.
            if(ValidateEnterpriseAdmin()) { RaiseContinue(args); }
        }

        private bool ValidateEnterpriseAdmin()
        {
            bool returnVal = false;

            if(_createEnterpriseAdminPanel.ValidateEnterpriseAdminData())
            {
                // The property is set only after validation passes, so it keeps its earlier value
                // (null at first) until then.
                EnterpriseAdminCredentials = _createEnterpriseAdminPanel.EnterpriseAdminCredentials;
                returnVal = true;
            }

            return returnVal;
        }

        public bool SetLicenseInfo(PrLicenseInfo prLicenseInfo)
        {
            _createEnterpriseAdminPanel.LicenseInfo = prLicenseInfo;

            // Always returns true, so the result never signals a failure.
            return true;
        }

        public bool SetLicenseProfile(PrLicenseProfile prLicenseProfile)
        {
            _createEnterpriseAdminPanel.LicenseProfile = prLicenseProfile;

            return true;
        }

        public bool SetLicenseState(int prLicenseState)
        {
            _createEnterpriseAdminPanel.LicenseState = prLicenseState;

            return true;
        }
    }
}
