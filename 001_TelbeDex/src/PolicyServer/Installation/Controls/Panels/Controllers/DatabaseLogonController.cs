/*
 * Collects the application logons for the primary and log databases of an installed server and
 * lets setup go on only when both pass the restore-or-upgrade database check. The panel holds two
 * logon rows, 0 for the primary database and 1 for the log database; the default server setters
 * and the Logon(0)/Logon(1) reads all rely on that order. DbLogon and LogLogon stay null until a
 * Continue succeeds.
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
    /// The application logons of the installed databases, for an upgrade: each must reach its database.
    /// </summary>
    public sealed class DatabaseLogonController : BasePanelController
    {
        private readonly SqlLogonPanel _logonPanel = new SqlLogonPanel(NonBrandedResources.DatabaseLogonTitle,
            NonBrandedResources.LabelPrimaryDatabase, NonBrandedResources.LabelLogDatabase);

        public DatabaseLogonController(PolicyServerInstallController psInstallController, Control.ControlCollection parentControl, string name)
            : base(parentControl)
        {
            SetupPanel(_logonPanel, name);
        }

        public SqlServerLogon DbLogon { get; private set; }

        public SqlServerLogon LogLogon { get; private set; }

        public string DefaultDBServerName
        {
            set { _logonPanel.Servers[0].Text = value; }
        }

        public string DefaultLogServerName
        {
            set { _logonPanel.Servers[1].Text = value; }
        }

        protected override void panel_Continue(object sender, EventArgs args)
        {
            // Validation runs first, so the database check, which connects to both servers, is
            // skipped when the typed data is incomplete; both must pass before the logons are
            // stored.
            if (_logonPanel.ValidateLogonData() && RunCheck(new DatabaseCheckProcessForRestoreOrUpgrade(_logonPanel.Logon(0),
                _logonPanel.Logon(1)), NonBrandedResources.DatabaseCheckFailed))
            {
                DbLogon = _logonPanel.Logon(0);
                LogLogon = _logonPanel.Logon(1);
                RaiseContinue(args);
            }
        }
    }
}
