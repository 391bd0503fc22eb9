/*
 * Collects the Windows account the service will run under and, for an upgrade, reads the database
 * connection strings that the installed Windows service stored in the registry. Continue stops
 * when the panel gives no logon. A Service-type logon must also pass the directory check, while
 * other types go on unchecked. DbLogon and LogDbLogon read the registry on each access and are
 * null when the key or the value is absent.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Configuration.Installation.Installers.Processes;
using CydaNia.Configuration.Installation.Panels;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// The service account. A domain account goes on only when the directory accepts it.
    /// On an upgrade it also gives the database logons the installed Windows service uses, if it keeps them.
    /// </summary>
    public sealed class ServiceLogonController : BasePanelController
    {
        private const string InstalledServiceKey = @"SOFTWARE\AlmeZo, Inc.\PolicyServer Windows Service";

        private readonly ServiceLogonPanel _serviceLogonPanel = new ServiceLogonPanel();

        public ServiceLogonController(Control.ControlCollection parentControl, string name)
            : base(parentControl)
        {
            SetupPanel(_serviceLogonPanel, name);
        }

        public WindowsCredentials ServiceLogon { get; private set; }

        public SqlServerLogon DbLogon
        {
            get { return InstalledLogon("DbConnectionString"); }
        }

        public SqlServerLogon LogDbLogon
        {
            get { return InstalledLogon("LogConnectionString"); }
        }

        protected override void panel_Continue(object sender, EventArgs args)
        {
            var logon = _serviceLogonPanel.ServiceLogon;
            // && binds tighter than ||, so this reads: stop if there is no logon, or if it is a
            // Service logon that fails the check. The check is never run for a null logon.
            if (logon == null || logon.Type == WindowsLogonType.Service &&
                !RunCheck(new CheckServiceLogonProcess(logon), NonBrandedResources.ServiceLogonCheckFailed))
            {
                return;
            }
            ServiceLogon = logon;
            RaiseContinue(args);
        }

        private static SqlServerLogon InstalledLogon(string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(InstalledServiceKey))
            {
                var connectionString = key?.GetValue(valueName) as string;
                // A value that is not a string is treated like a missing one.
                return connectionString == null ? null : new SqlServerLogon(connectionString);
            }
        }
    }
}
