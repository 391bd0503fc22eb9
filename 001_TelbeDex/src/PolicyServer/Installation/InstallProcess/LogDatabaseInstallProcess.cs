/*
 * Creates the log database and fills its lookup tables. Run connects to master, creates the
 * database through the base class, connects to the new database, runs the "CydaNiaLog" scripts,
 * creates a user for the log logon with db_ddladmin membership, inserts one lookup row per audit
 * category, message and severity enum value, and records the database version. Both connections
 * are closed in a finally block. The order matters: the database must exist before it is connected
 * to, and the scripts must create the tables before users and rows are added.
 */
using System.Collections.Generic;
using System.Data.Common;
using CydaNia.Configuration.Installation.InstallProcess;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;
using CydaNia.Diagnostics;
using CydaNia.Data.ClientTypes.Audit;
using System;

namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    public class LogDatabaseInstallProcess : DatabaseInstallProcess
    {
        private SqlServerLogon logLogon;

        public LogDatabaseInstallProcess(SqlServerLogon adminLogon, SqlServerLogon logLogon, string databaseName)
            : base(adminLogon, databaseName)
        {
            this.logLogon = logLogon;
            this.waitMessage = NonBrandedResources.StatusDatabaseInstallation;
            this.waitTime = 30;
        }

        public override void Run(MonitoredProcessStatusQueue processStatusQueue)
        {
            // Master is opened before the try, so the finally block runs only once this connection
            // has succeeded.
            masterDatabase.ConnectToDatabase();
            try
            {
                // The queue is assigned before any status is reported.
                statusQueue = processStatusQueue;
                OnProcessStatus(TraceMessage.StatusLogDatabaseInstallation, this.databaseName);
                CreateDatabase();
                this.installedDatabase.ConnectToDatabase();
                ProcessScripts("CydaNiaLog");
                CreateUser(this.databaseName, logLogon.UserName, logLogon.Password);
                // db_ddladmin lets the log logon run DDL inside this database only.
                this.CreateRoleMembership(this.databaseName, logLogon.UserName, "db_ddladmin");

                // Runs after ProcessScripts, which must already have created the three lookup
                // tables.
                InsertStandardData();
                
                // The version is written last, after the schema and lookup data are in place.
                UpdateDatabaseVersion( this.installedDatabase );
                OnProcessStatus(TraceMessage.StatusDatabaseInstallationComplete, this.databaseName);
            }
            finally
            {
                masterDatabase.DisconnectFromDatabase();
                this.installedDatabase.DisconnectFromDatabase();
            }

        }

        /// <summary>
        /// Fills the category, message and severity lookups, in that order, each from its enum.
        /// </summary>
        private void InsertStandardData()
        {
            InsertCategoryRecordLookups();

            InsertMessageRecordLookups();

            InsertSeverityRecordLookups();
        }

        /// <summary>
        /// Inserts one MessageRecord row per AuditMessage value; enum members that share a numeric
        /// value produce rows with the same ID.
        /// </summary>
        private void InsertMessageRecordLookups()
        {
            List<DbParameter> parms;
            DbParameter parm;
            foreach (AuditMessage auditMessage in Enum.GetValues(typeof(AuditMessage)))
            {
                parms = new List<DbParameter>();
                parm = this.installedDatabase.GetDbParameter("@MessageID", MAParameterDataType.MAChar,
                                                             ((int)auditMessage).ToString("000000"));
                parms.Add(parm);

                parm = this.installedDatabase.GetDbParameter("@DisplayText", MAParameterDataType.MAChar, 
                    MaFormat.FormatEnum<AuditMessage>(ServerSharedResources.ResourceManager,auditMessage ));
                parms.Add(parm);

                // Values are passed as parameters, and the timestamp comes from the server's UTC
                // clock.
                this.installedDatabase.ExecuteCommand
                    ("INSERT INTO MessageRecord (MessageID, DisplayText, ModTimeStamp) " +
                     "VALUES (@MessageID, @DisplayText, GetUtcDate())", parms);
            }
        }

        /// <summary>
        /// Same pattern as the message lookup, applied to AuditCategory and the CategoryRecord
        /// table.
        /// </summary>
        private void InsertCategoryRecordLookups()
        {
            List<DbParameter> parms;
            DbParameter parm;
            foreach (AuditCategory auditCategory in Enum.GetValues(typeof(AuditCategory)))
            {
                parms = new List<DbParameter>();
                parm = this.installedDatabase.GetDbParameter("@CategoryID", MAParameterDataType.MAChar,
                                                             ((int)auditCategory).ToString("000000"));
                parms.Add(parm);

                parm = this.installedDatabase.GetDbParameter("@DisplayText", MAParameterDataType.MAChar, 
                    MaFormat.FormatEnum<AuditCategory>(ServerSharedResources.ResourceManager, auditCategory));
                parms.Add(parm);

                this.installedDatabase.ExecuteCommand
                    ("INSERT INTO CategoryRecord (CategoryID, DisplayText, ModTimeStamp) " +
                     "VALUES (@CategoryID, @DisplayText, GetUtcDate())", parms);
            }
        }

        /// <summary>
        /// Same pattern again, applied to AuditSeverity and the SeverityRecord table.
        /// </summary>
        private void InsertSeverityRecordLookups()
        {
            List<DbParameter> parms;
            DbParameter parm;
            foreach (AuditSeverity auditSeverity in Enum.GetValues(typeof(AuditSeverity)))
            {
                parms = new List<DbParameter>();
                parm = this.installedDatabase.GetDbParameter("@SeverityID", MAParameterDataType.MAChar,
                                                             ((int)auditSeverity).ToString("000000"));
                parms.Add(parm);

                parm = this.installedDatabase.GetDbParameter("@DisplayText", MAParameterDataType.MAChar, 
                    MaFormat.FormatEnum<AuditSeverity>(ServerSharedResources.ResourceManager, auditSeverity));
                parms.Add(parm);

                this.installedDatabase.ExecuteCommand
                    ("INSERT INTO SeverityRecord (SeverityID, DisplayText, ModTimeStamp) " +
                     "VALUES (@SeverityID, @DisplayText, GetUtcDate())", parms);
            }
        }
    }
}
