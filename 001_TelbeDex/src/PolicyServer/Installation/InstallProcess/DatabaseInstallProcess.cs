/*
 * Base for processes that install one database with an administrator's logon. It builds two
 * SQLDatabase objects with the same credentials. The one on master creates or drops the database
 * and adds users and role memberships; the one on the named database runs the embedded schema
 * scripts and records the version. ProcessScripts works on the named database, so CreateDatabase
 * must have made it first. A derived Run sets statusQueue so that progress reaches the caller.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;
using CydaNia.Configuration.Installation.InstallProcess;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Diagnostics;
using CydaNia.PS.Database;
using CydaNia.PS.Database.Upgrade;
using CydaNia.PS.InstallProcess.Database;

namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    /// <summary>
    /// Installs one database through the administrator's logon: a connection to master for the server
    /// statements and one to the installed database for its schema and data.
    /// </summary>
    public abstract class DatabaseInstallProcess : IDatabaseInstallProcess
    {
        protected readonly SQLDatabase masterDatabase;
        protected readonly SQLDatabase installedDatabase;
        protected readonly string databaseName;
        /// <summary>
        /// Null until a derived class sets it. While it is null, OnProcessStatus reports nothing,
        /// and the script runner receives the null as it is.
        /// </summary>
        protected MonitoredProcessStatusQueue statusQueue;
        protected string waitMessage;
        protected int waitTime;

        protected DatabaseInstallProcess(SqlServerLogon adminLogon, string databaseName)
        {
            this.databaseName = databaseName;
            masterDatabase = new SQLDatabase("master", adminLogon.UserName, adminLogon.Password, adminLogon.Server, false);
            installedDatabase = new SQLDatabase(databaseName, adminLogon.UserName, adminLogon.Password, adminLogon.Server, false);
        }

        public int WaitTime { get { return waitTime; } }

        public string WaitMessage { get { return waitMessage; } }

        public abstract void Run(MonitoredProcessStatusQueue processStatusQueue);

        protected void OnProcessStatus(TraceMessage message, params object[] substitutions)
        {
            statusQueue?.Invoke(message, substitutions);
        }

        protected void CreateDatabase()
        {
            // Runs through master, since the database being created cannot be the one the
            // connection is on.
            DatabaseProcess.CreateDatabase(masterDatabase, databaseName);
        }

        protected void DropDatabase()
        {
            DatabaseProcess.DropDatabase(masterDatabase, databaseName);
        }

        protected void CreateUser(string database, string userName, string password)
        {
            DatabaseProcess.CreateUser(masterDatabase, database, userName, password);
        }

        protected void CreateRoleMembership(string database, string userName, string role)
        {
            DatabaseProcess.CreateRoleMembership(masterDatabase, database, userName, role);
        }

        /// <summary>Runs the embedded schema scripts of a database (resources named prefix + "Schema").</summary>
        protected void ProcessScripts(string prefix)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            var runner = new DatabaseScriptRunner(installedDatabase, statusQueue, databaseName);
            // Every resource whose name contains the text is run; for example, prefix "MADB"
            // matches any name containing "MADBSchema". Scripts run in the order the names come
            // back, all through one runner that shares the status queue.
            foreach (string resourceName in Resource.GetResourceNamesContaining(assembly, prefix + "Schema"))
            {
                runner.ProcessScriptFile(Resource.ReadText(assembly, resourceName));
            }
        }

        /// <summary>Records that the database is at the current version.</summary>
        protected void UpdateDatabaseVersion(IDatabaseClass database)
        {
            // Inserts a new row on each call rather than updating an existing one, so the table
            // gains a row every time a version is recorded. GetUTCDate stamps the row with the
            // server's UTC time. The version written is always the upgrade factory's current
            // version, whichever database object is passed.
            database.ExecuteCommand("INSERT INTO DatabaseVersion (DatabaseVersion, ModTimestamp) VALUES (@Version, GetUTCDate())",
                new List<DbParameter> { database.GetDbParameter("@Version", MAParameterDataType.String, DatabaseUpgradeFactory.CURRENT_VERSION.ToString()) });
        }
    }
}
