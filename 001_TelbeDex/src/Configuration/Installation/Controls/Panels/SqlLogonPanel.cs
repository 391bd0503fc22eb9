/*
 * Builds a heading and a server, login and password box for each database name given, keeping the
 * boxes in three parallel arrays. Logon turns one group back into a SqlServerLogon.
 */
using System.Linq;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Data.AdminTypes;

namespace CydaNia.Configuration.Installation.Controls.Panels
{
    /// <summary>
    /// SQL Server logons, one group (server, login, password) per database named.
    /// </summary>
    public class SqlLogonPanel : BasePanel
    {
        /// <summary>
        /// Element i of each array belongs to the i-th database name, and all three have the same
        /// length.
        /// </summary>
        internal readonly TextBox[] Servers, Logins, Passwords;

        public SqlLogonPanel(string title, params string[] databases)
            : base(title)
        {
            Servers = new TextBox[databases.Length];
            Logins = new TextBox[databases.Length];
            Passwords = new TextBox[databases.Length];
            for (int i = 0; i < databases.Length; i++)
            {
                AddRow(new Label { Text = databases[i] });
                Servers[i] = AddTextBox(NonBrandedResources.LabelServer);
                Logins[i] = AddTextBox(NonBrandedResources.LabelLogin);
                Passwords[i] = AddTextBox(NonBrandedResources.LabelPassword, true);
            }
        }

        public SqlServerLogon Logon(int database)
        {
            // An index outside 0 to the database count minus 1 throws; the texts are passed as
            // typed, untrimmed.
            return new SqlServerLogon(Servers[database].Text, Logins[database].Text, Passwords[database].Text);
        }

        public virtual bool ValidateLogonData()
        {
            // Checks all servers, then logins, then passwords; the first empty box shows the
            // warning and gives false.
            return Filled(Servers.Concat(Logins).Concat(Passwords).ToArray());
        }
    }
}
