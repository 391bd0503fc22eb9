//
//  CreateDatabaseController
//
using System;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Forms;
using CydaNia.Configuration.Installation.Panels;
using CydaNia.Data.AdminTypes;
using CydaNia.Diagnostics;
using CydaNia.PolicyServer.Installation.Controls.Panels.Controllers;
using CydaNia.PolicyServer.Installation.InstallProcess;

namespace CydaNia.Configuration.Installation.Controls.Panels.Controllers
{
    /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
    public class CreateDatabaseController : BasePanelController
    {
        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public CreateDatabaseController(ControlCollection parentControl, string name)
            : base(parentControl)
        {
            // With this constructor no install controller is stored, so
            // `_policyServerInstallController` stays null. `ValidateDatabaseLogon` then skips the
            // SQL Express password check and passes null for both admin user names.
            SetupPanel(createDatabaseLogonPanel, name, null);
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public CreateDatabaseController(PolicyServerInstallController psInstallController, ControlCollection parentControl, string name)
            : base(parentControl)
        {
            // The install controller supplies two things used during validation. It decides
            // whether the SQL Express password check runs. It also provides the admin user names
            // handed to `ValidateLogonData`.
            _policyServerInstallController = psInstallController;

            SetupPanel(createDatabaseLogonPanel, name, null);
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public string UserName
        {
            // Stays null until a validation succeeds. Afterwards it holds the panel's user name
            // from the latest successful validation.
            get { return userName; }
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public string Password
        {
            // Filled at the same moment as `UserName`, and only when the logon data passes
            // validation.
            get { return password; }
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public override void GoForward()
        {
            // Moving forward or back both just redisplay the single logon panel this controller
            // owns.
            createDatabaseLogonPanel.DisplayPanel();
        }

        /// <include file='CydaNia.Configuration.Installation.Controls.Panels.Controllers.Doc.xml' path='*'/>
        public override void GoBack()
        {
            createDatabaseLogonPanel.DisplayPanel();
        }

        /// <summary>
        /// Raise the Continue event.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">Arguments</param>
        protected override void panel_Continue(object sender, EventArgs args)
        {
            // When validation fails, Continue is not raised and the user stays on the logon panel.
            if (ValidateDatabaseLogon())
                RaiseContinue(args);
        }

        private bool ValidateDatabaseLogon()
        {
            var isValid = false;

            // The null-conditional access followed by `== true` makes a missing controller behave
            // like "no SQL Express install", so the block is skipped.
            if (_policyServerInstallController?.DatabaseAdminLogonController.InstallSqlExpress == true)
            {
                // Validate the sa password and display a warning message
                var passwordPolicyCheckProcess = new PasswordPolicyCheckProcess(createDatabaseLogonPanel.Password);
                // The wait form runs the password policy check with the parent's form as owner.
                // `using var` disposes it at the end of this if block.
                using var monitoredProcessWaitForm = new MonitoredProcessWaitForm(parentControl.Owner.FindForm(), passwordPolicyCheckProcess);
                // Any dialog result other than OK counts as a failed check. The process's message
                // and last exception are then passed on to be shown and logged.
                if (monitoredProcessWaitForm.ShowDialog() != DialogResult.OK)
                {
                    ProcessException(passwordPolicyCheckProcess.PasswordErrorMessage, passwordPolicyCheckProcess.LastException);
                }
            }

            // The second name comes from `LogDatabaseLogonController` when a separate log database
            // is used. Otherwise it comes from `DatabaseAdminLogonController.LogAdminLogon`. Both
            // names are null when there is no install controller.
            if (createDatabaseLogonPanel.ValidateLogonData(
                _policyServerInstallController?.DatabaseAdminLogonController.DbAdminLogon.UserName,
                _policyServerInstallController?.DatabaseAdminLogonController.UseDifferentLogDb == true ?
                    _policyServerInstallController.LogDatabaseLogonController.LogAdminLogon.UserName
                    : _policyServerInstallController?.DatabaseAdminLogonController.LogAdminLogon.UserName
                ))
            {
                // The credentials are copied only on success, so `UserName` and `Password` never
                // reflect rejected input.
                userName = createDatabaseLogonPanel.UserName;
                password = createDatabaseLogonPanel.Password;
                isValid = true;
            }

            return isValid;
        }

        private void ProcessException(string lastMsg, Exception exception)
        {
            // `as` gives null for a null exception or any other exception type. In that case no
            // dialog is shown, only the log entry.
            var pse = exception as PolicyServerException;

            if (pse != null)
            {
                // Only the six SA password status codes listed below show a modal error using the
                // exception's own message. Every other code falls through without a dialog.
                switch (pse.PsException)
                {
                    case PsStatusCode.PsSaveToDbFailSaPasswordPolicy:
                    case PsStatusCode.PsSaveToDbFailSaPasswordLength:
                    case PsStatusCode.PsSaveToDbFailSaPasswordChar:
                    case PsStatusCode.PsSaveToDbFailSaPasswordCharOrder:
                    case PsStatusCode.PsSaveToDbFailSaPasswordUsername:
                    case PsStatusCode.PsSaveToDbFailSaPasswordHistory:
                        MessageBox.Show(parentControl.Owner, pse.Message, NonBrandedResources.AnError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    default:
                        break;
                }
            }
            // Logging runs in every case, whether or not a dialog was shown, and records both the
            // exception and the process message.
            Logging.Post(TraceCategory.Configuration, exception, TraceMessage.DEBUG_PSCONFIGURATIONINSTALLER_SERVICESAVEERRORDETAIL, lastMsg);
        }

        /// <summary>
        /// The field initializer creates the panel before either constructor body runs, so
        /// `SetupPanel` always receives an existing instance.
        /// </summary>
        private readonly CreateDatabaseLogonPanel createDatabaseLogonPanel = new CreateDatabaseLogonPanel();

        private string userName;

        private string password;

        private readonly PolicyServerInstallController _policyServerInstallController;
    }
}
