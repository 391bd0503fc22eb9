/*
 * Creates the primary database from scratch and fills it, removing the new database again if any
 * step fails. Run connects to master, creates the database, its user and that user's role, and
 * only then connects to the new database. There it runs the schema scripts, inserts policies and
 * attribute rows, loads reports and stamps the version. Its report, HMAC and database helpers are
 * protected so that the update process derived from this class can reuse them.
 */
using System;
using CydaNia.Configuration.Installation.InstallProcess;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.Enterprise;
using CydaNia.Data.AdminTypes.Report;
using CydaNia.Data.AdminTypes.Attribute;
using CydaNia.Data.ClientTypes.Attribute;
using CydaNia.Diagnostics;
using CydaNia.PS.Database.Install;
using CydaNia.PS.Database.Upgrade;
using System.Reflection;
using System.Text;

namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    /// <summary>
    /// The connections masterDatabase and installedDatabase, and the fields statusQueue,
    /// databaseName, waitMessage and waitTime come from DatabaseInstallProcess.
    /// </summary>
    public class PrimaryDatabaseInstallProcess : DatabaseInstallProcess
    {
        /// <summary>
        /// These are matched as substrings of the embedded resource names, so more than one
        /// resource can match each.
        /// </summary>
        private const String MobileDeviceListResourceName = "MobileDeviceList.xml";
        private const String MobileDeviceSoftwareResourceName = "MobileDeviceSoftware.xml";
        /// <summary>
        /// The credentials for the account that is created inside the new database and given the
        /// db_ddladmin role.
        /// </summary>
        private readonly SqlServerLogon primaryDatabaseLogon;

        public PrimaryDatabaseInstallProcess(SqlServerLogon adminLogon, SqlServerLogon primaryDatabaseLogon, string databaseName)
            : base(adminLogon, databaseName)
        {
            this.primaryDatabaseLogon = primaryDatabaseLogon;
            waitMessage = NonBrandedResources.PrimaryDbInstallation;
            waitTime = 75;
        }

        /// <summary>
        /// The master connection is opened before the try block, so if it fails nothing is created
        /// and nothing is dropped.
        /// </summary>
        public override void Run(MonitoredProcessStatusQueue processStatusQueue)
        {
            masterDatabase.ConnectToDatabase();

            try
            {
                statusQueue = processStatusQueue;
                OnProcessStatus(TraceMessage.PRIMARY_DATABASE_INSTALLATION, databaseName);

                // The database has to exist before its user is created and before
                // installedDatabase can connect to it.
                CreateDatabase();

                CreateUser(databaseName, primaryDatabaseLogon.UserName, primaryDatabaseLogon.Password);
                CreateRoleMembership(databaseName, primaryDatabaseLogon.UserName, "db_ddladmin");

                // Everything after this point runs on the new database, and the scripts have to
                // build the schema before the data inserts.
                installedDatabase.ConnectToDatabase();
                ProcessScripts("CydaNiaDB");
                InsertStandardData();
                LoadPolicyServerReports();
                // The version is stamped last, so a database that got this far has completed every
                // step above.
                UpdateDatabaseVersion(installedDatabase);

                OnProcessStatus(TraceMessage.PRIMARY_DATABASE_INSTALLED, databaseName);

                installedDatabase.DisconnectFromDatabase();
            }
            catch (Exception ex)
            {
                OnProcessStatus(TraceMessage.DATABASE_ERROR, ex.Message);
                // The connection to the new database is closed before the drop, because an open
                // session on it would get in the way of DropDatabase.
                installedDatabase.DisconnectFromDatabase();

                try
                {
                    // A failed drop is only reported; the throw below still rethrows the first
                    // error, not this one.
                    DropDatabase();
                }
                catch (Exception ex2)
                {
                    OnProcessStatus(TraceMessage.DROP_DATABASE_ERROR, ex2.Message);
                }
                
                throw;
            }
            finally
            {
                // The master connection is always closed, whether the install succeeded or failed.
                masterDatabase.DisconnectFromDatabase();
            }
        }

        /// <summary>
        /// Both resource sets are checked before anything is written, so a missing set throws
        /// without touching the database. Software lists are then applied before device lists, and
        /// each matching resource is applied once.
        /// </summary>
        protected void LoadPDADeviceSoftware()
        {
            OnProcessStatus(TraceMessage.UPDATE_DEVICE_LIST);

            string[] swResourceName = Resource.GetResourceNamesContaining(Assembly.GetExecutingAssembly(), MobileDeviceSoftwareResourceName);

            if (swResourceName.Length == 0)
            {
                throw new PolicyServerException(PSException.InstallationFailureMobileDeviceSoftware);
            }

            string[] resList = Resource.GetResourceNamesContaining(Assembly.GetExecutingAssembly(), MobileDeviceListResourceName);

            if (resList.Length == 0)
            {
                throw new PolicyServerException(PSException.InstallationFailureMobileDeviceList);
            }

            SqlDatabase sqlDatabase = GetSqlDatabase();

            foreach (string resName in swResourceName)
            {
                sqlDatabase.UpdatePDASoftware(CydaNia.Configuration.Installation.InstallProcess.Resource.ReadText(Assembly.GetExecutingAssembly(), resName));
            }

            foreach (string resName in resList)
            {
                sqlDatabase.UpdatePDADevice(CydaNia.Configuration.Installation.InstallProcess.Resource.ReadText(Assembly.GetExecutingAssembly(), resName));
            }
        }

        /// <summary>
        /// A single override point for the SqlDatabase wrapper that this class's helpers use.
        /// </summary>
        protected virtual internal SqlDatabase GetSqlDatabase()
        {
            return new SqlDatabase(installedDatabase);
        }

        /// <summary>
        /// Disables every report that GetReports returns for the filter and then inserts the full
        /// built-in report set.
        /// </summary>
        protected void LoadPolicyServerReports()
        {
            OnProcessStatus(TraceMessage.LoadPolicyReports);

            var reportDataProcessor = new CydaNia.Data.DataProcessor.Report.ReportDataProcessor(installedDatabase);

            foreach (var report in reportDataProcessor.GetReports(new ReportQueryFilter(50)))
            {
                reportDataProcessor.DisableReport(report.Index);
            }

            var reportDataAccess = new CydaNia.Data.Access.Report.ReportDataAccess(installedDatabase);

            reportDataAccess.InsertAllKnownReports();
        }

        protected void PopulatePolicyValueHmacs(string currentVersionText)
        {
            var currentVersion = new Version(currentVersionText);
            var upgradeVersion = new Version("3.1.0.0");

            // This scenario preceded Instant Notifications in version 3.1.0.0
            bool previousToInstantNotifications = (currentVersion < upgradeVersion);

            if (previousToInstantNotifications)
            {
                GetSqlDatabase().PopulatePolicyValueHmacs(currentVersionText);
            }
        }

        /// <summary>
        /// Policies are installed before attribute rows; both run on the new database.
        /// </summary>
        private void InsertStandardData()
        {
            PolicyInstaller policyInstaller = new PolicyInstaller(this.installedDatabase);

            policyInstaller.InstallPolicies();
            InsertAttributeData();
        }

        /// <summary>
        /// Builds one batch with an INSERT for every AttributeId enum value and runs it as a single
        /// command. An enum with 12 values gives 12 rows, each with empty name fields and the
        /// enum's integer as its id.
        /// </summary>
        private void InsertAttributeData()
        {
            StringBuilder insertCommands = new StringBuilder();

            foreach (AttributeId attributeId in Enum.GetValues(typeof(AttributeId)))
            {
                PSAttribute attribute = new PSAttribute(attributeId, null);

                insertCommands.Append(
                    "INSERT INTO Attributes (AttributeName, AttributeId, AttributeIdSubstitution, ModTimeStamp)\r\n" +
                    "                                          VALUES ('', " + ((int)attributeId).ToString() + ", '', GetUtcDate());" + Environment.NewLine);
            }

            installedDatabase.ExecuteCommand(insertCommands.ToString());
        }
    }
}
