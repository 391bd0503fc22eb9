using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Data;
using CydaNia.Data.AdminTypes;
using CydaNia.Diagnostics;

namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    /// <summary>
    /// Checks the logons of an installed Policy Server as DatabaseCheckProcess does, except that a logon
    /// without administrative privileges passes: then CanDoBackup is false, and setup asks for an administrator.
    /// </summary>
    public class DatabaseCheckProcessForRestoreOrUpgrade : DatabaseCheckProcess
    {
        public DatabaseCheckProcessForRestoreOrUpgrade(SqlServerLogon madbLogon, SqlServerLogon malogLogon)
            : base(madbLogon, malogLogon)
        {
        }

        /// <summary>Both logons may back up (and upgrade) their databases.</summary>
        public bool CanDoBackup { get; private set; } = true;

        /// <summary>
        /// Returns the database's version text, or NotInstalled when the database is missing. The
        /// connection is closed even when a check throws.
        /// </summary>
        internal override string CheckDatabase(SqlServerLogon logon, string databaseName)
        {
            IDatabaseClass dbClass = GetDatabaseClass(logon);
            string versionText = NonBrandedResources.NotInstalled;
            try
            {
                dbClass.ConnectToDatabase();
                CheckServerVersion(dbClass);
                try
                {
                    // A refused privilege check only clears CanDoBackup, and the remaining checks
                    // still run. Nothing sets it back to true, so one refused logon keeps it false
                    // for the other.
                    CheckAdminPrivileges(dbClass, logon);
                }
                catch (PolicyServerException)
                {
                    CanDoBackup = false;
                }
                if (CheckDatabaseExists(dbClass, databaseName))
                {
                    versionText = GetDatabaseVersionText(dbClass, databaseName);
                }
                // This also runs for a missing database, with NotInstalled as its version text.
                CheckDatabaseVersion(dbClass, databaseName, versionText);
            }
            finally
            {
                dbClass.DisconnectFromDatabase();
            }
            return versionText;
        }
    }
}
