using System.Windows.Forms;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Data.AdminTypes;

namespace CydaNia.Configuration.Installation.Controls.Panels
{
    /// <summary>
    /// The SQL Server administrator logon for a new install: a server of the user's, or SQL Server Express
    /// installed here (then only the new sa password is asked); the log database on the same server or another.
    /// </summary>
    public class DatabaseAdminLogonPanel : SqlLogonPanel
    {
        internal readonly CheckBox SqlExpress = new CheckBox { Text = NonBrandedResources.LabelInstallSqlExpress };
        internal readonly CheckBox DifferentLogServer = new CheckBox { Text = NonBrandedResources.LabelDifferentLogServer };

        public DatabaseAdminLogonPanel()
            : base(NonBrandedResources.DatabaseAdminLogonTitle, NonBrandedResources.LabelSqlServerAdministrator)
        {
            AddRow(SqlExpress);
            AddRow(DifferentLogServer);
        }

        public bool UseSqlExpress
        {
            get { return SqlExpress.Checked; }
        }

        public bool UseDifferentLogDbServer
        {
            // With SQL Express the log database stays on the same server, whatever the checkbox
            // says.
            get { return !UseSqlExpress && DifferentLogServer.Checked; }
        }

        public SqlServerLogon CydaNiaDbLogon
        {
            get { return Logon(0); }
        }

        public SqlServerLogon CydaNiaLogLogon
        {
            // Null when the log database is on another server, so its logon must come from
            // elsewhere.
            get { return UseDifferentLogDbServer ? null : Logon(0); }
        }

        public override bool ValidateLogonData()
        {
            // For SQL Express only the password boxes must be filled; the server and login may be
            // empty.
            return UseSqlExpress ? Filled(Passwords) : base.ValidateLogonData();
        }

        public void DisableSQLExpress()
        {
            // Unchecked before it is disabled, so UseSqlExpress reads false afterwards.
            SqlExpress.Checked = false;
            SqlExpress.Enabled = false;
        }
    }
}
