/*
 * Upgrades the primary database and the log database to version 3.0.12 in one fixed sequence, then
 * returns that version. The primary phase adds columns, default constraints, a foreign key and a
 * new table, back-fills HMAC columns for enterprise and group policy values and files, redefines
 * four views and records the version. The log phase creates new tables through a script runner and
 * copies enterprise, device, group and user rows into them from both the old log dimension tables
 * and the primary database. It then rewrites the old log facts that join to every dimension as
 * audit-log rows and drops the old tables. The enterprise mapping built first feeds the device,
 * group and user steps, and the audit step joins on the Migrated* columns those steps fill, so the
 * order of calls in Upgrade has to hold.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.Audit;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Audit;
using CydaNia.Data.ClientTypes.Device;
using CydaNia.Data.DataProcessor.Audit;
using CydaNia.Data.DataProcessor.Policy;
using CydaNia.Diagnostics;


namespace CydaNia.PS.Database.Upgrade
{
    /// <summary>
    /// Upgrade the EnterprisePolicy, EnterprisePolicyFile, GroupPolicy, GroupPolicyFile and Policy tables to 3.0.12
    /// Add the AlertRecipients table.
    /// Modify the ScheduledReports, SubmittedReports, Reports, Application, Policy, and Device tables
    /// Populate the Log database tables.
    /// </summary>
    public class DatabaseUpgradeTo_3_0_12 : IDatabaseUpgrader
	{
		/// <summary>
		/// Target of every schema change and HMAC back-fill, and the source of the enterprise,
		/// device, group and user rows copied into the log database.
		/// </summary>
		private readonly IDatabaseClass primaryDatabase;
		/// <summary>
		/// Holds both the old dimension and fact tables, which are read, and the new record and
		/// audit tables, which are written; also receives its own DatabaseVersion row.
		/// </summary>
		private readonly IDatabaseClass logDatabase;
		/// <summary>
		/// Progress sink; every step reports through it, and the audit migration also reports row
		/// counts and elapsed time.
		/// </summary>
		private readonly MonitoredProcessStatusQueue processStatusQueue;
        /// <summary>
        /// Sentinel stored as a primary index whenever a log row's name or ID has no match in the
        /// primary database or in the enterprise mapping.
        /// </summary>
        private const int INDEX_NOT_FOUND = -2;
        /// <summary>
        /// Replacement for INDEX_NOT_FOUND used only in the audit rows written by MigrateLogFacts,
        /// so a -2 read from a record table is written as -3.
        /// </summary>
        private const int AUDIT_INDEX_NOT_FOUND = -3;


		/// <summary>
		/// Only stores the three collaborators; no database work happens until Upgrade is called.
		/// </summary>
		public DatabaseUpgradeTo_3_0_12(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue)
		{
			this.primaryDatabase = primaryDatabase;
			this.logDatabase = logDatabase;
			this.processStatusQueue = processStatusQueue;
		}
		
		/// <summary>
		/// Runs every step once, with no checks for columns or constraints that already exist, so
		/// it expects a database that has not yet had this upgrade applied. Any exception from a
		/// step propagates, and the steps after it do not run.
		/// </summary>
		public Version Upgrade()
        {
			processStatusQueue.Invoke(TraceMessage.STARTING_051_UPGRADE, "3.0.12");

            // AlterApplication and AlterDevice come first; the LastSync column added by
            // AlterDevice must exist before AlterViews redefines DeviceGroupView to select it.
            AlterApplication();
            AlterDevice();
			AlterEnterprise();
			// AlterPolicy must run before AddPolicies, which writes the PolicySubType column it
			// adds, and before AlterGroupPolicyFile, which reads that column to decide whether to
			// re-encode a file.
			AlterPolicy();
			AddPolicies();
			// The two policy-value steps add the PolicyValueHmac columns that the views redefined
			// by AlterViews select.
			AlterEnterprisePolicy();
			AlterEnterprisePolicyFile();
			AlterGroupPolicy();
			AlterGroupPolicyFile();
			// AlterReports adds Reports.DoAlert, which SubmittedReportsView selects, so it also
			// has to precede AlterViews.
			AlterReports();
			AlterScheduledReports();
			AlterSubmittedReports();
			CreateAlertRecipients();
			// The primary version row is inserted here, while its ModTimestamp default is only
			// added later by UpdateDatabaseVersion, which is why AddDatabaseVersion supplies the
			// timestamp itself.
			AddDatabaseVersion();
            AlterViews();
			UpdateDatabaseVersion();

			// Sets the timeout of the log database before the log steps, which read and rewrite
			// whole tables row by row; the unit is whatever SetTimeout uses.
			logDatabase.SetTimeout(5000);
            // Create, populate, drop: the drop has to come last because population reads the old
            // dimension and fact tables that it removes.
            CreateNewLogTables();
            PopulateNewLogTables();
            DropOldLogTables();

			// The returned version is a literal and is not read back from either DatabaseVersion
			// table.
			return new Version(3, 0, 12, 0);
		}

        /// <summary>
        /// Adds a named default of the current UTC time to Application.ModTimeStamp; the default
        /// applies only to rows inserted later and leaves existing rows unchanged.
        /// </summary>
        private void AlterApplication()
        {
            processStatusQueue.Invoke(TraceMessage.PROCESSING_013);
            primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaDb.dbo.Application ADD CONSTRAINT df_Application_ModTimestamp DEFAULT (GetUTCDate()) for ModTimeStamp");
        }

        /// <summary>
        /// The new column is nullable, so every existing device starts with LastSync NULL.
        /// </summary>
        private void AlterDevice()
        {
            processStatusQueue.Invoke(TraceMessage.PROCESSING_014);
            primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaDb.dbo.Device ADD LastSync DateTime NULL");
        }

        /// <summary>
        /// On the primary side only the default constraint is added, because AddDatabaseVersion
        /// already inserted that database's row with an explicit timestamp.
        /// </summary>
        private void UpdateDatabaseVersion()
        {
            primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaDb.dbo.DatabaseVersion ADD CONSTRAINT df_DatabaseVersion_ModTimestamp DEFAULT (GetUTCDate()) for ModTimeStamp");

            // Adding the default before the insert below lets the log database's new version row
            // take ModTimeStamp from it, since that insert omits the column.
            logDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaLog.dbo.DatabaseVersion ADD CONSTRAINT df_DatabaseVersion_ModTimestamp DEFAULT (GetUTCDate()) for ModTimeStamp");
            logDatabase.ExecuteCommand(@"INSERT INTO CydaNiaLog.dbo.DatabaseVersion (DatabaseName, DatabaseVersion) VALUES ('CydaNiaLog','3.0.12.0')");
        }

		/// <summary>
		/// Both new columns are nullable and unconstrained, so existing enterprises get NULL SMTP
		/// and sender settings.
		/// </summary>
		private void AlterEnterprise()
		{
			processStatusQueue.Invoke(TraceMessage.PROCESSING_017);
			primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaDb.dbo.Enterprise ADD SmtpServerAddress nvarchar(255);
									         ALTER TABLE CydaNiaDb.dbo.Enterprise ADD FromEmailAddress nvarchar(50);");
		}
		
		/// <summary>
		/// Adds a nullable HMAC column plus two defaults, then fills the HMAC for every existing
		/// row. The ALTER runs as its own command before the SELECT and UPDATE, so the column
		/// exists when the UPDATE names it.
		/// </summary>
		private void AlterEnterprisePolicy()
		{
			processStatusQueue.Invoke(TraceMessage.ADD_HMAC_051_EP);
			primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaDb.dbo.EnterprisePolicy ADD PolicyValueHmac  varbinary(32) NULL;
									         ALTER TABLE CydaNiaDb.dbo.EnterprisePolicy ADD CONSTRAINT df_EnterprisePolicy_PolicyActivated DEFAULT (1) for PolicyActivated;
									         ALTER TABLE CydaNiaDb.dbo.EnterprisePolicy ADD CONSTRAINT df_EnterprisePolicy_ModTimestamp DEFAULT (GetUTCDate()) for ModTimeStamp;");

			// One processor instance serves the whole loop; its GetPolicyValueHmac overload used
			// here takes the value, the policy index and the enterprise index.
			PolicyIntegrityDataProcessor processor = new PolicyIntegrityDataProcessor(primaryDatabase);

			DataSet ds = primaryDatabase.SelectQuery(@"SELECT ValueIndex, PolicyIndex, EnterpriseIndex, PolicyValue FROM CydaNiaDB.dbo.EnterprisePolicy ");
			foreach (DataRow dr in ds.Tables[0].Rows)
			{
				// A NULL PolicyValue reaches the processor as an empty string, because
				// DBNull.ToString returns String.Empty. The indexes are round-tripped through text
				// into int.Parse, so a NULL index would throw FormatException and stop the
				// upgrade.
				byte[] hmac = processor.GetPolicyValueHmac(dr["PolicyValue"].ToString(), int.Parse(dr["PolicyIndex"].ToString()), int.Parse(dr["EnterpriseIndex"].ToString()));
				List<DbParameter> sqlParms = new List<DbParameter>();
				sqlParms.Add(primaryDatabase.GetDbParameter("@Hmac", MAParameterDataType.VarBinary, hmac));
				sqlParms.Add(primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, int.Parse(dr["ValueIndex"].ToString())));
				// One UPDATE per row, keyed by ValueIndex, so the number of commands equals the
				// number of enterprise policy rows.
				primaryDatabase.ExecuteCommand(@"UPDATE CydaNiaDB.dbo.EnterprisePolicy SET PolicyValueHmac = @Hmac WHERE ValueIndex = @ValueIndex ", sqlParms);
			}
		}

		/// <summary>
		/// Makes FileBlock nullable, adds a nullable HMAC column and a ModTimeStamp default, then
		/// computes an HMAC over each stored file's raw bytes.
		/// </summary>
		private void AlterEnterprisePolicyFile()
		{
			processStatusQueue.Invoke(TraceMessage.ADD_HMAC_011_EPF);

			primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaDb.dbo.EnterprisePolicyFile ALTER COLUMN FileBlock image NULL;
									         ALTER TABLE CydaNiaDb.dbo.EnterprisePolicyFile ADD FileBlockHmac varbinary(32) NULL;
									         ALTER TABLE CydaNiaDb.dbo.EnterprisePolicyFile ADD CONSTRAINT df_EnterprisePolicyFile_ModTimestamp DEFAULT (GetUTCDate()) for ModTimeStamp;");

			PolicyIntegrityDataProcessor processor = new PolicyIntegrityDataProcessor(primaryDatabase);

			// The join to EnterprisePolicy supplies the policy and enterprise indexes that go into
			// the HMAC; a file row with no matching policy row is not returned and keeps a NULL
			// FileBlockHmac.
			DataSet ds = primaryDatabase.SelectQuery(@"SELECT EP.ValueIndex, EP.PolicyIndex, EP.EnterpriseIndex, EPF.FileBlock 
														FROM CydaNiaDB.dbo.EnterprisePolicy EP 
														INNER JOIN CydaNiaDB.dbo.EnterprisePolicyFile EPF ON EP.ValueIndex = EPF.ValueIndex ");
			foreach (DataRow dr in ds.Tables[0].Rows)
			{
				// The cast requires a non-NULL FileBlock; a NULL block comes back as DBNull and
				// the cast throws InvalidCastException.
				byte[] hmac = processor.GetPolicyValueHmac((byte[])dr["FileBlock"], int.Parse(dr["PolicyIndex"].ToString()), int.Parse(dr["EnterpriseIndex"].ToString()));
				List<DbParameter> sqlParms = new List<DbParameter>();
				sqlParms.Add(primaryDatabase.GetDbParameter("@Hmac", MAParameterDataType.VarBinary, hmac));
				sqlParms.Add(primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, int.Parse(dr["ValueIndex"].ToString())));
				primaryDatabase.ExecuteCommand(@"UPDATE CydaNiaDB.dbo.EnterprisePolicyFile SET FileBlockHmac = @Hmac WHERE ValueIndex = @ValueIndex ", sqlParms);
			}
		}

		/// <summary>
		/// Same pattern as AlterEnterprisePolicy, but group rows carry no enterprise index, so it
		/// is taken from the group table through the join, and the group index is also fed into the
		/// HMAC.
		/// </summary>
		private void AlterGroupPolicy()
		{
			processStatusQueue.Invoke(TraceMessage.ADD_HMAC_047_GP);

			primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaDb.dbo.GroupPolicy ADD PolicyValueHmac  varbinary(32) NULL;
									         ALTER TABLE CydaNiaDb.dbo.GroupPolicy ADD CONSTRAINT df_GroupPolicy_PolicyActivated DEFAULT (1) for PolicyActivated;
									         ALTER TABLE CydaNiaDb.dbo.GroupPolicy ADD CONSTRAINT df_GroupPolicy_ModTimestamp DEFAULT (GetUTCDate()) for ModTimeStamp;");

			PolicyIntegrityDataProcessor processor = new PolicyIntegrityDataProcessor(primaryDatabase);

			// The inner join skips group policy rows whose GroupIndex has no group row; those keep
			// a NULL PolicyValueHmac.
			DataSet ds = primaryDatabase.SelectQuery(@"SELECT GP.ValueIndex, GP.PolicyIndex, G.EnterpriseIndex, GP.GroupIndex, GP.PolicyValue 
														FROM CydaNiaDB.dbo.GroupPolicy GP 
														INNER JOIN CydaNiaDB.dbo.CydaNiaGroup G ON G.GroupIndex = GP.GroupIndex ");
			foreach (DataRow dr in ds.Tables[0].Rows)
			{
				byte[] hmac = processor.GetPolicyValueHmac(dr["PolicyValue"].ToString(), int.Parse(dr["PolicyIndex"].ToString()), int.Parse(dr["EnterpriseIndex"].ToString()), int.Parse(dr["GroupIndex"].ToString()));
				List<DbParameter> sqlParms = new List<DbParameter>();
				sqlParms.Add(primaryDatabase.GetDbParameter("@Hmac", MAParameterDataType.VarBinary, hmac));
				sqlParms.Add(primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, int.Parse(dr["ValueIndex"].ToString())));
				primaryDatabase.ExecuteCommand(@"UPDATE CydaNiaDB.dbo.GroupPolicy SET PolicyValueHmac = @Hmac WHERE ValueIndex = @ValueIndex ", sqlParms);
			}
		}

		/// <summary>
		/// Makes FileBlock nullable, adds the HMAC column and default, then hashes each group file.
		/// Before hashing, it may first rewrite a text file's stored bytes from ASCII to UTF-16.
		/// </summary>
		private void AlterGroupPolicyFile()
		{
			processStatusQueue.Invoke(TraceMessage.ADD_HMAC_021_GPF);

			primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaDb.dbo.GroupPolicyFile ALTER COLUMN FileBlock image NULL;
									         ALTER TABLE CydaNiaDb.dbo.GroupPolicyFile ADD FileBlockHmac varbinary(32) NULL;
									         ALTER TABLE CydaNiaDb.dbo.GroupPolicyFile ADD CONSTRAINT df_GroupPolicyFile_ModTimestamp DEFAULT (GetUTCDate()) for ModTimeStamp;");

			PolicyIntegrityDataProcessor processor = new PolicyIntegrityDataProcessor(primaryDatabase);

			// Joins to the group for its enterprise index and IsUnicodeSupported flag, and to
			// Policy for PolicySubType, so files lacking any of these three matches are not
			// processed.
			DataSet ds = primaryDatabase.SelectQuery(@"SELECT GP.ValueIndex, GP.PolicyIndex, G.EnterpriseIndex, GP.GroupIndex, GPF.FileBlock, G.IsUnicodeSupported, P.PolicySubType 
														FROM CydaNiaDB.dbo.GroupPolicy GP 
														INNER JOIN CydaNiaDB.dbo.CydaNiaGroup G ON G.GroupIndex = GP.GroupIndex
														INNER JOIN CydaNiaDB.dbo.GroupPolicyFile GPF ON GP.ValueIndex = GPF.ValueIndex
														INNER JOIN CydaNiaDB.dbo.Policy P on GP.PolicyIndex = P.PolicyIndex ");
			foreach (DataRow dr in ds.Tables[0].Rows)
			{
				var fileBlock = (byte[])dr["FileBlock"];
				var valueIndex = int.Parse(dr["ValueIndex"].ToString());
				
				// Only files that are not of subtype Binary and belong to a group without Unicode
				// support are re-encoded. A NULL PolicySubType becomes an empty string and so
				// counts as non-binary. A NULL IsUnicodeSupported would make the bool cast throw.
				if ((dr["PolicySubType"].ToString() != "Binary") && (bool)dr["IsUnicodeSupported"] == false)
				{
					// The HMAC below is computed over the returned re-encoded bytes, matching what
					// ReEncodeAsciiFileAsUnicode has just written, so the stored block and its
					// HMAC agree.
					fileBlock = ReEncodeAsciiFileAsUnicode(fileBlock, valueIndex);
				}

				byte[] hmac = processor.GetPolicyValueHmac(fileBlock, int.Parse(dr["PolicyIndex"].ToString()), int.Parse(dr["EnterpriseIndex"].ToString()), int.Parse(dr["GroupIndex"].ToString()));
				List<DbParameter> sqlParms = new List<DbParameter>();
				sqlParms.Add(primaryDatabase.GetDbParameter("@Hmac", MAParameterDataType.VarBinary, hmac));
				sqlParms.Add(primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, valueIndex));
				primaryDatabase.ExecuteCommand(@"UPDATE CydaNiaDB.dbo.GroupPolicyFile SET FileBlockHmac = @Hmac WHERE ValueIndex = @ValueIndex ", sqlParms);
			}
		}
		
		/// <summary>
		/// Decodes the block as ASCII, where bytes above 0x7F become '?' under the default
		/// replacement fallback, then encodes it as UTF-16 little-endian without a byte-order mark.
		/// For example, the two bytes 41 42 become the four bytes 41 00 42 00, and FileSize is set
		/// to 4.
		/// </summary>
		private byte[] ReEncodeAsciiFileAsUnicode(byte[] fileBlock, int valueIndex)
		{
			string asciiDecoded = System.Text.Encoding.ASCII.GetString(fileBlock);
			byte[] unicodeEncoded = System.Text.Encoding.Unicode.GetBytes(asciiDecoded);

			List<DbParameter> sqlParms = new List<DbParameter>();
			sqlParms.Add(primaryDatabase.GetDbParameter("@FileBlock", MAParameterDataType.VarBinary, unicodeEncoded));
			sqlParms.Add(primaryDatabase.GetDbParameter("@FileSize", MAParameterDataType.Int, unicodeEncoded.Length));
			sqlParms.Add(primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, valueIndex));
			// Writes the new bytes and their length back immediately, as a separate command from
			// the HMAC update the caller runs next.
			primaryDatabase.ExecuteCommand(@"UPDATE CydaNiaDB.dbo.GroupPolicyFile SET FileBlock = @FileBlock, FileSize = @FileSize WHERE ValueIndex = @ValueIndex ", sqlParms);

			return unicodeEncoded;
		}

		/// <summary>
		/// The statements run in this order for a reason. Orphan policies are deleted first so the
		/// new foreign key can be added against existing rows. NULL descriptions are set to a
		/// single space first so that the NOT NULL change to PolicyDescription can succeed. A
		/// policy with a NULL ApplicationIndex is not removed by the NOT IN test and is allowed by
		/// the foreign key.
		/// </summary>
		private void AlterPolicy()
		{
			processStatusQueue.Invoke(TraceMessage.ADD_POLICYSUBTYPE);

            primaryDatabase.ExecuteCommand(@"DELETE FROM CydaNiaDb.dbo.Policy WHERE ApplicationIndex NOT IN (SELECT ApplicationIndex FROM CydaNiaDb.dbo.Application);
									UPDATE CydaNiaDb.dbo.Policy SET PolicyDescription = ' ' WHERE PolicyDescription IS NULL;
									ALTER TABLE CydaNiaDb.dbo.Policy ADD CONSTRAINT fk_Application FOREIGN KEY (ApplicationIndex) REFERENCES Application (ApplicationIndex);
									ALTER TABLE CydaNiaDb.dbo.Policy ALTER COLUMN PolicyDescription nvarchar(1000) NOT NULL;
									ALTER TABLE CydaNiaDb.dbo.Policy ADD PolicySubType nvarchar(20) NULL;
									ALTER TABLE CydaNiaDb.dbo.Policy ADD CONSTRAINT df_Policy_ModTimestamp DEFAULT (GetUTCDate()) for ModTimeStamp;");
		}
		
		/// <summary>
		/// Because the new column is NOT NULL with a default, SQL Server fills every existing
		/// report with 0; the default constraint gets a system-generated name.
		/// </summary>
		private void AlterReports()
		{
			processStatusQueue.Invoke(TraceMessage.ADD_SUCCESSFULL_ALERT_FLAG);

			primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaDb.dbo.Reports ADD DoAlert bit not null default 0;");
		}
		
		/// <summary>
		/// Nullable ntext column; existing scheduled reports start with no recipient list.
		/// </summary>
		private void AlterScheduledReports()
		{
			processStatusQueue.Invoke(TraceMessage.ADD_EMAIL_CHECK);
			primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaDb.dbo.ScheduledReports ADD RecipientEmails ntext NULL;");
		}
		
		/// <summary>
		/// Nullable, with no foreign key added here, so existing submitted reports get NULL and
		/// nothing links the value to a scheduled report at the database level.
		/// </summary>
		private void AlterSubmittedReports()
		{
			processStatusQueue.Invoke(TraceMessage.ADD_SCHEDULED_REPORT);
			primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaDb.dbo.SubmittedReports ADD ScheduledIndex int NULL;");
		}
		
		/// <summary>
		/// Creates a table keyed by EnterpriseIndex, so each enterprise can have at most one row,
		/// with a foreign key to Enterprise that CHECK CONSTRAINT then enables. The ALTER
		/// statements use unqualified table names, so they act in whatever database the connection
		/// is currently using.
		/// </summary>
		private void CreateAlertRecipients()
		{
			processStatusQueue.Invoke(TraceMessage.CREATING_UPGRADE_DATABSE);
			primaryDatabase.ExecuteCommand(@"CREATE TABLE [CydaNiaDb].[dbo].[AlertRecipients]
												(
													[RecipientEmails] [ntext] NULL,
													[FromEmailAddress] [nchar](50) NULL,
													[SmtpServerAddress] [nchar](50) NULL,
													[EnterpriseIndex] [int] NOT NULL,
													CONSTRAINT [PK_AlertRecipients] PRIMARY KEY CLUSTERED 
													(
														[EnterpriseIndex] ASC
													) 
												) 

												ALTER TABLE [AlertRecipients]  WITH CHECK ADD  CONSTRAINT [FK_AlertRecipients_Enterprise] FOREIGN KEY([EnterpriseIndex]) 
												REFERENCES [Enterprise] ([EnterpriseIndex])
												ALTER TABLE [AlertRecipients] CHECK CONSTRAINT [FK_AlertRecipients_Enterprise]");
		}

		/// <summary>
		/// Supplies ModTimestamp explicitly because the default on this column is added only later,
		/// in UpdateDatabaseVersion.
		/// </summary>
		private void AddDatabaseVersion()
		{
			processStatusQueue.Invoke(TraceMessage.UPDATING_DATABSE_062);
			primaryDatabase.ExecuteCommand(@"INSERT INTO CydaNiaDb.dbo.DatabaseVersion (DatabaseName, DatabaseVersion, ModTimestamp) VALUES ('CydaNiaDB', '3.0.12.0', GetUTCDate());");
		}

		/// <summary>
		/// Switches the connection to the primary database so the unqualified names resolve. It
		/// then sets one policy's range in the Policy, EnterprisePolicy and GroupPolicy tables
		/// alike, and marks five policies as Binary. AlterGroupPolicyFile later reads that mark to
		/// leave those files un-encoded. It runs after AlterPolicy has created PolicySubType.
		/// </summary>
		private void AddPolicies()
		{
			primaryDatabase.ExecuteCommand(@"USE CydaNiaDb;
									        UPDATE Policy SET PolicyRange = 'Any,KeyArmor' WHERE PolicyIndex = 4304;
									        UPDATE EnterprisePolicy SET PolicyRange = 'Any,KeyArmor' WHERE PolicyIndex = 4304;
									        UPDATE GroupPolicy SET PolicyRange = 'Any,KeyArmor' WHERE PolicyIndex = 4304;
									        UPDATE Policy SET PolicySubType = 'Binary' WHERE PolicyIndex in (19169,19412,19432,5103,5110)");
		}

		/// <summary>
		/// Each ALTER VIEW has to be the only statement in its batch in SQL Server, so the USE and
		/// each view go out as separate commands. The unqualified names rely on the USE context
		/// carrying over to the later commands.
		/// </summary>
		private void AlterViews()
		{
			string command = @"USE CydaNiaDb;";
			primaryDatabase.ExecuteCommand(command);

			// Adds PolicyValueHmac to the enterprise view; the column exists only after
			// AlterEnterprisePolicy has run.
			command = @"ALTER VIEW EnterprisePolicyValueView AS SELECT e.ValueIndex, e.EnterpriseIndex, e.PolicyIndex, e.ArrayIndex, 
														e.ComplexParentIndex, e.PolicyValue, e.PolicyValueHmac, e.PolicyRange, e.PolicyActivated, e.PolicyUserType, 
														e.PolicyCopiedFromParent, e.PolicyCreatorID, e.ModTimestamp, 'EnterprisePolicy' AS TableName, p.ApplicationIndex, p.PolicyName 
														FROM   EnterprisePolicy AS e 
														INNER JOIN Policy AS p ON e.PolicyIndex = p.PolicyIndex;";
			primaryDatabase.ExecuteCommand(command);

			// Adds PolicyValueHmac to the group view, which depends on AlterGroupPolicy having run
			// first.
			command = @"ALTER VIEW GroupPolicyValueView AS SELECT g.ValueIndex, g.GroupIndex, g.PolicyIndex, g.ArrayIndex, 
															g.ComplexParentIndex, g.PolicyValue, g.PolicyValueHmac, g.PolicyRange,  g.PolicyActivated, g.PolicyUserType, 
                                                            g.PolicyCopiedFromParent, g.PolicyCreatorID, g.ModTimestamp, 'GroupPolicy' AS TableName, p.ApplicationIndex, p.PolicyName 
                                                            FROM   GroupPolicy AS g INNER JOIN
                                                            Policy AS p ON g.PolicyIndex = p.PolicyIndex;";
			primaryDatabase.ExecuteCommand(command);

            // Exposes Reports.DoAlert, added by AlterReports, and reports FileLength as the byte
            // length of the stored report data set.
            command = @"ALTER VIEW SubmittedReportsView AS SELECT Reports.ReportName, Reports.ReportIndex, 
                                                            SubmittedReports.Status, SubmittedReports.ErrorStatus, SubmittedReports.SubmittedTimestamp, 
                                                            SubmittedReports.StartedTimestamp, SubmittedReports.FinishedTimestamp, 
                                                            SubmittedReports.SubmittedReportIndex, DATALENGTH(SubmittedReports.ReportDataSet) 
                                                            AS FileLength, SubmittedReports.EnterpriseIndex, Reports.ReportDescription, Reports.DoAlert 
                                                            FROM Reports INNER JOIN SubmittedReports ON Reports.ReportIndex = SubmittedReports.ReportIndex;";
            primaryDatabase.ExecuteCommand(command);

			// Exposes Device.LastSync, added by AlterDevice. The nested join lists a device once
			// for each group it belongs to.
			command = @"ALTER VIEW DeviceGroupView AS SELECT D.DeviceIndex, D.EnterpriseIndex, G.GroupIndex, G.GroupName, 
                                                            G.Description AS GroupDescription, G.DEPTH AS GroupDepth, D.DeviceName, D.DeviceID, D.DeviceType, 
                                                            D.DeviceParentId, D.CommEncryptionKey, D.DeviceEncryptionKey, D.CanOnlyBeInOneGroup, 
                                                            D.CollectAttributes, D.X9Dot9DESKey, D.ServerTime, D.NotifyViaSMS, D.MobileSoftwareInstalled, 
                                                            D.ClientCommVersion, DG.OneTimePassword, D.ModTimestamp, D.LastSync FROM Device AS D 
                                                            INNER JOIN DevicesGroups AS DG INNER JOIN CydaNiaGroup AS G ON 
                                                            DG.GroupIndex = G.GroupIndex ON D.DeviceIndex = DG.DeviceIndex;";
			primaryDatabase.ExecuteCommand(command);
        }

        /// <summary>
        /// Hands the log database, the status queue, the database name, version 3.0.11.9999 and the
        /// script set name LogCreate to the script runner, which creates the record and audit
        /// tables that the later steps write to.
        /// </summary>
        private void CreateNewLogTables()
        {
            processStatusQueue.Invoke(TraceMessage.CREATING_LOGGING_DATABASE);
            DatabaseScriptRunner scriptRunner = new DatabaseScriptRunner(logDatabase, processStatusQueue, "CydaNiaLog");
            scriptRunner.ExecuteUpdateScripts(new Version(3, 0, 11, 9999), "LogCreate");
        }

        

        /// <summary>
        /// Enterprises go first because their mapping from old log index to primary index is needed
        /// by devices, groups and users. Log facts go last because their query joins on the
        /// Migrated* columns that the other four steps fill.
        /// </summary>
        private void PopulateNewLogTables()
        {
            Dictionary<int, int> enterpriseMapping = MigrateEnterprises();
            MigrateDevices(enterpriseMapping);

            MigrateGroups(enterpriseMapping);
            MigrateUsers(enterpriseMapping);

            MigrateLogFacts();
        }

        /// <summary>
        /// Runs only after PopulateNewLogTables has finished reading these tables; all of them go
        /// in one command, so if one statement fails, the ones after it in that batch may not run.
        /// </summary>
        private void DropOldLogTables()
        {
            processStatusQueue.Invoke(TraceMessage.DROPPING_VIEW);
            logDatabase.ExecuteCommand(@"DROP TABLE CydaNiaLog.dbo.LogFacts;
				DROP TABLE CydaNiaLog.dbo.DeviceDimension;
				DROP TABLE CydaNiaLog.dbo.CategoryDimension;
				DROP TABLE CydaNiaLog.dbo.DateTimeDimension;
				DROP TABLE CydaNiaLog.dbo.GroupDimension;				
				DROP TABLE CydaNiaLog.dbo.MessageIDDimension;
				DROP TABLE CydaNiaLog.dbo.ServerDimension;
				DROP TABLE CydaNiaLog.dbo.SeverityDimension;
				DROP TABLE CydaNiaLog.dbo.UserDimension;
				DROP TABLE CydaNiaLog.dbo.EnterpriseDimension;
				DROP VIEW LogFactsCompleteView;");
        }
        
        /// <summary>
        /// Builds a name-to-index lookup from the primary enterprises and migrates the old log
        /// enterprises against it. Only after that does it insert the primary enterprises. For
        /// example, a log dimension row (North, 7) and a primary row (North, 12) give the mapping 7
        /// to 12. They also produce an inactive record (12, North, flag 0, migrated 7) and then an
        /// active record (12, North, flag 1).
        /// </summary>
        private Dictionary<int, int> MigrateEnterprises()
        {
            DataSet primaryEnterprises = primaryDatabase.SelectQuery(@"Select EnterpriseIndex, EnterpriseName FROM CydaNiaDb.dbo.Enterprise");
            Dictionary<String, Int32> primaryEnterpriseKeys = BuildKeyDictionary(primaryEnterprises, "EnterpriseName", "EnterpriseIndex");
            Dictionary<Int32, Int32> enterpriseMapping = MigrateLogEnterprises(primaryEnterpriseKeys);
            MigratePrimaryEnterprises(primaryEnterprises);
            return enterpriseMapping;
        }

        /// <summary>
        /// Every primary enterprise becomes an active record (ActiveFlag 1) with no migrated log
        /// index, whether or not it matched a log row. Values are passed as the raw column objects.
        /// </summary>
        private void MigratePrimaryEnterprises(DataSet dsPrimaryEnterprises)
        {
			processStatusQueue.Invoke(TraceMessage.MIGRATING_ENTERPRISE_RECORDS);
			foreach (DataRow dr in dsPrimaryEnterprises.Tables[0].Rows)
            {
                List<DbParameter> sqlParms = new List<DbParameter>();
                sqlParms.Add(logDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, dr["EnterpriseIndex"]));
                sqlParms.Add(logDatabase.GetDbParameter("@EnterpriseName", MAParameterDataType.NVarChar, dr["EnterpriseName"]));
                logDatabase.ExecuteCommand(@"INSERT INTO CydaNiaLog.dbo.EnterpriseRecord(PrimaryEnterpriseIndex, EnterpriseName, 
									ActiveFlag, ModTimeStamp) VALUES (@EnterpriseIndex, @EnterpriseName,
									1, GetUTCDate())", sqlParms);
            }
        }

        /// <summary>
        /// Each old dimension row becomes an inactive record (ActiveFlag 0) that keeps its old
        /// index in MigratedLogEnterpriseIndex. The returned map goes from that old index to the
        /// primary index, or to INDEX_NOT_FOUND when no primary enterprise has the same name.
        /// </summary>
        private Dictionary<Int32, Int32> MigrateLogEnterprises(IDictionary<String, Int32> primaryEnterpriseKeys)
        {
			processStatusQueue.Invoke(TraceMessage.MIGRATING_LOG_ENTERPRISE_RECORDS);
			DataSet ds = logDatabase.SelectQuery(@"SELECT EnterpriseName, EnterpriseIndex as LogEnterpriseIndex
															FROM CydaNiaLog.dbo.EnterpriseDimension;");
			Dictionary<Int32, Int32> enterpriseMapping = new Dictionary<Int32, Int32>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                List<DbParameter> sqlParms = new List<DbParameter>();
                int primaryEnterpriseIndex = INDEX_NOT_FOUND;
                String enterpriseName = dr["EnterpriseName"].ToString();
                // Names are matched exactly with the dictionary's default ordinal, case-sensitive
                // comparison, so North and NORTH do not match.
                if (primaryEnterpriseKeys.ContainsKey(enterpriseName )) 
                {
                    primaryEnterpriseIndex = primaryEnterpriseKeys[enterpriseName];
                }
                int logEnterpriseIndex = int.Parse(dr["LogEnterpriseIndex"].ToString());
                sqlParms.Add(logDatabase.GetDbParameter("@PrimaryEnterpriseIndex", MAParameterDataType.Int, primaryEnterpriseIndex));
                sqlParms.Add(logDatabase.GetDbParameter("@EnterpriseName", MAParameterDataType.NVarChar, enterpriseName));
                sqlParms.Add(logDatabase.GetDbParameter("@LogIndex", MAParameterDataType.Int, logEnterpriseIndex));

                logDatabase.ExecuteCommand(@"INSERT INTO CydaNiaLog.dbo.EnterpriseRecord(PrimaryEnterpriseIndex, EnterpriseName, 
									ActiveFlag, ModTimeStamp, MigratedLogEnterpriseIndex) VALUES (@PrimaryEnterpriseIndex, 
									@EnterpriseName, 0, GetUTCDate(), @LogIndex)", sqlParms);
                // Dictionary.Add throws ArgumentException if the dimension table holds the same
                // EnterpriseIndex twice.
                enterpriseMapping.Add(logEnterpriseIndex, primaryEnterpriseIndex );
            }

            return enterpriseMapping;
        }
        
        /// <summary>
        /// Maps each distinct name to an index, with the last row winning on duplicates. For
        /// example, rows (G, 3) then (G, 9) give G mapped to 9. A NULL name becomes the key "", and
        /// a NULL index makes int.Parse throw.
        /// </summary>
        private static Dictionary<String, Int32> BuildKeyDictionary(DataSet ds, string nameColumn, string indexColumn)
        {
            Dictionary<String, Int32> keyList = new Dictionary<String, Int32>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                String name = dr[nameColumn].ToString();
                if (!keyList.ContainsKey(name))
                {
                    keyList.Add(name, int.Parse(dr[indexColumn].ToString()));
                }
                else
                {
                    keyList[name] = int.Parse(dr[indexColumn].ToString());
                }
            }
            return keyList;
        }

        /// <summary>
        /// Devices are matched to old log devices by DeviceID alone, across all enterprises; log
        /// devices are migrated before the primary devices are copied in as active records.
        /// </summary>
        private void MigrateDevices(IDictionary<Int32, Int32> enterpriseMapping)
        {
            DataSet primaryDevices = primaryDatabase.SelectQuery(@"Select DeviceIndex, EnterpriseIndex, DeviceID, DeviceName, DeviceType 
																	FROM CydaNiaDb.dbo.Device");
            Dictionary<String, Int32> primaryDeviceKeys = BuildKeyDictionary(primaryDevices, "DeviceID", "DeviceIndex");

            MigrateLogDevices(primaryDeviceKeys, enterpriseMapping);
            MigratePrimaryDevices(primaryDevices);
        }

        /// <summary>
        /// Copies each primary device as an active record using its own enterprise index; the
        /// enterprise mapping plays no part here.
        /// </summary>
        private void MigratePrimaryDevices(DataSet primaryDevices)
        {
			processStatusQueue.Invoke(TraceMessage.MIGRATING_DEVICE_RECORDS);
			foreach (DataRow dr in primaryDevices.Tables[0].Rows)
            {
                List<DbParameter> sqlParms = new List<DbParameter>();
                sqlParms.Add(logDatabase.GetDbParameter("@DeviceIndex", MAParameterDataType.Int, dr["DeviceIndex"]));
                sqlParms.Add(logDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, dr["EnterpriseIndex"]));
                sqlParms.Add(logDatabase.GetDbParameter("@DeviceID", MAParameterDataType.NVarChar, dr["DeviceID"]));
                sqlParms.Add(logDatabase.GetDbParameter("@DeviceName", MAParameterDataType.NVarChar, dr["DeviceName"]));
                sqlParms.Add(logDatabase.GetDbParameter("@DeviceType", MAParameterDataType.NVarChar, dr["DeviceType"]));
                logDatabase.ExecuteCommand(@"INSERT INTO CydaNiaLog.dbo.DeviceRecord(PrimaryEnterpriseIndex, PrimaryDeviceIndex, DeviceID, DeviceName, DeviceType, 
									ActiveFlag, ModTimeStamp) VALUES (@EnterpriseIndex, @DeviceIndex, @DeviceID, @DeviceName, @DeviceType,
									1, GetUTCDate())", sqlParms);

            }
        }

        /// <summary>
        /// Each old dimension device becomes an inactive record. Its primary device index comes
        /// from the DeviceID lookup, and its primary enterprise index comes from the enterprise
        /// mapping. Both the old device and enterprise indexes are kept for the audit join.
        /// </summary>
        private void MigrateLogDevices(IDictionary<String, Int32> primaryDeviceKeys, IDictionary<Int32, Int32> enterpriseMapping)
        {
			processStatusQueue.Invoke(TraceMessage.MIGRATING_LOG_DEVICE_RECORDS);

			// The unnamed 0 and GetUTCDate() columns in this query are returned but never read.
			DataSet ds = logDatabase.SelectQuery(@"SELECT DeviceID, DeviceName, DeviceType, 0, GetUTCDate(), DeviceIndex as LogDeviceIndex, 
															EnterpriseIndex as LogEnterpriseIndex FROM CydaNiaLog.dbo.DeviceDimension;");
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                int primaryDeviceIndex = INDEX_NOT_FOUND;
                String deviceId = dr["DeviceID"].ToString();
                if (primaryDeviceKeys.ContainsKey(deviceId))
                {
                    primaryDeviceIndex = primaryDeviceKeys[deviceId];
                }
                int primaryEnterpriseIndex = INDEX_NOT_FOUND;
                int logEnterpriseIndex = int.Parse(dr["LogEnterpriseIndex"].ToString());
                // The result is INDEX_NOT_FOUND either when the old enterprise index is missing
                // from the mapping or when the mapping itself holds INDEX_NOT_FOUND for an
                // unmatched name.
                if (enterpriseMapping.ContainsKey(logEnterpriseIndex))
                {
                    primaryEnterpriseIndex = enterpriseMapping[logEnterpriseIndex];
                }
                List<DbParameter> sqlParms = new List<DbParameter>();
                sqlParms.Add(logDatabase.GetDbParameter("@PrimaryDeviceIndex", MAParameterDataType.Int, primaryDeviceIndex));
                sqlParms.Add(logDatabase.GetDbParameter("@PrimaryEnterpriseIndex", MAParameterDataType.Int, primaryEnterpriseIndex));
                sqlParms.Add(logDatabase.GetDbParameter("@DeviceID", MAParameterDataType.NVarChar, deviceId));
                sqlParms.Add(logDatabase.GetDbParameter("@DeviceName", MAParameterDataType.NVarChar, dr["DeviceName"]));
                sqlParms.Add(logDatabase.GetDbParameter("@DeviceType", MAParameterDataType.NVarChar, dr["DeviceType"]));
                sqlParms.Add(logDatabase.GetDbParameter("@LogDeviceIndex", MAParameterDataType.Int, dr["LogDeviceIndex"]));
                sqlParms.Add(logDatabase.GetDbParameter("@LogEnterpriseIndex", MAParameterDataType.Int, logEnterpriseIndex));
                logDatabase.ExecuteCommand(@"INSERT INTO CydaNiaLog.dbo.DeviceRecord(PrimaryEnterpriseIndex, PrimaryDeviceIndex, DeviceID, DeviceName, DeviceType, 
									ActiveFlag, ModTimeStamp, MigratedLogDeviceIndex, MigratedLogEnterpriseIndex) 
									VALUES (@PrimaryEnterpriseIndex, @PrimaryDeviceIndex, @DeviceID, @DeviceName, @DeviceType,
									0, GetUTCDate(), @LogDeviceIndex, @LogEnterpriseIndex)", sqlParms);
                
            }
        }
        
        /// <summary>
        /// Groups are matched by GroupName alone across all enterprises. When two primary groups
        /// share a name, every log group with that name takes the index of the last one read.
        /// </summary>
        private void MigrateGroups(IDictionary<Int32, Int32> enterpriseMapping)
        {

            DataSet primaryGroups = primaryDatabase.SelectQuery(@"Select GroupIndex, EnterpriseIndex, GroupName FROM CydaNiaDb.dbo.CydaNiaGroup");
            Dictionary<String, Int32> primaryGroupKeys = BuildKeyDictionary(primaryGroups, "GroupName", "GroupIndex");
            MigrateLogGroups(primaryGroupKeys, enterpriseMapping);
            MigratePrimaryGroups(primaryGroups);
        }

        /// <summary>
        /// Copies each primary group as an active record with its own enterprise index.
        /// </summary>
        private void MigratePrimaryGroups(DataSet primaryGroups)
        {
			processStatusQueue.Invoke(TraceMessage.MIGRATING_GROUP_RECORDS);
			foreach (DataRow dr in primaryGroups.Tables[0].Rows)
            {
                List<DbParameter> sqlParms = new List<DbParameter>();
                sqlParms.Add(logDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, dr["GroupIndex"]));
                sqlParms.Add(logDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, dr["EnterpriseIndex"]));
                sqlParms.Add(logDatabase.GetDbParameter("@GroupName", MAParameterDataType.NVarChar, dr["GroupName"]));
                logDatabase.ExecuteCommand(@"INSERT INTO CydaNiaLog.dbo.GroupRecord(PrimaryEnterpriseIndex, PrimaryGroupIndex, GroupName, 
									ActiveFlag, ModTimeStamp) VALUES (@EnterpriseIndex, @GroupIndex, @GroupName,
									1, GetUTCDate())", sqlParms);

            }
        }

        /// <summary>
        /// Mirrors MigrateLogDevices for groups: inactive records keep the old group and enterprise
        /// indexes, and names with no match get INDEX_NOT_FOUND.
        /// </summary>
        private void MigrateLogGroups(IDictionary<String, Int32> primaryGroupKeys, IDictionary<Int32, Int32> enterpriseMapping)
        {
			processStatusQueue.Invoke(TraceMessage.MIGRATING_LOG_GROUP_RECORDS);
			DataSet ds = logDatabase.SelectQuery(@"SELECT GroupName, 0, GetUTCDate(), GroupIndex AS LogGroupIndex, EnterpriseIndex AS LogEnterpriseIndex 
															FROM CydaNiaLog.dbo.GroupDimension;");
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                int primaryGroupIndex = INDEX_NOT_FOUND;
                String groupName = dr["GroupName"].ToString();
                if (primaryGroupKeys.ContainsKey(groupName))
                {
                    primaryGroupIndex = primaryGroupKeys[groupName];
                }
                int primaryEnterpriseIndex = INDEX_NOT_FOUND;
                int logEnterpriseIndex = int.Parse(dr["LogEnterpriseIndex"].ToString());
                if (enterpriseMapping.ContainsKey(logEnterpriseIndex))
                {
                    primaryEnterpriseIndex = enterpriseMapping[logEnterpriseIndex];
                }
                List<DbParameter> sqlParms = new List<DbParameter>();
                sqlParms.Add(logDatabase.GetDbParameter("@PrimaryGroupIndex", MAParameterDataType.Int, primaryGroupIndex));
                sqlParms.Add(logDatabase.GetDbParameter("@PrimaryEnterpriseIndex", MAParameterDataType.Int, primaryEnterpriseIndex));
                sqlParms.Add(logDatabase.GetDbParameter("@GroupName", MAParameterDataType.NVarChar, groupName));
                sqlParms.Add(logDatabase.GetDbParameter("@MigratedLogGroupIndex", MAParameterDataType.Int, dr["LogGroupIndex"]));
                sqlParms.Add(logDatabase.GetDbParameter("@MigratedLogEnterpriseIndex", MAParameterDataType.Int, logEnterpriseIndex));
                logDatabase.ExecuteCommand(@"INSERT INTO CydaNiaLog.dbo.GroupRecord(PrimaryEnterpriseIndex, PrimaryGroupIndex, GroupName, 
									ActiveFlag, ModTimeStamp, MigratedLogGroupIndex, MigratedLogEnterpriseIndex) 
									VALUES (@PrimaryEnterpriseIndex, @PrimaryGroupIndex, @GroupName, 0, GetUTCDate(), 
									@MigratedLogGroupIndex, @MigratedLogEnterpriseIndex)", sqlParms);

            }
        }

        /// <summary>
        /// Users are matched by UserID; log users are migrated first, then primary users are copied
        /// in as active records.
        /// </summary>
        private void MigrateUsers(IDictionary<Int32, Int32> enterpriseMapping)
        {
            DataSet primaryUsers = primaryDatabase.SelectQuery(@"Select UserIndex, EnterpriseIndex, UserID, FirstName, LastName, UserType 
																	FROM CydaNiaDb.dbo.CydaNiaUser");
            IDictionary<String, Int32> primaryUserKeys = BuildKeyDictionary(primaryUsers, "UserID", "UserIndex");
            MigrateLogUsers(primaryUserKeys, enterpriseMapping);
            MigratePrimaryUsers(primaryUsers);
        }

        /// <summary>
        /// Copies each primary user as an active record; the display name is the first and last
        /// names joined by one space.
        /// </summary>
        private void MigratePrimaryUsers(DataSet primaryUsers)
        {
			processStatusQueue.Invoke(TraceMessage.MIGRATING_USER_RECORDS);
			foreach (DataRow dr in primaryUsers.Tables[0].Rows)
            {
                List<DbParameter> sqlParms = new List<DbParameter>();
                sqlParms.Add(logDatabase.GetDbParameter("@UserIndex", MAParameterDataType.Int, dr["UserIndex"]));
                sqlParms.Add(logDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, dr["EnterpriseIndex"]));
                sqlParms.Add(logDatabase.GetDbParameter("@UserID", MAParameterDataType.NVarChar, dr["UserID"]));
                // The DataRow indexer returns DBNull rather than null, so the ?. operators do not
                // apply. A NULL part turns into an empty string through DBNull.ToString: first
                // name A with a NULL last name gives "A ".
                sqlParms.Add(logDatabase.GetDbParameter("@DisplayName", MAParameterDataType.NVarChar, dr["FirstName"]?.ToString() + " " + dr["LastName"]?.ToString()));
                sqlParms.Add(logDatabase.GetDbParameter("@UserType", MAParameterDataType.Int, dr["UserType"]));
                logDatabase.ExecuteCommand(@"INSERT INTO CydaNiaLog.dbo.UserRecord(PrimaryEnterpriseIndex, PrimaryUserIndex, UserID, DisplayName, UserType, 
									ActiveFlag, ModTimeStamp) VALUES (@EnterpriseIndex, @UserIndex, @UserID, @DisplayName, @UserType,
									1, GetUTCDate())", sqlParms);

            }
        }

        /// <summary>
        /// Unlike the other Log* migrations, this one guards UserID, UserName and UserType against
        /// NULL before use. The old UserName is stored as the record's DisplayName.
        /// </summary>
        private void MigrateLogUsers(IDictionary<String, Int32> primaryUserKeys, IDictionary<Int32, Int32> enterpriseMapping)
        {
			processStatusQueue.Invoke(TraceMessage.MIGRATING_LOG_USER_RECORDS);
			DataSet ds = logDatabase.SelectQuery(@"SELECT UserID, UserName, UserType, 0, GetUTCDate(), UserIndex as LogUserIndex, EnterpriseIndex as LogEnterpriseIndex
															FROM CydaNiaLog.dbo.UserDimension;");
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                int primaryUserIndex = INDEX_NOT_FOUND;
                String userId = string.Empty;
                if(dr["UserID"] != null && dr["UserID"] != System.DBNull.Value)
                {
                    userId = dr["UserID"].ToString();
                }   

                // A NULL log UserID becomes "", which can match a primary user whose UserID was
                // also NULL, because BuildKeyDictionary keys those under "" too.
                if (primaryUserKeys.ContainsKey(userId))
                {
                    primaryUserIndex = primaryUserKeys[userId];
                }
                int primaryEnterpriseIndex = INDEX_NOT_FOUND;
                int logEnterpriseIndex = int.Parse(dr["LogEnterpriseIndex"].ToString());
                if (enterpriseMapping.ContainsKey(logEnterpriseIndex))
                {
                    primaryEnterpriseIndex = enterpriseMapping[logEnterpriseIndex];
                }

                string userName = string.Empty;
                if (dr["UserName"] != null && dr["UserName"] != System.DBNull.Value)
                {
                    userName = dr["UserName"].ToString();
                }
                int userType = 0;

                // A NULL, empty or all-blank UserType is stored as 0; any other text must parse as
                // an int or the upgrade throws FormatException.
                if (dr["UserType"] != null && dr["UserType"] != System.DBNull.Value && dr["UserType"].ToString().Trim().Length > 0)
                {
                    userType = int.Parse(dr["UserType"].ToString());
                }

                List<DbParameter> sqlParms = new List<DbParameter>();
                sqlParms.Add(logDatabase.GetDbParameter("@PrimaryUserIndex", MAParameterDataType.Int, primaryUserIndex));
                sqlParms.Add(logDatabase.GetDbParameter("@PrimaryEnterpriseIndex", MAParameterDataType.Int, primaryEnterpriseIndex));
                sqlParms.Add(logDatabase.GetDbParameter("@UserID", MAParameterDataType.NVarChar, userId));
                sqlParms.Add(logDatabase.GetDbParameter("@DisplayName", MAParameterDataType.NVarChar, userName));
                sqlParms.Add(logDatabase.GetDbParameter("@UserType", MAParameterDataType.Int, userType));
                sqlParms.Add(logDatabase.GetDbParameter("@MigratedLogUserIndex", MAParameterDataType.Int, dr["LogUserIndex"]));
                sqlParms.Add(logDatabase.GetDbParameter("@MigratedLogEnterpriseIndex", MAParameterDataType.Int, logEnterpriseIndex));

                logDatabase.ExecuteCommand(@"INSERT INTO CydaNiaLog.dbo.UserRecord(PrimaryEnterpriseIndex, PrimaryUserIndex, UserID, DisplayName, UserType, 
									ActiveFlag, ModTimeStamp, MigratedLogUserIndex, MigratedLogEnterpriseIndex) 
									VALUES (@PrimaryEnterpriseIndex, @PrimaryUserIndex, @UserID, @DisplayName, @UserType,
									0, GetUTCDate(), @MigratedLogUserIndex, @MigratedLogEnterpriseIndex)", sqlParms);
                
            }
        }

        /// <summary>
        /// Streams the old facts, joined to the new record tables by their migrated indexes, and
        /// writes one audit row per fact with an explicit index starting at 1 and an HMAC over the
        /// finished record. A fact missing a match in any joined table is not returned by the inner
        /// joins and is not migrated.
        /// </summary>
        private void MigrateLogFacts()
        {
            // These three dictionaries act as sets of IDs known to the new record tables; a fact's
            // ID is carried over only if it appears in the matching set.
            Dictionary<String, String> messageIdKeys = GetMessageIds();
            Dictionary<String, String> categoryIdKeys = GetCategoryIds();
            Dictionary<String, String> severityIdKeys = GetSeverityIds();

            processStatusQueue.Invoke(TraceMessage.MIGRATING_AUDIT_LOG_API_DEVICES);

			// Used only for the progress messages. The cast assumes SelectValue returns a boxed
			// int, which is what COUNT returns in SQL Server.
			int totalRecords = (int)logDatabase.SelectValue("SELECT Count(0) from CydaNiaLog.dbo.LogFacts");

			// Turning on identity insert lets the INSERT below supply AuditLogIndex itself instead
			// of taking identity values; the setting lasts for the session it is issued in.
			logDatabase.ExecuteCommand("SET IDENTITY_INSERT CydaNiaLog.dbo.AuditLog ON");
			// Used only to compute IntegrityHmac for each record.
			AuditLogDataProcessor auditDataProcessor = new AuditLogDataProcessor(ClientCommVersion.v2_20_00, primaryDatabase, logDatabase, new AdminConnectionInfo());

			DbDataReader dbRead = logDatabase.GetDbCommand(@"SELECT SD.DeviceID as ServerDeviceID, SD.ServerName, SD.IPAddress as ServerAddress, LF.ModuleName as ApplicationName,
										ER.PrimaryEnterpriseIndex, ER.EnterpriseName, GR.PrimaryGroupIndex, GR.GroupName,
									    UR.PrimaryUserIndex, UR.UserID, UR.DisplayName as UserDisplayName, UR.UserType,
										DR.PrimaryDeviceIndex, DR.DeviceID, DR.DeviceName, DR.DeviceType,	
										MD.MessageID, CD.Category as CategoryID, SD2.Severity as SeverityID, 
										CydaNiaLog.dbo.TicksToDateTime(DTD.DateHourMinuteTicks) AS EVENTDATETIME,
										LF.IPAddress as ConnectionAddress, LF.Other as AdditionalData 
										FROM CydaNiaLog.dbo.LogFacts LF
										INNER JOIN CydaNiaLog.dbo.ServerDimension SD ON LF.ServerIndex = SD.ServerIndex
										INNER JOIN CydaNiaLog.dbo.EnterpriseRecord ER ON LF.EnterpriseIndex = ER.MigratedLogEnterpriseIndex
										INNER JOIN CydaNiaLog.dbo.GroupRecord GR ON LF.GroupIndex = GR.MigratedLogGroupIndex
										INNER JOIN CydaNiaLog.dbo.UserRecord UR ON LF.UserIndex = UR.MigratedLogUserIndex
										INNER JOIN CydaNiaLog.dbo.DeviceRecord DR ON LF.DeviceIndex = DR.MigratedLogDeviceIndex
										INNER JOIN CydaNiaLog.dbo.MessageIDDimension MD ON LF.MessageIndex = MD.MessageIndex
										INNER JOIN CydaNiaLog.dbo.CategoryDimension CD ON LF.CategoryIndex = CD.CategoryIndex
										INNER JOIN CydaNiaLog.dbo.SeverityDimension SD2 ON LF.SeverityIndex = SD2.SeverityIndex
										INNER JOIN CydaNiaLog.dbo.DateTimeDimension DTD ON LF.DateTimeIndex = DTD.DateTimeIndex").ExecuteReader();
			// Timing starts after the reader is opened, so the reported time covers only the
			// read-and-insert loop.
			Stopwatch stopwatch = Stopwatch.StartNew();
			// Next AuditLogIndex to assign. It is incremented after each successful insert, so the
			// finally block reports rowIndex - 1 as the number of rows written.
			int rowIndex = 1;
            try
            {
                while (dbRead.Read())
                {
                    // The constructor receives the local server's details, but the four fields
                    // that follow overwrite the server and module values with those from the fact
                    // row.
                    LogRecord logRecord = new LogRecord(ServerInfo.LocalServer.DeviceID.ToString(), ServerInfo.LocalServer.Name, ServerInfo.LocalServer.IPAddress);
                    logRecord.AuditLogIndex = rowIndex;
                    // Each GetValue index follows the column order of the SELECT above; a NULL in
                    // any column cast here throws InvalidCastException and ends the loop, with the
                    // finally block still running.
                    logRecord.ServerDeviceId = (string)dbRead.GetValue(0);
                    logRecord.ServerName = (string)dbRead.GetValue(1);
                    logRecord.ServerAddress = (string)dbRead.GetValue(2);
                    logRecord.ModuleName = (string)dbRead.GetValue(3);
                    int primaryEnterpriseIndex = (int)dbRead.GetValue(4);
                    // Carries the migration's -2 sentinel into the audit row as -3; the same
                    // conversion is repeated for group, user and device below.
                    if(INDEX_NOT_FOUND == primaryEnterpriseIndex)
                    {
                        primaryEnterpriseIndex = AUDIT_INDEX_NOT_FOUND;
                    }
                    logRecord.PrimaryEnterpriseIndex = primaryEnterpriseIndex;
                    logRecord.EnterpriseName = (string)dbRead.GetValue(5);
                    int primaryGroupIndex = (int)dbRead.GetValue(6);
                    if (INDEX_NOT_FOUND == primaryGroupIndex)
                    {
                        primaryGroupIndex = AUDIT_INDEX_NOT_FOUND;
                    }
                    logRecord.PrimaryGroupIndex = primaryGroupIndex;
                    logRecord.GroupName = (string)dbRead.GetValue(7);
                    int primaryUserIndex = (int)dbRead.GetValue(8);
                    if (INDEX_NOT_FOUND == primaryUserIndex)
                    {
                        primaryUserIndex = AUDIT_INDEX_NOT_FOUND;
                    }
                    logRecord.PrimaryUserIndex = primaryUserIndex;
                    logRecord.UserID = (string)dbRead.GetValue(9);
                    logRecord.UserDisplayName = (string)dbRead.GetValue(10);
                    logRecord.UserType = (int)dbRead.GetValue(11);
                    int primaryDeviceIndex = (int)dbRead.GetValue(12);
                    if (INDEX_NOT_FOUND == primaryDeviceIndex)
                    {
                        primaryDeviceIndex = AUDIT_INDEX_NOT_FOUND;
                    }
                    logRecord.PrimaryDeviceIndex = primaryDeviceIndex;
                    logRecord.DeviceID = (string)dbRead.GetValue(13);
                    logRecord.DeviceName = (string)dbRead.GetValue(14);
                    logRecord.DeviceTypeDisplay = (string)dbRead.GetValue(15);
                    String messageId = (string)dbRead.GetValue(16);
                    // An unknown message ID is not copied, and MessageId keeps whatever default
                    // LogRecord gives it.
                    if (messageIdKeys.ContainsKey(messageId))
                    {
                        logRecord.MessageId = messageId;
                    }
                    String categoryId = (string)dbRead.GetValue(17);
                    // The category 10015, or any category not in CategoryRecord, is replaced by
                    // AuditCategory.Initialize_System through the Category property instead of
                    // being copied as an ID.
                    if("10015" != categoryId && categoryIdKeys.ContainsKey(categoryId))
                    {
                        logRecord.CategoryId = categoryId;
                    }
                    else
                    {
                        logRecord.Category = AuditCategory.Initialize_System;
                    }
                    String severityId = (string)dbRead.GetValue(18);
                    
                    // The severity text Information, the value 100004, or any severity not in
                    // SeverityRecord all become AuditSeverity.Information; only other known IDs
                    // are copied through.
                    if ("Information" != severityId && "100004" != severityId & severityIdKeys.ContainsKey(severityId))
                    {
                        logRecord.SeverityId = severityId;
                    }
                    else
                    {
                        logRecord.Severity = AuditSeverity.Information;
                    }
                    logRecord.EventDateTime = (DateTime) dbRead.GetValue(19);
                    logRecord.ConnectionAddress = (string)dbRead.GetValue(20);
                    logRecord.AdditionalData = (string)dbRead.GetValue(21);

                    List<DbParameter> sqlParms = new List<DbParameter>();
                    sqlParms.Add(logDatabase.GetDbParameter("@AuditLogIndex", MAParameterDataType.Int, logRecord.AuditLogIndex));
                    sqlParms.Add(logDatabase.GetDbParameter("@ServerDeviceId", MAParameterDataType.NVarChar, logRecord.ServerDeviceId));
                    sqlParms.Add(logDatabase.GetDbParameter("@ServerName", MAParameterDataType.NVarChar, logRecord.ServerName));
                    sqlParms.Add(logDatabase.GetDbParameter("@ServerAddress", MAParameterDataType.NVarChar, logRecord.ServerAddress));
                    sqlParms.Add(logDatabase.GetDbParameter("@ApplicationName", MAParameterDataType.NVarChar, logRecord.ModuleName));
                    sqlParms.Add(logDatabase.GetDbParameter("@PrimaryEnterpriseIndex", MAParameterDataType.Int, logRecord.PrimaryEnterpriseIndex));
                    sqlParms.Add(logDatabase.GetDbParameter("@EnterpriseName", MAParameterDataType.NVarChar, logRecord.EnterpriseName));
                    sqlParms.Add(logDatabase.GetDbParameter("@PrimaryGroupIndex", MAParameterDataType.Int, logRecord.PrimaryGroupIndex));
                    sqlParms.Add(logDatabase.GetDbParameter("@GroupName", MAParameterDataType.NVarChar, logRecord.GroupName));
                    sqlParms.Add(logDatabase.GetDbParameter("@PrimaryUserIndex", MAParameterDataType.Int, logRecord.PrimaryUserIndex));
                    sqlParms.Add(logDatabase.GetDbParameter("@UserID", MAParameterDataType.NVarChar, logRecord.UserID));
                    sqlParms.Add(logDatabase.GetDbParameter("@UserDisplayName", MAParameterDataType.NVarChar, logRecord.UserDisplayName));
                    sqlParms.Add(logDatabase.GetDbParameter("@UserType", MAParameterDataType.Int, logRecord.UserType));
                    sqlParms.Add(logDatabase.GetDbParameter("@PrimaryDeviceIndex", MAParameterDataType.Int, logRecord.PrimaryDeviceIndex));
                    sqlParms.Add(logDatabase.GetDbParameter("@DeviceID", MAParameterDataType.NVarChar, logRecord.DeviceID));
                    sqlParms.Add(logDatabase.GetDbParameter("@DeviceName", MAParameterDataType.NVarChar, logRecord.DeviceName));
                    sqlParms.Add(logDatabase.GetDbParameter("@DeviceType", MAParameterDataType.NVarChar, logRecord.DeviceTypeDisplay));
                    // The admin fields are never assigned in this loop, so they carry LogRecord's
                    // defaults.
                    sqlParms.Add(logDatabase.GetDbParameter("@AdminPrimaryUserIndex", MAParameterDataType.Int, logRecord.AdminPrimaryUserIndex));
                    sqlParms.Add(logDatabase.GetDbParameter("@AdminUserID", MAParameterDataType.NVarChar, logRecord.AdminUserID));
					sqlParms.Add(logDatabase.GetDbParameter("@MessageId", MAParameterDataType.NVarChar, logRecord.MessageId));
                    sqlParms.Add(logDatabase.GetDbParameter("@CategoryId", MAParameterDataType.NVarChar, logRecord.CategoryId));
                    sqlParms.Add(logDatabase.GetDbParameter("@SeverityId", MAParameterDataType.NVarChar, logRecord.SeverityId));
                    sqlParms.Add(logDatabase.GetDbParameter("@EventDateTime", MAParameterDataType.DateTime, logRecord.EventDateTime));
                    sqlParms.Add(logDatabase.GetDbParameter("@ConnectionAddress", MAParameterDataType.NVarChar, logRecord.ConnectionAddress));
                    sqlParms.Add(logDatabase.GetDbParameter("@AdditionalData", MAParameterDataType.NVarChar, logRecord.AdditionalData));
					// The HMAC is computed only after every field above is set, so it covers the
					// values actually being inserted.
					sqlParms.Add(logDatabase.GetDbParameter("@IntegrityHmac", MAParameterDataType.VarBinary, auditDataProcessor.CalculateHmac(logRecord)));
					
					logDatabase.ExecuteCommand(@"INSERT INTO CydaNiaLog.dbo.AuditLog
									(AuditLogIndex, ServerDeviceID,ServerName,ServerAddress,ApplicationName,PrimaryEnterpriseIndex,EnterpriseName,
									PrimaryGroupIndex,GroupName,PrimaryUserIndex,UserID,UserDisplayName,UserType,PrimaryDeviceIndex,
									DeviceID,DeviceName,DeviceType,AdminPrimaryUserIndex,AdminUserID,MessageID,CategoryID,SeverityID,
									EventDateTime,ConnectionAddress,AdditionalData,IntegrityHmac,ModTimestamp)
									VALUES
									(@AuditLogIndex, @ServerDeviceID, @ServerName,@ServerAddress, @ApplicationName, @PrimaryEnterpriseIndex, @EnterpriseName, 
									@PrimaryGroupIndex, @GroupName, @PrimaryUserIndex, @UserID, @UserDisplayName, @UserType, @PrimaryDeviceIndex, 
									@DeviceID, @DeviceName, @DeviceType, @AdminPrimaryUserIndex, @AdminUserID, @MessageID, @CategoryID, @SeverityID, 
									@EventDateTime, @ConnectionAddress, @AdditionalData, @IntegrityHmac, GetUTCDate());", sqlParms);

                    // Reports progress on every 10,000th row, for example at rows 10000 and 20000,
                    // with the current row and the total from the earlier count.
                    if (rowIndex % 10000 == 0)
                    {
                        processStatusQueue.Invoke(TraceMessage.MIGRATING_AUDIT_LOG_API_DEVICES_STATUS, rowIndex.ToString("#,###,###, ##0"), totalRecords.ToString("#,###,###, ##0"));
                    }
					rowIndex++;
				}
            }
            finally
            {
                // Runs on success and on failure alike, so the completion message and the reader
                // close happen even when an insert or cast throws mid-migration.
                stopwatch.Stop();
                // After three inserted rows rowIndex is 4, so this reports 3; a row that threw is
                // not counted.
                processStatusQueue.Invoke(TraceMessage.MIGRATING_FROM_DETAIL_AUDIT_TO_AUDIT_COMPLETE, rowIndex-1, stopwatch.ElapsedMilliseconds);
                dbRead.Close();
            }
        }
        		
		/// <summary>
		/// Returns the known message IDs, each mapped to itself. A duplicate ID makes Add throw.
		/// DataRow looks up column names case-insensitively, so MessageId finds the selected
		/// MessageID column.
		/// </summary>
		private Dictionary<String, String> GetMessageIds()
		{
			Dictionary<String, String> messageIds = new Dictionary<String, String>();
			DataSet ds = logDatabase.SelectQuery(@"SELECT MessageID from CydaNiaLog.dbo.MessageRecord");
			foreach (System.Data.DataRow dRow in ds.Tables[0].Rows)
			{
				messageIds.Add(dRow["MessageId"].ToString(), dRow["MessageId"].ToString());
			}
			return messageIds;
		}
		
		/// <summary>
		/// Same pattern for category IDs; the set is used to decide between copying a fact's
		/// category ID and falling back to Initialize_System.
		/// </summary>
		private Dictionary<String, String> GetCategoryIds()
		{
			Dictionary<String, String> categories = new Dictionary<String, String>();
			DataSet ds = logDatabase.SelectQuery(@"SELECT CategoryID from CydaNiaLog.dbo.CategoryRecord");
			foreach (DataRow dRow in ds.Tables[0].Rows)
			{
				categories.Add(dRow["CategoryId"].ToString(), dRow["CategoryId"].ToString());
			}
			return categories;
		}
		
		/// <summary>
		/// Same pattern for severity IDs; a duplicate SeverityID in the table makes Add throw and
		/// stops the audit migration before any rows are read.
		/// </summary>
		private Dictionary<String, String> GetSeverityIds()
		{
			Dictionary<String, String> severities = new Dictionary<String, String>();
			DataSet ds = logDatabase.SelectQuery(@"SELECT SeverityID from CydaNiaLog.dbo.SeverityRecord");
			foreach (DataRow dRow in ds.Tables[0].Rows)
			{
				severities.Add(dRow["SeverityId"].ToString(), dRow["SeverityId"].ToString());
			}
			return severities;
		}

    }
}
