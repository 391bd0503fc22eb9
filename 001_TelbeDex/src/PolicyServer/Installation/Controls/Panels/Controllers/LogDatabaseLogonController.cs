/*
 * Asks for an administrator logon on the log database's server alone and checks it before setup
 * goes on. The check is built with a null primary logon, so only the log database side is
 * examined. Once it passes, the logon and the installed version text that the check found are kept
 * for later screens.
 */
using System;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Data.AdminTypes;
using CydaNia.PolicyServer.Installation.InstallProcess;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// The administrator logon of the server chosen for the log database, checked before setup goes on.
    /// </summary>
    public sealed class LogDatabaseLogonController : BasePanelController
    {
        private readonly SqlLogonPanel _logonPanel = new SqlLogonPanel(NonBrandedResources.LogDatabaseLogonTitle,
            NonBrandedResources.LabelLogDatabase);

        public LogDatabaseLogonController(Control.ControlCollection parentControl, string name)
            : base(parentControl)
        {
            SetupPanel(_logonPanel, name);
        }

        public SqlServerLogon LogAdminLogon { get; private set; }

        public string LogInstalledVersionText { get; private set; }

        protected override void panel_Continue(object sender, EventArgs args)
        {
            // The check object is created before validation so that its version text can be read
            // once RunCheck has run it.
            var check = new DatabaseCheckProcess(null, _logonPanel.Logon(0));
            if (_logonPanel.ValidateLogonData() && RunCheck(check, NonBrandedResources.DatabaseCheckFailed))
            {
                LogAdminLogon = _logonPanel.Logon(0);
                LogInstalledVersionText = check.LogDatabaseInstalledVersionText;
                RaiseContinue(args);
            }
        }
    }
}
