/*
 * Takes administrator logons for the primary database (row 0) and the log database (row 1) of an
 * installed server and runs the database check on both. Only when the check passes does it keep
 * the logons and the installed version text read from each database. These properties stay null
 * until a Continue succeeds, and a failed Continue leaves the values from an earlier success in
 * place.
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
    /// The administrator logons of the installed databases, for an upgrade: each is checked (administrator,
    /// database version) on its server before setup goes on.
    /// </summary>
    public sealed class RestoreUpgradeDatabaseAdminLoginController : BasePanelController
    {
        private readonly SqlLogonPanel _logonPanel = new SqlLogonPanel(NonBrandedResources.RestoreUpgradeTitle,
            NonBrandedResources.LabelPrimaryDatabase, NonBrandedResources.LabelLogDatabase);

        public RestoreUpgradeDatabaseAdminLoginController(Control.ControlCollection parentControl, string name)
            : base(parentControl)
        {
            SetupPanel(_logonPanel, name);
        }

        public SqlServerLogon DbAdminLogon { get; private set; }

        public SqlServerLogon LogAdminLogon { get; private set; }

        public string DbInstalledVersionText { get; private set; }

        public string LogInstalledVersionText { get; private set; }

        protected override void panel_Continue(object sender, EventArgs args)
        {
            // The check is created before validation so that its version texts can be read after
            // RunCheck. It is the plain DatabaseCheckProcess, so unlike the restore-or-upgrade
            // check it does not let a logon without administrative privileges pass.
            var check = new DatabaseCheckProcess(_logonPanel.Logon(0), _logonPanel.Logon(1));
            if (_logonPanel.ValidateLogonData() && RunCheck(check, NonBrandedResources.DatabaseCheckFailed))
            {
                DbAdminLogon = _logonPanel.Logon(0);
                LogAdminLogon = _logonPanel.Logon(1);
                DbInstalledVersionText = check.PrimaryDatabaseInstalledVersionText;
                LogInstalledVersionText = check.LogDatabaseInstalledVersionText;
                RaiseContinue(args);
            }
        }
    }
}
