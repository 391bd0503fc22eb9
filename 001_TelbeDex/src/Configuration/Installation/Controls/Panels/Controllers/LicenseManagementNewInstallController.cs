//
//  LicenseManagementNewInstallController
//
using System;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Panels;
using CydaNia.Data.AdminTypes.License.PrLicensingModule;
using CydaNia.Diagnostics;

namespace CydaNia.Configuration.Installation.Controls.Panels.Controllers
{
    /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
    public sealed class LicenseManagementNewInstallController : BasePanelController
    {
        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public LicenseManagementNewInstallController(ControlCollection parentControl, string name)
            : base(parentControl)
        {
            // The panel is created here rather than inline because the field is readonly and has
            // no initializer. It must exist before `SetupPanel` registers it.
            _licenseManagementNewInstallPanel = new LicenseManagementNewInstallPanel();
            SetupPanel(_licenseManagementNewInstallPanel, name, null);
            // Starting at false means `GoBack` redisplays the panel until a master-installer
            // validation succeeds.
            ValidateRetForMasterInstaller = false;
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public bool ValidateRetForMasterInstaller
        {
            get;
            set;
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public void SetActiveCode(String activeCode)
        {
            _licenseManagementNewInstallPanel.SetActiveCode(activeCode);
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public void MasterInstaller(bool flag)
        {
            // This flag decides whether `ValidateLicense` records its result in
            // `ValidateRetForMasterInstaller`.
            _licenseManagementNewInstallPanel.IsMasterInstaller = flag;
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public bool UseTrialLicense
        {
            get
            {
                // This and the following license properties read straight from the panel on each
                // access. They reflect whatever the panel currently holds.
                return _licenseManagementNewInstallPanel.UseTrialLicense;
            }
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public PrLicenseInfo PrLicense
        {
            get 
            {
                return _licenseManagementNewInstallPanel.PrLicense; 
            }
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public PrLicenseProfile PrProfile
        {
            get
            {
                return _licenseManagementNewInstallPanel.PrProfile;
            }
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public int PrState
        {
            get
            {
                return _licenseManagementNewInstallPanel.PrState;
            }
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public override void GoForward()
        {
            _licenseManagementNewInstallPanel.DisplayPanel();
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public override void GoBack()
        {
            // After a successful master-installer validation, going back triggers the panel's own
            // back button. Otherwise the panel is only redisplayed.
            if(ValidateRetForMasterInstaller)
                _licenseManagementNewInstallPanel.ClickBackButton();
            else
                _licenseManagementNewInstallPanel.DisplayPanel();
        }

        /// <summary>
        /// Raise the Continue event.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">Arguments</param>
        protected override void panel_Continue(object sender, EventArgs args)
        {
            // Continue is raised only when the activation code validates. On failure the user
            // stays on this panel.
            if(ValidateLicense())
                RaiseContinue(args);
        }

        private bool ValidateLicense()
        {
            Logging.Debug("ValidateLicense() in, " +
                "IsMasterInstaller=" + string.Format("{0}", _licenseManagementNewInstallPanel.IsMasterInstaller));
                                        
            // The panel does the actual activation code check. This method only logs and records
            // its result.
            bool isValid = _licenseManagementNewInstallPanel.ValidateActivationCode();
                       
            // The result is recorded only in master installer mode; otherwise the property keeps
            // its previous value. For example, a master validation returning true sets it to true.
            // A later master validation returning false sets it back to false, and `GoBack` then
            // only redisplays the panel.
            if (_licenseManagementNewInstallPanel.IsMasterInstaller)
            {
                ValidateRetForMasterInstaller = isValid;
            }
            // The log lines before and after make the flag's change visible when tracing
            // navigation problems.
            Logging.Debug("ValidateLicense() out, " +
                "isValid=" + string.Format("{0}", isValid) +
                ", ValidateRetForMasterInstaller=" + string.Format("{0}", ValidateRetForMasterInstaller));
            return isValid;
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public void ValidateForMasterInstaller()
        {
            // This is the same path as `panel_Continue`, but with no UI event behind it, so null
            // event arguments are passed to `RaiseContinue`.
            if (ValidateLicense())
                RaiseContinue(null);
        }

        private readonly LicenseManagementNewInstallPanel _licenseManagementNewInstallPanel;
    }
}
