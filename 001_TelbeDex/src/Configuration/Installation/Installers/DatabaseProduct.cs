/*
 * Decides whether a database is freshly installed or upgraded, and hands back the matching install
 * process object. The constructor parses the installed version text once and fixes the
 * installation type: text that yields no Version means Install, and anything that parses means
 * Upgrade. GetDbInstallProcess then routes by database name to the primary or the log factory,
 * where the type picks the concrete process class. Database names other than the two recognised
 * ones, and an upgrade of the log database, give null.
 */
using System;
using CydaNia.Configuration.Installation.InstallProcess;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Diagnostics;
using CydaNia.PolicyServer.Installation.Controls.Panels.Controllers;
using CydaNia.PolicyServer.Installation.InstallProcess;
using CydaNia.PS.InstallProcess.Database;

namespace CydaNia.Configuration.Installation.Installers
{
    public class DatabaseProduct
    {
        readonly string databaseName;
        /// <summary>
        /// Admin logon used for the primary database only; the log database path takes logAdmin
        /// from the caller instead.
        /// </summary>
        readonly SqlServerLogon adminLogon;
        
        /// <summary>
        /// 1. install -- install database on pristine environment
        /// 2. upgrade -- there is an existing Policy Server database that can be upgraded
        /// </summary>
        InstallationType type;
        /// <summary>
        /// The raw text is kept because the update process and the error message receive it, not
        /// the parsed Version.
        /// </summary>
        readonly string installedVersionText;
        /// <summary>
        /// Stays null when the text is null, empty or malformed, and a null value is what selects
        /// Install.
        /// </summary>
        Version installedVersion;

        public DatabaseProduct(string databaseName, SqlServerLogon adminLogon, string installedVersionText)
        {
            this.databaseName = databaseName;
            this.adminLogon = adminLogon;
            this.installedVersionText = installedVersionText;

            // Runs in the constructor so that type is set before InstallationType or
            // GetDbInstallProcess reads it.
            SetInstallationComponents(installedVersionText);
        }

        /// <summary>
        /// Get full Database Installation Type.
        /// </summary>
        public InstallationType InstallationType { get { return type; }}

        /// <summary>
        /// Get full Database Installation Admin Logon.
        /// </summary>
        public SqlServerLogon AdminLogon { get { return adminLogon; }}

        public string DatabaseName { get { return databaseName; }}

        /// <summary>
        /// Gets the Database Install process to be used during this product install/upgrade process.
        /// </summary>
        public IDatabaseInstallProcess GetDbInstallProcess(SqlServerLogon logon, SqlServerLogon logAdmin, SqlServerLogon logUser, IInstallController policyServerInstallController = null)
        {
            // Only the primary upgrade path passes the controller on, so leaving it at its null
            // default matters only there.
            return GetInstallProcess(databaseName, type, adminLogon, logon, logAdmin, logUser, installedVersionText, policyServerInstallController);
        }

        void SetInstallationComponents(string installedVersionText)
        {
            // new Version throws on null, empty or one-part text such as "7", and the catch-all
            // swallows that and leaves installedVersion null; "5.0.1" parses and leads to Upgrade.
            try
            {
                installedVersion = new Version(installedVersionText);
            }
            catch{}
            
            // GetDatabaseInstallationType also assigns type itself, so the field is set either
            // way.
            type = GetDatabaseInstallationType(installedVersion);
        }

        /// <summary>
        /// Answers the question "Is this an upgrade or a Install?"
        /// </summary>
        InstallationType GetDatabaseInstallationType(Version installedVersion)
        {
            if (installedVersion == null)
            {
                type = InstallationType.Install;
            }
            else
            {
                type = InstallationType.Upgrade;
            }

            return type;
        }

        IDatabaseInstallProcess GetInstallProcess(string databaseName, InstallationType type,
                                                     SqlServerLogon adminLogon, SqlServerLogon logon, SqlServerLogon logAdmin, SqlServerLogon logUser,
                                                     string installedVersionText, IInstallController policyServerInstallController)
        {
            IDatabaseInstallProcess dbInstallProcess = null;

            // Exact, case-sensitive match; any other database name leaves dbInstallProcess null.
            if (databaseName == "CydaNiaDB")
            {
                dbInstallProcess = GetPrimaryDatabaseInstallProcess(type, adminLogon, logon, logAdmin, logUser, installedVersionText, policyServerInstallController);
            }
            else if (databaseName == "CydaNiaLog")
            {
                // The log process gets logAdmin and logUser as its admin and logon; adminLogon and
                // logon are not used on this path.
                dbInstallProcess = GetLogDatabaseInstallProcess(type, logAdmin, logUser, installedVersionText);
            }
            return dbInstallProcess;
        }

        DatabaseInstallProcess GetPrimaryDatabaseInstallProcess(InstallationType type, SqlServerLogon adminLogon, SqlServerLogon logon, SqlServerLogon logAdmin, SqlServerLogon logUser, string installedVersionText, IInstallController policyServerInstallController)
        {
            DatabaseInstallProcess installProcess;

            // The default branch is only reached if type holds a value other than Install or
            // Upgrade, which GetDatabaseInstallationType never assigns.
            switch (type)
            {
                case InstallationType.Install:
                    installProcess = new PrimaryDatabaseInstallProcess(adminLogon, logon, "CydaNiaDB");
                    break;
                case InstallationType.Upgrade:
                    // Upgrading the primary database also takes the log logons, the log database
                    // name and the installed version text.
                    installProcess = new PrimaryDatabaseUpdateProcess(adminLogon, logon, "CydaNiaDB", logAdmin, logUser, "CydaNiaLog", installedVersionText, policyServerInstallController);
                    break;
                default:
                    throw new PolicyServerException(PSException.GetInstalledVersionInfoFailed, installedVersionText, "Example Vendor");
            }

            return installProcess;
        }

        IDatabaseInstallProcess GetLogDatabaseInstallProcess(InstallationType type, SqlServerLogon adminLogon, SqlServerLogon logon, string installedVersionText)
        {
            IDatabaseInstallProcess installProcess;

            switch (type)
            {
                case InstallationType.Install:
                    installProcess = new LogDatabaseInstallProcess(adminLogon, logon, "CydaNiaLog");
                    break;
                case InstallationType.Upgrade:
                    // There is no log upgrade process, so GetDbInstallProcess returns null here
                    // and callers must handle that.
                    installProcess = null;
                    break;
                default:
                    throw new PolicyServerException(PSException.GetInstalledVersionInfoFailed, installedVersionText, "Example Vendor");
            }

            return installProcess;
        }
    }
}
