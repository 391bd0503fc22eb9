/*
 * Brings the primary and log databases up to the 3.1.3 schema and data layout, but only when the
 * recorded starting version is older than 3.1.3. Upgrade runs a fixed sequence of private steps.
 * Each step sends T-SQL through ExecuteCommand to one of the two IDatabaseClass connections. Many
 * steps turn text columns into integer codes the same way: copy into a temp column, blank the
 * original, change its type, map back with CASE, then drop the temp column. The policy steps add
 * Policy rows with explicit indexes, then create or repoint GroupPolicy values and recompute their
 * HMACs through one PolicyIntegrityDataProcessor. File-block HMACs are recomputed after all
 * GroupPolicy changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.Attribute;
using CydaNia.Data.AdminTypes.Audit;
using CydaNia.Data.AdminTypes.Util;
using CydaNia.Data.Audit;
using CydaNia.Data.Access;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Attribute;
using CydaNia.Data.ClientTypes.Audit;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.ClientTypes.Device;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Data.DataProcessor;
using CydaNia.Data.DataProcessor.Audit;
using CydaNia.Data.DataProcessor.Policy;
using CydaNia.Diagnostics;
using CydaNia.PS.Database.Upgrade._3_1_2;

namespace CydaNia.PS.Database.Upgrade._3_1_3
{
    /// <summary>
    /// Created with both database connections, a progress callback, the starting version and an
    /// audit log; its only public entry point is Upgrade, and every other member is a step or
    /// helper that Upgrade reaches.
    /// </summary>
    class DatabaseUpgradeTo_3_1_3 : IDatabaseUpgrader
    {
        /// <summary>
        /// Upgrade returns this value whether or not any step ran, so callers always see 3.1.3 as
        /// the resulting version.
        /// </summary>
        public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_3_1_3_10470;
        /// <summary>
        /// Builds the XML strings stored as ranges and defaults for the policies inserted in
        /// PolicyChanges, for example a one-element list of true for the Boolean policies.
        /// </summary>
        private readonly SerializationHelper _serializationHelper = new SerializationHelper();
        /// <summary>
        /// Target of most steps: device, report, policy, attribute, user and service pack tables.
        /// </summary>
        private readonly IDatabaseClass _primaryDatabase;
        /// <summary>
        /// Target of the DatabaseVersion, audit log, user record and stored procedure changes, and
        /// of the LogFactsCompleteView redefinition.
        /// </summary>
        private readonly IDatabaseClass _logDatabase;
        /// <summary>
        /// Invoked like a delegate in Upgrade to report the upgrade start together with the target
        /// version.
        /// </summary>
        private readonly MonitoredProcessStatusQueue _processStatusQueue;
        /// <summary>
        /// Compared against the 3.1.3 constant to decide whether the whole step sequence runs.
        /// </summary>
        private readonly Version _fromVersion;
        /// <summary>
        /// Used only by MigrateAuditLog, which checks log integrity before it rewrites any audit
        /// records.
        /// </summary>
        private readonly AuditLog _auditLog;

        internal DatabaseUpgradeTo_3_1_3(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion, AuditLog auditLog)
        {
            _primaryDatabase = primaryDatabase;
            _logDatabase = logDatabase;
            _processStatusQueue = processStatusQueue;
            _fromVersion = fromVersion;
            _auditLog = auditLog;
        }

        /// <summary>
        /// Sets a 5000 timeout on both connections first, so every later command runs under it. If
        /// _fromVersion is below the 3.1.3 constant, each step runs once in the order shown; if it
        /// is equal or newer, nothing is touched. Either way the method returns LatestVersion.
        /// </summary>
        public Version Upgrade()
        {
            _primaryDatabase.SetTimeout(5000);
            _logDatabase.SetTimeout(5000);
            
            if (_fromVersion < DatabaseUpgradeFactory.VERSION_3_1_3_10470)
            { 
                // Reports the start of the upgrade before any schema change, passing the version
                // being upgraded to.
                _processStatusQueue(TraceMessage.DatabaseUpgradeStartFinish, DatabaseUpgradeFactory.VERSION_3_1_3_10470);
                
                AlterDatabaseVersion();
                // Adds the integer status, type and ApplicationIndex columns to Device and
                // converts the old text columns into them.
                AlterDevice();
                MigrateDeviceAttributeData();
                // Drops tables and views and adds the foreign key from DeviceAttributes to
                // Application. It then adds or updates one Attributes row per AttributeId value.
                AlterAtributeTables();
                AlterReports();
                AlterScheduledReports();
                // Converts SubmittedReports.Status from text to an integer code; unrecognized text
                // becomes 0.
                AlterSubmittedReports();
                AlterUsersGroups();
                // Removes four report and user-group views in a single batch. If any of them is
                // missing, that batch fails.
                DropUnusedViews();
                AddPolicyServerSettings();
                AlterCydaNiaUser();

                Logging.Debug("Alter Policy");
                // Must run before PolicyChanges. It adds LegacyPolicyName and
                // GroupPolicy.EnterpriseIndex and makes GroupPolicy.GroupIndex and
                // ComplexParentIndex nullable. The later inserts and updates write to these
                // columns, including NULL group indexes.
                AlterPolicy();

                Logging.Debug("Alter AuditLog");
                // Renames AuditLog.DeviceType and AdditionalData to their Display forms.
                // AlterLogDatabaseViews, the last step, selects the new names, so this must come
                // first.
                AlterAuditLog();

                Logging.Debug("Alter ServicePack");
                AlterServicePack();
                AlterUserRecord();
                // Creates the table that pairs user and group indexes, keyed on both.
                CreateUsersGroupsExternallyDeleted();
                DeleteUnusedLogTables();
                // Inserts the new policies and seeds or repoints their GroupPolicy values. It also
                // deletes retired policies and recomputes file HMACs.
                PolicyChanges();
                AddLogMessages();
                MigrateApplicationTable();
                DeleteOldFDEFromPDASoftwareTable();
                // Must stay after AlterAuditLog, because the redefined view reads the renamed
                // AuditLog columns.
                AlterLogDatabaseViews();
            }

            return LatestVersion;
        }

        #region Database Version Changes
        /// <summary>
        /// Removes DatabaseVersion.DatabaseName from both databases. On the log database the unique
        /// constraint is dropped first, if sys.objects lists it, because SQL Server will not drop a
        /// column that a constraint still uses. The primary database command has no such guard.
        /// </summary>
        private void AlterDatabaseVersion()
        { 
            _primaryDatabase.ExecuteCommand(@"alter table DatabaseVersion drop column DatabaseName");
            _logDatabase.ExecuteCommand(@"IF EXISTS (SELECT 1 from sys.objects where name = 'UQ_DatabaseVersion_DatabaseName_Version')  ALTER TABLE DatabaseVersion DROP CONSTRAINT UQ_DatabaseVersion_DatabaseName_Version;
										  alter table DatabaseVersion drop column DatabaseName");
        }
        #endregion

        #region Policy Changes
        /// <summary>
        /// Runs in three phases: widen and add columns, move the text type and enforcer values into
        /// temp columns and make the originals integers, then call the migrator and drop the temp
        /// and obsolete columns and tables. The migrator calls sit between the two SQL batches on
        /// purpose.
        /// </summary>
        private void AlterPolicy()
        {
            Logging.Debug("First Alter Table");
            // Widens range, default and value columns to nvarchar(4000). EnterpriseControlled gets
            // DEFAULT(0) so existing GroupPolicy rows are filled with 0 when the NOT NULL column
            // is added. Making GroupIndex nullable lets later code store enterprise-level values
            // that have no group.
            _primaryDatabase.ExecuteCommand(@"  ALTER TABLE Policy ADD PolicyDataTypeTemp nvarchar(20);
												ALTER TABLE Policy ADD PolicyEnforcerTemp nvarchar(50)
												ALTER TABLE Policy ALTER COLUMN PolicyRange nvarchar(4000);
												ALTER TABLE Policy ALTER COLUMN PolicyDefaultValue nvarchar(4000);
												ALTER TABLE Policy ADD LegacyPolicyName nvarchar(1024) NULL;
												ALTER TABLE GroupPolicy ADD EnterpriseControlled bit NOT NULL DEFAULT(0);
												ALTER TABLE GroupPolicy ADD EnterpriseIndex int NULL;
												ALTER TABLE GroupPolicy ALTER COLUMN GroupIndex int NULL;
												ALTER TABLE GroupPolicy ALTER COLUMN PolicyRange nvarchar(4000);
												ALTER TABLE GroupPolicy ALTER COLUMN PolicyValue nvarchar(4000);
												ALTER TABLE GroupPolicy ALTER COLUMN ComplexParentIndex int NULL;

");
            Logging.Debug("Populate Temp Data");
            // The five views are dropped before the Policy columns change type. Each original is
            // blanked to '' before ALTER COLUMN ... int, because SQL Server converts '' to 0,
            // while leftover text such as a type name would make the conversion fail. The real
            // values survive in PolicyDataTypeTemp and PolicyEnforcerTemp.
            _primaryDatabase.ExecuteCommand(@"
													DROP VIEW ApplicationPolicyEnterpriseView;
													DROP VIEW EnterprisePolicyValueView;
													DROP VIEW GroupPolicyValueView;
													DROP VIEW GroupPolicyView
													DROP VIEW PolicyGroupPolicyView;
													UPDATE Policy SET PolicyDataTypeTemp = PolicyDataType;
													UPDATE Policy SET PolicyDataType = '';
													ALTER TABLE Policy ALTER COLUMN PolicyName nvarchar(1024) NOT NULL; 
													ALTER TABLE Policy ALTER COLUMN PolicyDataType int NOT NULL; 
													ALTER TABLE Policy ALTER COLUMN PolicyParentId int NULL; 
													UPDATE Policy SET PolicyEnforcerTemp = PolicyEnforcer;
													UPDATE Policy SET PolicyEnforcer = '';
													ALTER TABLE Policy ALTER COLUMN PolicyEnforcer int; 
");
            Logging.Debug("Start Migration");
            // At this point PolicyDataTypeTemp and PolicyEnforcerTemp still hold the original
            // text. The next batch drops them, so these four migrations cannot move after it.
            var policyDataTypeRangeMigrator = new PolicyDataTypeRangeMigrator(_primaryDatabase);
            policyDataTypeRangeMigrator.MigratePolicies();
            policyDataTypeRangeMigrator.MigrateGroupPolicies();
            policyDataTypeRangeMigrator.MigrateEnterprisePolicies();
            policyDataTypeRangeMigrator.MigrateEnterpriseFilePolicies();

            Logging.Debug("Second Alter Table");
            // Removes the temp columns, two obsolete Policy columns and three tables in one batch.
            // If any object is already gone, the batch fails.
            _primaryDatabase.ExecuteCommand(@"	
												ALTER TABLE Policy DROP COLUMN PolicyDataTypeTemp;
												ALTER TABLE Policy DROP COLUMN PolicyType;
												ALTER TABLE Policy DROP COLUMN PolicyDescription;
												ALTER TABLE Policy DROP COLUMN PolicyEnforcerTemp;
												DROP TABLE SuperUserResponses;
												DROP TABLE EnterprisePolicyFile;
												DROP TABLE EnterprisePolicy;
");
            // PolicyRuleNumber is removed through the helper instead of inside the batch above.
            UpgradeHelper.DropColumn(_primaryDatabase, "Policy", "PolicyRuleNumber");
        }

        private void AlterCydaNiaUser()
        {
            // IsDeleted has DEFAULT(0), so every existing user row gets 0 when the NOT NULL column
            // is added. DirectoryObjectID starts as NULL for all of them.
            _primaryDatabase.ExecuteCommand(@"ALTER TABLE CydaNiaUser ADD IsDeleted bit NOT NULL DEFAULT(0) 
                                               ALTER TABLE CydaNiaUser ADD DirectoryObjectID nvarchar(255) NULL");
        }

        private void AlterUsersGroups()
        {
            // The DEFAULT 0 fills existing UsersGroups rows, so current memberships all start with
            // ExternallyManaged set to 0.
            _primaryDatabase.ExecuteCommand(@"ALTER TABLE UsersGroups ADD ExternallyManaged bit NOT NULL DEFAULT 0");
        }

        private void DropUnusedViews()
        {
            _primaryDatabase.ExecuteCommand(@"DROP VIEW SubmittedReportsView;
												DROP VIEW ScheduledReportsView;
												DROP VIEW GroupUserView;
                                                DROP VIEW UsersGroupsView;");
        }

        private void AlterScheduledReports()
        {
            // Adds the temp column that keeps the old interval text and drops WeekDay in the same
            // batch.
            _primaryDatabase.ExecuteCommand(@"alter table ScheduledReports add IntervalTypeTemp varchar(50)
												alter table ScheduledReports drop column WeekDay");

            // Same text-to-int pattern: blanking to '' lets the type change succeed, then CASE
            // maps the saved text. Example: 'Monthly' becomes 3. Any other value, including NULL,
            // becomes 1, the same code as 'BiWeekly'.
            _primaryDatabase.ExecuteCommand(@"
												update ScheduledReports set IntervalTypeTemp = IntervalType
												update ScheduledReports set IntervalType = ''
												alter table ScheduledReports alter column IntervalType int 
												update ScheduledReports set IntervalType = case (IntervalTypeTemp) 
													when 'Daily' then 0
													when 'BiWeekly' then 1
													when 'Weekly' then 2
													when 'Monthly' then 3
													else 1
												end
												alter table ScheduledReports drop column IntervalTypeTemp");
        }

        private void AlterSubmittedReports()
        {
            _primaryDatabase.ExecuteCommand(@"alter table SubmittedReports add StatusTemp nvarchar(50);");

            // Maps the saved Status text to codes. 'Ready' becomes 2 and 'No Data' becomes 3.
            // Unmatched text or NULL becomes 0, the same code as 'Submitted'.
            _primaryDatabase.ExecuteCommand(@"
												update SubmittedReports set StatusTemp = Status
												update SubmittedReports set Status = ''
												alter table SubmittedReports alter column Status int 
												update SubmittedReports set Status = case (StatusTemp) 
													when 'Submitted' then 0
													when 'Running' then 1
													when 'Ready' then 2
													when 'No Data' then 3
													when 'Error' then 4
													else 0
												end
												alter table SubmittedReports drop column StatusTemp");
        }

        /// <summary>
        /// The order matters. Names are rewritten first, then suffixed, then tagged by exact name,
        /// and only after that are the source columns dropped. Tagging before the rename or suffix
        /// would match no rows.
        /// </summary>
        private void AlterReports()
        {
            // Each column is added with a default, so existing Reports rows get ReportTag 0,
            // ReportVersion 0, ReportCategory 1 and Active 1, and TargetDatabase NULL.
            _primaryDatabase.ExecuteCommand(@"alter table Reports add ReportTag int NOT NULL DEFAULT 0;");
            _primaryDatabase.ExecuteCommand(@"alter table Reports add ReportVersion int NOT NULL DEFAULT 0;");
            _primaryDatabase.ExecuteCommand(@"alter table Reports add ReportCategory int NOT NULL DEFAULT 1;");
            _primaryDatabase.ExecuteCommand(@"alter table Reports add Active bit NOT NULL DEFAULT 1;");
            _primaryDatabase.ExecuteCommand(@"alter table Reports add TargetDatabase int NULL;");
            // Replaces the old name fragment with 'Full Disk Encryption' anywhere inside
            // ReportName. Several names matched later in TagExistingReports depend on this
            // rewrite.
            _primaryDatabase.ExecuteCommand(@"update Reports set ReportName = REPLACE(ReportName, 'DataArmor', 'Full Disk Encryption');");
            // Only reports whose ActiveStatus is 'active' get '_Disabled' appended. For example,
            // 'Users Added Report' becomes 'Users Added Report_Disabled', and inactive reports
            // keep their names.
            _primaryDatabase.ExecuteCommand(@"update Reports set ReportName = case (ActiveStatus) when 'active' then ReportName + '_Disabled' else ReportName end;");
            // Every report is switched off, including those just renamed, whatever its former
            // status.
            _primaryDatabase.ExecuteCommand(@"update Reports set Active = 0;");
            // Reports that were alerts (DoAlert = 1) move to category 2; all others keep the
            // default 1.
            _primaryDatabase.ExecuteCommand("update Reports set ReportCategory = 2 where DoAlert = 1");
            // 'CydaNiaLog' maps to 1. 'CydaNiaDb', any other value and NULL all map to 0.
            _primaryDatabase.ExecuteCommand(@"update Reports set TargetDatabase = case (ReportTargetDatabase) when 'CydaNiaDb' then 0 when 'CydaNiaLog' then 1 else 0 end");

            TagExistingReports();

            UpgradeHelper.DropColumn(_primaryDatabase, "Reports", "ActiveStatus");
            UpgradeHelper.DropColumn(_primaryDatabase, "Reports", "DoAlert");
            UpgradeHelper.DropColumn(_primaryDatabase, "Reports", "ReportTargetDatabase");
            _primaryDatabase.ExecuteCommand(@"ALTER TABLE Reports ALTER COLUMN ReportName nvarchar(255) NULL;");
            _primaryDatabase.ExecuteCommand(@"ALTER TABLE Reports ALTER COLUMN ReportRDLC image NULL;");
            _primaryDatabase.ExecuteCommand(@"ALTER TABLE Reports ALTER COLUMN ReportQuery nvarchar(4000) NULL;");
            // Checks sys.objects for the procedure as a T-SQL (P) or CLR (PC) procedure before
            // dropping it, so a missing procedure does not fail the step.
            _logDatabase.ExecuteCommand(@"IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[usp_ConsecutiveFailedLoginAttempts]') AND type in (N'P', N'PC')) DROP PROCEDURE [dbo].[usp_ConsecutiveFailedLoginAttempts]");
        }

        /// <summary>
        /// Each UPDATE matches one exact name that ends in '_Disabled'. Only reports that were
        /// active before the suffix step get a tag; every other report keeps ReportTag 0. A name
        /// with no matching row simply updates nothing.
        /// </summary>
        private void TagExistingReports()
        {
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.ComponentVersionsReport, "Component Versions Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.ConsecutiveFailedLoginAttemptsOnSingleDevice, "Consecutive Failed Logon Attempts on a Single Device Alert_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.DataArmorDeviceEncryptionStatus, "Full Disk Encryption Device Encryption Status Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.DataArmorNotFullyEncrypted, "Full Disk Encryption Not Fully Encrypted Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.DataArmorVersionCount, "Full Disk Encryption Version Count Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.DeviceCountByType, "Device Count By Type Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.DeviceOperatingSystemCount, "Device Operating System Count Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.DevicesNotCommunicating, "Devices Not Communicating Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.DevicesWithLastLoggedInUser, "Devices with Last Logged in User Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.EncryptionByDeviceType, "Encryption By Device Type Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.EnterpriseAvailableLicense, "Enterprise Available License Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.EnterpriseUserActivity, "Enterprise User Activity Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.LogIntegrity, "Log Integrity Alert_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.MobileLoginsByMonth, "Mobile Logins By Month Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.PdaDevicesByLastSyncDate, "PDA Devices By Last Sync Date Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.PhoneProvisioning, "Phone Provisioning Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.PolicyTamperingInd, "Policy Tampering Alert_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.PrimaryAndSecondaryActionsAlert, "Primary and Secondary Action Enforced Alert_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.UserActivityByDay, "User Activity By Day Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.UsersAdded, "Users Added Report_Disabled"));
            _primaryDatabase.ExecuteCommand(string.Format("UPDATE Reports SET ReportTag = {0} WHERE ReportName = '{1}'", (int) ReportTag.UsersNeverLoggedOntoEncryptedLaptops, "Users Never Logged into a Device Report_Disabled"));
        }

        /// <summary>
        /// Adds the new Device columns, turns StatusFlag into DeviceStatus, and turns DeviceType
        /// from text into an integer through DeviceTypeTemp.
        /// </summary>
        private void AlterDevice()
        {
            // The NOT NULL columns get DEFAULT(0), so existing devices start with EncryptionStatus
            // 0, DeviceStatus 0 and IsDeleted 0. ApplicationIndex and DeviceTypeTemp start as
            // NULL.
            _primaryDatabase.ExecuteCommand(@"ALTER TABLE Device ADD EncryptionStatus int NOT NULL DEFAULT(0);
										ALTER TABLE Device ADD DeviceStatus int NOT NULL DEFAULT(0)
										ALTER TABLE Device ADD DeviceTypeTemp nvarchar(50) NULL 
										ALTER TABLE Device ADD IsDeleted bit NOT NULL DEFAULT(0) 
                                        ALTER TABLE Device ADD ApplicationIndex int NULL");

            // 'Active' maps to 0 and 'CydaNiaLog' maps to 1. Any other StatusFlag, including NULL,
            // also becomes 0.
            _primaryDatabase.ExecuteCommand(@"UPDATE Device SET DeviceStatus = CASE (StatusFlag) 
													WHEN 'Active' THEN 0
													WHEN 'CydaNiaLog' THEN 1
													ELSE 0
												END");
            // The default constraint on StatusFlag has to go first, because SQL Server refuses to
            // drop a column that a default constraint is bound to.
            UpgradeHelper.DropDefaultConstraint(_primaryDatabase, "Device", "StatusFlag");

            _primaryDatabase.ExecuteCommand(@"ALTER TABLE Device DROP COLUMN StatusFlag");
            // DeviceType is blanked before the type change so '' converts to 0. The index is
            // dropped before ALTER COLUMN, and the default is added before the column becomes NOT
            // NULL. 'PPC' maps to 1, and 'Client' or anything else maps to 0. Devices with a NULL
            // ApplicationIndex whose names start with 'KA.' get ApplicationIndex 9.
            _primaryDatabase.ExecuteCommand(@"UPDATE Device SET DeviceTypeTemp = DeviceType
												UPDATE Device SET DeviceType = ''
												DROP INDEX Device.IX_DeviceIDNameType
												ALTER TABLE Device ALTER COLUMN DeviceType int;
												ALTER TABLE Device ADD CONSTRAINT DF_Device_DeviceType DEFAULT 0 FOR DeviceType
												ALTER TABLE Device ALTER COLUMN DeviceType int NOT NULL
												UPDATE Device set DeviceType = CASE (DeviceTypeTemp) 
													WHEN 'Client' THEN 0
													WHEN 'PPC' THEN 1
													ELSE 0
												END
                                                UPDATE Device set ApplicationIndex = 9 WHERE ApplicationIndex IS NULL AND SUBSTRING(DeviceName, 1, 3) = 'KA.'
												ALTER TABLE Device DROP COLUMN DeviceTypeTemp");
        }

        private void MigrateDeviceAttributeData()
        {
            // Reuses the migrator from the 3.1.2 upgrade namespace. Its three calls run in this
            // order, before AlterAtributeTables drops the attribute tables and views.
            var deviceAttributeMigrator = new _3_1_2.DeviceAttributeMigrator(_primaryDatabase);
            deviceAttributeMigrator.MigrateDeviceAttributes();
            deviceAttributeMigrator.DeleteUnusedAttributes();
            deviceAttributeMigrator.MigrateAttributesName();
        }

        private void AlterAtributeTables()
        {
            // The new columns are nullable, so existing rows get NULL. The foreign key ties
            // DeviceAttributes.ApplicationIndex to Application; rows left NULL are not checked
            // against it.
            _primaryDatabase.ExecuteCommand(@"ALTER TABLE Attributes ADD AttributeId int NULL;
										ALTER TABLE Attributes ADD AttributeIdSubstitution nvarchar(255) NULL;
										ALTER TABLE DeviceAttributes ADD ApplicationIndex int NULL;
										ALTER TABLE Attributes DROP COLUMN AttributeCategory;
										ALTER TABLE Attributes DROP COLUMN AttributeTarget;
										ALTER TABLE Attributes DROP COLUMN Required;
										ALTER TABLE DeviceAttributes ADD CONSTRAINT FK_DeviceAttributes_Application FOREIGN KEY (ApplicationIndex) REFERENCES Application (ApplicationIndex);
										DROP TABLE ApplicationAttributes;
										DROP TABLE EnterpriseAttributes;
										DROP TABLE UserAttributes;
										DROP VIEW DeviceAttributesView;
										DROP VIEW UserAttributesView;");

            AddNewInternationalizableAttributes();
        }

        /// <summary>
        /// Visits every value of AttributeId. A throwaway PSAttribute supplies the name to look up.
        /// If a row with that name exists, it gets the enum value and an empty substitution; if
        /// not, a new row is inserted.
        /// </summary>
        private void AddNewInternationalizableAttributes()
        {
            var attributeDataAccess = new AttributeDataAccess(_primaryDatabase);
            foreach (AttributeId attributeId in Enum.GetValues(typeof(AttributeId)))
            {
                // Built only to read AttributeName for the lookup; it is never saved.
                var tempAttribute = new CydaNia.Data.AdminTypes.Attribute.PSAttribute(attributeId, null);

                var existingAttribute = attributeDataAccess.GetAttribute(tempAttribute.AttributeName);
                if (existingAttribute != null)
                {
                    // We are updating the attribute record with the AttributeId and clearing out the substitute name field.
                    UpdateAttribute(attributeId, existingAttribute.AttributeIndex.Value);
                    continue;
                }

                // We are inserting the attribute record with the AttributeId and an empty string for AttributeIdSubstitution.
                InsertAttribute(attributeId);
            }
        }

        /// <summary>
        /// Writes only AttributeId, an empty AttributeIdSubstitution and the current UTC time;
        /// every other column takes its default or NULL.
        /// </summary>
        private void InsertAttribute(AttributeId attributeId)
        {
            var parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@AttributeId", MAParameterDataType.Integer, attributeId));
            _primaryDatabase.ExecuteCommand(@"INSERT INTO Attributes (AttributeId, AttributeIdSubstitution, ModTimeStamp)
                                          VALUES (@AttributeId, '', GetUtcDate());", parameters);
        }

        /// <summary>
        /// Matches the existing row by AttributeIndex, so only that row gets the enum value. Its
        /// substitution is cleared to '' and its timestamp refreshed.
        /// </summary>
        private void UpdateAttribute(AttributeId attributeId, Int32 attributeIndex)
        {
            var parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@AttributeId", MAParameterDataType.Integer, attributeId));
            parameters.Add(_primaryDatabase.GetDbParameter("@AttributeIndex", MAParameterDataType.Integer, attributeIndex));
            _primaryDatabase.ExecuteCommand(@"UPDATE Attributes SET AttributeId = @AttributeId, AttributeIdSubstitution = '', ModTimeStamp = GetUtcDate()
								WHERE AttributeIndex = @AttributeIndex;", parameters);
        }
        #endregion

        #region Audit Log
        private void AlterAuditLog()
        {
            // Drops three audit procedures and renames two columns with sp_rename. The three added
            // columns are nullable, so existing audit rows get NULL in them.
            _logDatabase.ExecuteCommand(@"
								 drop proc usp_CreateAuditRecord;
								 drop proc usp_UpdateCompromisedAuditRecord;
								 drop proc usp_InsertMissingAuditRecord;
								 exec sp_rename 'AuditLog.DeviceType', 'DeviceTypeDisplay', 'COLUMN';
								 exec sp_rename 'AuditLog.AdditionalData', 'AdditionalDataDisplay', 'COLUMN';
								 ALTER TABLE AuditLog ADD DeviceTypeEnum int NULL;
								 ALTER TABLE AuditLog ADD AdditionalDataId int NULL;
								 ALTER TABLE AuditLog ADD AdditionalDataSubstitution nvarchar(4000) NULL;");
        }

        private void AlterUserRecord()
        {
            // Redefines usp_DeleteUserRecord to set ActiveFlag on the matching user row and then
            // return @@ROWCOUNT as a one-value result. A caller gets 0 when no row has that
            // PrimaryUserIndex.
            _logDatabase.ExecuteCommand(@"
								 alter PROC usp_DeleteUserRecord
	                                @ActiveFlag int,
	                                @PrimaryUserIndex int	
                                AS BEGIN
	                                UPDATE UserRecord SET ActiveFlag = @ActiveFlag WHERE PrimaryUserIndex = @PrimaryUserIndex
	                                SELECT @@ROWCOUNT
                                END;");
        }
        #endregion

        #region Policy Server Setting
        private void AddPolicyServerSettings()
        {
            // Adds one PolicyServerSettings row for server index 10: an integer setting with range
            // '1,1000000' and value '45'. Nothing checks whether the row already exists.
            _primaryDatabase.ExecuteCommand(@"INSERT INTO PolicyServerSettings( 
                                    PolicyServerIndex, 
                                    ParameterName, 
                                    ParameterDescription,
                                    ParameterType,
                                    ParameterRange,
                                    ParameterValue, ModTimestamp ) 
                                    values ( 10, 
                                            'ADSyncPollingInterval', 
                                            'The number of minutes between checks for Active Directory changes.', 
                                            'Integer',
                                            '1,1000000',
                                            '45', 
                                            GetUtcDate() )");
        }
        #endregion

        #region ServicePack
        private void AlterServicePack()
        {
            // The enum value is formatted into the DEFAULT clause, so every existing ServicePack
            // row gets that application index when the NOT NULL column is added.
            var sqlStatement = @"ALTER TABLE ServicePack ADD ApplicationIndex int NOT NULL DEFAULT(" + ((int)CydaNiaApplication.CydaNia).ToString() + ");";
            _primaryDatabase.ExecuteCommand(sqlStatement);

            _primaryDatabase.ExecuteCommand(@"ALTER TABLE ServicePack ADD StatusTemp nvarchar(50) NULL");
            // Same text-to-int pattern: 'Pending' becomes 0 and 'Available' becomes 1. Unmatched
            // text or NULL also becomes 0.
            _primaryDatabase.ExecuteCommand(@"UPDATE ServicePack SET StatusTemp = Status
												UPDATE ServicePack SET Status = ''
												ALTER TABLE ServicePack ALTER COLUMN Status int NOT NULL
												UPDATE ServicePack set Status = CASE (StatusTemp) 
													WHEN 'Pending' THEN 0
													WHEN 'Available' THEN 1
													ELSE 0
												END                                               
												ALTER TABLE ServicePack DROP COLUMN StatusTemp");
        }
        #endregion 

        #region UsersGroupsExternallyDeleted Table
        private void CreateUsersGroupsExternallyDeleted()
        { 
            // The clustered primary key on (UserIndex, GroupIndex) allows each user and group pair
            // to appear only once.
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE UsersGroupsExternallyDeleted(
	                                        UserIndex int NOT NULL,
	                                        GroupIndex int NOT NULL,
	                                        ModTimestamp datetime NOT NULL
	                                        CONSTRAINT UsersGroupsExternallyDeleted_PK PRIMARY KEY CLUSTERED ( UserIndex ASC,  GroupIndex ASC ))");
        }
        #endregion

        #region Delete Unused Log Table
        private void DeleteUnusedLogTables()
        { 
            // The three procedures are dropped before the tables in the same batch.
            _logDatabase.ExecuteCommand(@"DROP PROC usp_DeleteDeviceRecord;
								 DROP PROC usp_DeleteEnterpriseRecord;
								 DROP PROC usp_DeleteGroupRecord;								 
								 DROP TABLE DeviceRecord;
								 DROP TABLE EnterpriseRecord;
								 DROP TABLE GroupRecord;								 
");
        }
        #endregion

        #region Alter Policy
        /// <summary>
        /// Turns on IDENTITY_INSERT so InsertPolicy can write fixed PolicyIndex values. Each parent
        /// policy is inserted before the child that names it. Values are created or repointed
        /// before IDENTITY_INSERT is turned off and the retired policy rows are deleted. File HMACs
        /// are recomputed last.
        /// </summary>
        private void PolicyChanges()
        {
            _primaryDatabase.ExecuteCommand(@"SET IDENTITY_INSERT Policy ON");
            // A root policy with no parent. Its range and default are both true, with the range
            // stored as XML.
            InsertPolicy(PolicyIndex.ChannelEnabled, "Agent", CydaNiaApplication.FullDiskEncryption, PolicyDataType.BOOL, PolicyEnforcer.NONE,
                        _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), null, false);
            // Its range is the XML list [1, 1440] and its default is "30". ChannelEnabled,
            // inserted just above, is its parent.
            InsertPolicy(PolicyIndex.SyncInterval, "SyncInterval", CydaNiaApplication.FullDiskEncryption, PolicyDataType.TIMESPAN, PolicyEnforcer.UCP_AND_STATUS,
                        _serializationHelper.SerializeToXml(new List<Int32> { 1, 1440 }), "30", PolicyIndex.ChannelEnabled, false);

            // Depends on EnableLegalNotice as its parent, and is the only insert here with
            // PolicyMultipleValue set to true.
            InsertPolicy(PolicyIndex.LegalNoticeDisplay, "LegalNotice", CydaNiaApplication.PolicyServer, PolicyDataType.BOOL, PolicyEnforcer.NONE,
                        _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), PolicyIndex.EnableLegalNotice, true);
            // The range lists both display options and the default holds only KeyCriteriaChanged,
            // each serialized as an XML list.
            InsertPolicy(PolicyIndex.DisplayTime, "LegalNoticeDisplayTime", CydaNiaApplication.PolicyServer, PolicyDataType.LOCALETYPE_ENUM, PolicyEnforcer.NONE,
                        _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.AlwaysShowPolicy, PolicyValueEnum.KeyCriteriaChanged }), _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.KeyCriteriaChanged }), PolicyIndex.LegalNoticeDisplay, false);
            // A plain-text policy whose range is the string "1024" and whose default is empty.
            InsertPolicy(PolicyIndex.Text, "LegalNoticeText", CydaNiaApplication.PolicyServer, PolicyDataType.PLAINTEXT, PolicyEnforcer.NONE,
                        "1024", "", PolicyIndex.LegalNoticeDisplay, false);
            _primaryDatabase.ExecuteCommand(@"UPDATE Policy Set PolicyParentID = 19392 WHERE PolicyIndex = 19005");

            // One processor computes every HMAC below, for inserted values, repointed values and
            // file blocks.
            var policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(_primaryDatabase);
            // Inserts a true ChannelEnabled value for every enterprise and every group. This must
            // come before the next line, because the repointed SyncInterval values look up these
            // rows as their complex parent.
            CreateExistingValuesForNewPolicies(policyIntegrityDataProcessor, PolicyIndex.ChannelEnabled, true.ToString(), _serializationHelper.SerializeToXml(new List<bool> { true }));
            // Repoints the existing PolicySyncInterval rows to SyncInterval, rather than copying
            // them, and recomputes each HMAC under the new index. Each row is linked to the
            // ChannelEnabled value of the same enterprise and group.
            MigrateExistingValuesToNewPolicies(policyIntegrityDataProcessor, PolicyIndex.SyncInterval, PolicyIndex.PolicySyncInterval, PolicyIndex.ChannelEnabled);
            // Old and new index are the same here. The rows stay on PasswordIsProtected, but their
            // HMACs are recomputed and they are linked to the Credentials value of the same scope.
            MigrateExistingValuesToNewPolicies(policyIntegrityDataProcessor, PolicyIndex.PasswordIsProtected, PolicyIndex.PasswordIsProtected, PolicyIndex.Credentials);
            // These calls add an empty XML string list only where an enterprise or group has no
            // value yet. The range argument is "1024" or "255".
            CreateMissingValuesForNewPolicies(policyIntegrityDataProcessor, PolicyIndex.ChallengeResponseTokenSignature, _serializationHelper.SerializeToXml(new List<string>()), "1024");
            CreateMissingValuesForNewPolicies(policyIntegrityDataProcessor, PolicyIndex.AutomaticLockoutPrompt, _serializationHelper.SerializeToXml(new List<string>()), "1024");
            CreateMissingValuesForNewPolicies(policyIntegrityDataProcessor, PolicyIndex.OCSAATokenSignature, _serializationHelper.SerializeToXml(new List<string>()), "1024");
            CreateMissingValuesForNewPolicies(policyIntegrityDataProcessor, PolicyIndex.SoftwareInventoryUri, _serializationHelper.SerializeToXml(new List<string>()), "255");
            CreateMissingValuesForNewPolicies(policyIntegrityDataProcessor, PolicyIndex.Note, _serializationHelper.SerializeToXml(new List<string>()), "1024");
            CreateMissingValuesForNewPolicies(policyIntegrityDataProcessor, PolicyIndex.SyncTime, _serializationHelper.SerializeToXml(new List<string>()), "1024");
            CreateMissingValuesForNewPolicies(policyIntegrityDataProcessor, PolicyIndex.XBPRoot, _serializationHelper.SerializeToXml(new List<string>()), "255");
            CreateMissingValuesForNewPolicies(policyIntegrityDataProcessor, PolicyIndex.PmeSeCertificatesXbpRoot, _serializationHelper.SerializeToXml(new List<string>()), "255");
            CreateMissingValuesForNewPolicies(policyIntegrityDataProcessor, PolicyIndex.BandwidthLimitAcceptRegKey, _serializationHelper.SerializeToXml(new List<string>()), "255");

            // IDENTITY_INSERT goes off before the deletes. GroupPolicy rows are removed before the
            // Policy rows for the same indexes, so no value row is left pointing at a deleted
            // policy.
            _primaryDatabase.ExecuteCommand(@"SET IDENTITY_INSERT Policy OFF;
								DELETE FROM GroupPolicy WHERE PolicyIndex in (3100, 3101, 3102, 3103, 3104, 19001, 19031, 19146,19147, 19411);
								DELETE FROM Policy WHERE PolicyIndex in (3100, 3101, 3102, 3103, 3104, 19001, 19031, 19146,19147, 19411);");

            // Runs after every GroupPolicy change above, so each file's HMAC is computed with the
            // policy, enterprise and group of its value row in its final state.
            MigrateExistingFilesToNewFileBlockHmac(policyIntegrityDataProcessor);
        }

        /// <summary>
        /// Reads every GroupPolicy row stored under oldPolicyIndex. Each row is updated in place to
        /// newPolicyIndex with a fresh HMAC and a ComplexParentIndex. If the old index has no rows,
        /// nothing happens.
        /// </summary>
        private void MigrateExistingValuesToNewPolicies(PolicyIntegrityDataProcessor policyIntegrityDataProcessor, PolicyIndex newPolicyIndex, PolicyIndex oldPolicyIndex, PolicyIndex? newParentPolicyIndex)
        {
            var parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Integer, oldPolicyIndex));
            var groupPolicyValueData = _primaryDatabase.SelectQuery("SELECT ValueIndex, EnterpriseIndex, GroupIndex, PolicyValue FROM GroupPolicy WHERE PolicyIndex = @PolicyIndex", parameters);
            foreach (DataRow row in groupPolicyValueData.Tables[0].Rows)
            {
                int? groupIndex = null;
                if (row["GroupIndex"] != DBNull.Value)
                {
                    groupIndex = (int) row["GroupIndex"];
                }

                // Gives null when no new parent policy is passed. Otherwise it looks up the
                // parent's value in the same enterprise and group scope.
                var complexParentIndex = GetComplexParentIndex(newParentPolicyIndex, (int)row["EnterpriseIndex"], groupIndex);
                // The HMAC input is the stored value text plus the new policy index, the
                // enterprise and the group. A changed index therefore needs a new HMAC even when
                // the value stays the same.
                var hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(row["PolicyValue"].ToString(), (int)newPolicyIndex, (int)row["EnterpriseIndex"], groupIndex);
                UpdatePolicyValue((int)row["ValueIndex"], newPolicyIndex, hmac, complexParentIndex);
            }
        }

        /// <summary>
        /// Inserts a value for every scope returned by the query, with no check for an existing
        /// row. Running it twice for the same policy adds a second set of rows.
        /// </summary>
        private void CreateExistingValuesForNewPolicies(PolicyIntegrityDataProcessor policyIntegrityDataProcessor, PolicyIndex newPolicyIndex, string policyValue, string policyRange)
        {
            // The first half gives one enterprise-level scope (GroupIndex NULL) per enterprise
            // with an index above 0; the second half gives one scope per group. Example: two
            // enterprises holding three groups give five scopes. UNION removes any duplicate
            // pairs.
            var complexParents = _primaryDatabase.SelectQuery(@"	SELECT EnterpriseIndex, null as GroupIndex FROM Enterprise WHERE EnterpriseIndex > 0
									UNION
									SELECT EnterpriseIndex, GroupIndex FROM CydaNiaGroup ");
            foreach (DataRow row in complexParents.Tables[0].Rows)
            {
                int? groupIndex = null;
                if (row["GroupIndex"] != DBNull.Value)
                {
                    groupIndex = (int) row["GroupIndex"];
                }

                InsertGroupPolicy(policyIntegrityDataProcessor, newPolicyIndex, (int)row["EnterpriseIndex"], groupIndex, policyValue, policyRange);
            }
        }

        /// <summary>
        /// Inserts a value only for scopes that have none yet. It then links the new row's
        /// ComplexParentIndex to the parent policy's value in the same scope, if one exists. Scopes
        /// that already have a value are left alone.
        /// </summary>
        private void CreateMissingValuesForNewPolicies(PolicyIntegrityDataProcessor policyIntegrityDataProcessor, PolicyIndex newPolicyIndex, string policyValue, string policyRange)
        {
            // Same scope list as in CreateExistingValuesForNewPolicies: enterprise-level scopes
            // for enterprises above index 0, plus one per group.
            var complexParents = _primaryDatabase.SelectQuery(@"	SELECT EnterpriseIndex, null as GroupIndex FROM Enterprise WHERE EnterpriseIndex > 0
									UNION
									SELECT EnterpriseIndex, GroupIndex FROM CydaNiaGroup ");
            foreach (DataRow row in complexParents.Tables[0].Rows)
            {
                var enterpriseIndex = (int)row["EnterpriseIndex"];
                int? groupIndex = null;
                if (row["GroupIndex"] != DBNull.Value)
                {
                    groupIndex = (int)row["GroupIndex"];
                }

                if (!Util.NotEmpty(GetPolicyValue(enterpriseIndex, groupIndex, newPolicyIndex)))
                {
                    InsertGroupPolicy(policyIntegrityDataProcessor, newPolicyIndex, enterpriseIndex, groupIndex, policyValue, policyRange);

                    // Returns no rows when the policy has no PolicyParentID or when the parent has
                    // no value in this scope; in that case the new row keeps a NULL
                    // ComplexParentIndex.
                    var parentPolicyValue = GetParentPolicyValueIndex(newPolicyIndex, groupIndex, enterpriseIndex);
                    if (Util.NotEmpty(parentPolicyValue))
                    {
                        int? valueIndex = null;
                        // Only the first returned row is used, even if the parent has more than
                        // one value in this scope.
                        if (parentPolicyValue.Tables[0].Rows[0]["ValueIndex"] != DBNull.Value)
                        {
                            valueIndex = (int) parentPolicyValue.Tables[0].Rows[0]["ValueIndex"];
                        }
                        // Reads back the row just inserted, recomputes its HMAC from the same
                        // inputs and writes the parent link onto it.
                        UpdatePolicyValue(policyIntegrityDataProcessor, enterpriseIndex, groupIndex, newPolicyIndex, valueIndex);
                    }
                }
            }
        }

        private DataSet GetParentPolicyValueIndex(PolicyIndex policyIndex, int? groupIndex, int enterpriseIndex)
        {
            var parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Integer, enterpriseIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Integer, groupIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Integer, policyIndex));

            string selectQuery;
            if (groupIndex.HasValue)
            {
                selectQuery = @"SELECT GP.ValueIndex FROM GroupPolicy as GP INNER JOIN 
                                        (SELECT PolicyParentID FROM Policy WHERE PolicyIndex = @PolicyIndex) as Parent
                                        ON Parent.PolicyParentID = GP.PolicyIndex 
                                        WHERE GP.EnterpriseIndex = @EnterpriseIndex AND GP.GroupIndex = @GroupIndex";
            }
            else
            {
                selectQuery = @"SELECT GP.ValueIndex FROM GroupPolicy as GP INNER JOIN 
                                        (SELECT PolicyParentID FROM Policy WHERE PolicyIndex = @PolicyIndex) as Parent
                                        ON Parent.PolicyParentID = GP.PolicyIndex 
                                        WHERE GP.EnterpriseIndex = @EnterpriseIndex AND GP.GroupIndex is NULL";
            }
            return _primaryDatabase.SelectQuery(selectQuery, parameters);
        }

        private int? GetComplexParentIndex(PolicyIndex? newParentPolicyIndex, int enterpriseIndex, int? groupIndex)
        {
            if (newParentPolicyIndex != null)
            {
                var parameters = new List<DbParameter>();
                parameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Integer, newParentPolicyIndex));
                parameters.Add(_primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Integer, enterpriseIndex));

                var selectQuery = "SELECT ValueIndex FROM GroupPolicy WHERE PolicyIndex = @PolicyIndex AND EnterpriseIndex = @EnterpriseIndex ";
                if (groupIndex == null)
                {
                    selectQuery += " AND GroupIndex is null ";
                }
                else
                {
                    selectQuery += " AND GroupIndex = @GroupIndex";
                    parameters.Add(_primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Integer, groupIndex));
                }

                return _primaryDatabase.SelectValue<int?>(selectQuery, parameters);
            }
            return null;
        }

        /// <summary>
        /// Fetches the value rows of one policy in one scope. A null groupIndex selects the
        /// enterprise-level row through IS NULL, because an equality test cannot match NULL.
        /// </summary>
        private DataSet GetPolicyValue(int enterpriseIndex, int? groupIndex, PolicyIndex policyIndex)
        {
            var parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Integer, (int)policyIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Integer, groupIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Integer, enterpriseIndex));

            string selectQuery;
            if (groupIndex.HasValue)
            {
                selectQuery = "SELECT ValueIndex, EnterpriseIndex, GroupIndex, PolicyValue FROM GroupPolicy WHERE PolicyIndex = @PolicyIndex AND EnterpriseIndex = @EnterpriseIndex and GroupIndex = @GroupIndex";
            }
            else
            {
                selectQuery = "SELECT ValueIndex, EnterpriseIndex, GroupIndex, PolicyValue FROM GroupPolicy WHERE PolicyIndex = @PolicyIndex AND EnterpriseIndex = @EnterpriseIndex and GroupIndex IS NULL";
            }
            return _primaryDatabase.SelectQuery(selectQuery, parameters);
        }

        /// <summary>
        /// Looks up the policy's value in the given scope and, if found, rewrites only its first
        /// row. The HMAC is recomputed from the stored text. If no row exists, the call does
        /// nothing.
        /// </summary>
        private void UpdatePolicyValue(PolicyIntegrityDataProcessor policyIntegrityDataProcessor, int enterpriseIndex, int? groupIndex, PolicyIndex policyIndex, int? complexParentIndex)
        {
            var ds = GetPolicyValue(enterpriseIndex, groupIndex, policyIndex);
            if (Util.NotEmpty(ds))
            {
                var dr = ds.Tables[0].Rows[0];
                var hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(dr["PolicyValue"].ToString(), (int)policyIndex, enterpriseIndex, groupIndex);
                UpdatePolicyValue((int)dr["ValueIndex"], policyIndex, hmac, complexParentIndex);
            }
        }

        /// <summary>
        /// Overwrites the policy index, HMAC and ComplexParentIndex of one GroupPolicy row, found
        /// by ValueIndex. A null complexParentIndex clears the link.
        /// </summary>
        private void UpdatePolicyValue(int valueIndex, PolicyIndex newPolicyIndex, byte[] hmac, int? complexParentIndex)
        {
            var parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Integer, valueIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Integer, newPolicyIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@hmac", MAParameterDataType.Raw, hmac));
            parameters.Add(_primaryDatabase.GetDbParameter("@ComplexParentIndex", MAParameterDataType.Integer, complexParentIndex));

            _primaryDatabase.ExecuteCommand(@"UPDATE GroupPolicy Set PolicyIndex = @PolicyIndex, PolicyValueHmac = @hmac, ComplexParentIndex = @ComplexParentIndex WHERE ValueIndex = @ValueIndex", parameters);
        }

        /// <summary>
        /// Writes an explicit PolicyIndex, which only succeeds while IDENTITY_INSERT is on for
        /// Policy. PolicyName comes from the shared resources via the enum value with the "Name_"
        /// prefix. A null parent is stored as a NULL PolicyParentId.
        /// </summary>
        private void InsertPolicy(PolicyIndex policyIndex, string legacyPolicyName, CydaNiaApplication application, PolicyDataType policyDataType, PolicyEnforcer policyEnforcer, string policyRange, string policyDefaultValue, PolicyIndex? policyParentId, bool policyMultipleValue)
        {
            var parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Integer, policyIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@ApplicationIndex", MAParameterDataType.Integer, (int) application));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyName", MAParameterDataType.String, ServerSharedResources.ResourceManager.FormatEnum(policyIndex, "Name_")));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyDataType", MAParameterDataType.Integer, (int)policyDataType));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyDefaultValue", MAParameterDataType.String, policyDefaultValue));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyEnforcer", MAParameterDataType.Integer, (int)policyEnforcer));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyParentId", MAParameterDataType.Integer, policyParentId));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyMultipleValue", MAParameterDataType.Bool, policyMultipleValue));
            parameters.Add(_primaryDatabase.GetDbParameter("@LegacyPolicyName", MAParameterDataType.String, legacyPolicyName));
            _primaryDatabase.ExecuteCommand(@"INSERT INTO Policy (PolicyIndex, ApplicationIndex, PolicyName, LegacyPolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyParentId, 
					PolicyMultipleValue, ModTimestamp) VALUES (@PolicyIndex, @ApplicationIndex, @PolicyName, @LegacyPolicyName, @PolicyDataType, @PolicyRange, 
					@PolicyDefaultValue, @PolicyEnforcer, @PolicyParentId, @PolicyMultipleValue, GetUtcDate())", parameters);
        }

        /// <summary>
        /// Computes the HMAC from the same value, index, enterprise and group it stores, so later
        /// integrity checks of that row should match. ArrayIndex is always 1, and a null groupIndex
        /// stores an enterprise-level value.
        /// </summary>
        private void InsertGroupPolicy(PolicyIntegrityDataProcessor policyIntegrityDataProcessor, PolicyIndex policyIndex, int enterpriseIndex, int? groupIndex, string policyValue, string policyRange)
        {
            var hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(policyValue, (int)policyIndex, enterpriseIndex, groupIndex);
            var parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Integer, enterpriseIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Integer, groupIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@Hmac", MAParameterDataType.Byte, hmac));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Integer, policyIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.String, policyValue));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));
            _primaryDatabase.ExecuteCommand(@"INSERT INTO GroupPolicy(EnterpriseIndex, GroupIndex, PolicyIndex, ArrayIndex, PolicyValue, PolicyRange, PolicyValueHmac, ModTimeStamp) 
					VALUES (@EnterpriseIndex, @GroupIndex, @PolicyIndex, 1, @PolicyValue, @PolicyRange, @Hmac, GetUtcDate())", parameters);
        }


        /// <summary>
        /// Recomputes the block HMAC of every GroupPolicyFile row, one file at a time. If the table
        /// is empty, it logs a debug-level warning and stops.
        /// </summary>
        private void MigrateExistingFilesToNewFileBlockHmac(PolicyIntegrityDataProcessor policyIntegrityDataProcessor)
        {
            string selectQuery = "SELECT FileIndex FROM GroupPolicyFile";

            DataSet filesDependingOnGpValues = _primaryDatabase.SelectQuery(selectQuery);

            if (Util.IsEmpty(filesDependingOnGpValues))
            {
                Logging.Post(TraceCategory.Warning, ActivityLogLevel.Debug, TraceMessage.Admin_NoGroupPolicyFile);
                return;
            }

            foreach (DataRow dr in filesDependingOnGpValues.Tables[0].Rows)
            {
                // Parsing the text form accepts whatever numeric type the FileIndex column
                // returns.
                int fileIndex = int.Parse(dr["FileIndex"].ToString());

                MigrateExistingFileToNewFileBlockHmac(policyIntegrityDataProcessor, fileIndex);
            }
        }

        /// <summary>
        /// Joins the file to its GroupPolicy row to get the owning policy, enterprise and group. It
        /// then reads the whole file block and stores an HMAC over those bytes under that scope. A
        /// file with no matching value row is logged and skipped.
        /// </summary>
        private void MigrateExistingFileToNewFileBlockHmac(PolicyIntegrityDataProcessor policyIntegrityDataProcessor, int fileIndex)
        {
            string selectQuery = @"SELECT GPF.FileName, GPF.FileBlockHmac, GP.EnterpriseIndex, GP.GroupIndex, GP.PolicyIndex
																	FROM GroupPolicyFile GPF INNER JOIN GroupPolicy GP ON GPF.ValueIndex = GP.ValueIndex 
																	WHERE GPF.FileIndex = " + fileIndex.ToString();

            DataSet filesDependingOnGpValues = _primaryDatabase.SelectQuery(selectQuery);

            if (Util.IsEmpty(filesDependingOnGpValues))
            {
                Logging.Post(TraceCategory.Warning, ActivityLogLevel.Debug, TraceMessage.Admin_NoGroupPolicyFile);
                return;
            }

            // Only the first joined row is used; a ValueIndex identifies a single GroupPolicy row.
            DataRow dr = filesDependingOnGpValues.Tables[0].Rows[0];

            byte[] file = GetEnterpriseOrPolicyFileBlockByFileIndex(fileIndex);

            int policyIndex = int.Parse(dr["PolicyIndex"].ToString());
            int? groupIndex = null;
            // A NULL group means the file belongs to an enterprise-level value, so the HMAC is
            // computed with a null group.
            if (dr["GroupIndex"] != DBNull.Value)
            {
                groupIndex = int.Parse(dr["GroupIndex"].ToString());
            }
            int enterpriseIndex = int.Parse(dr["EnterpriseIndex"].ToString());

            byte[] hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(file, policyIndex, enterpriseIndex, groupIndex);
            var parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@FileBlockHmac", MAParameterDataType.Byte, hmac));
            parameters.Add(_primaryDatabase.GetDbParameter("@FileIndex", MAParameterDataType.Integer, fileIndex));
            _primaryDatabase.ExecuteCommand(@"UPDATE GroupPolicyFile Set FileBlockHmac = @FileBlockHmac WHERE FileIndex = @FileIndex", parameters);
        }
        #endregion

        /// <summary>
        /// Registers two audit message entries in the log database.
        /// </summary>
        private void AddLogMessages()
        {
            UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.SCMSUpgradeSucceeded);
            UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.ServicePackUpgradedSucceeded);
        }

        /// <summary>
        /// Reads the blob in 131072-byte chunks, starting each read at the number of bytes
        /// collected so far. Example: a 300000-byte block takes reads of 131072, 131072 and 37856
        /// bytes, and the loop stops after the short third read. A block of exactly 262144 bytes
        /// needs a third read, which comes back empty and hits the break.
        /// </summary>
        private byte[] GetEnterpriseOrPolicyFileBlockByFileIndex(int fileIndex)
        {
            string selectQuery = "SELECT FILEBLOCK FROM GroupPolicyFile WHERE FILEINDEX = @FileIndex";

            Hashtable parameters = new Hashtable(1);
            // The key packs the parameter type and name into one string, separated by '|'.
            parameters.Add("Integer|FileIndex", fileIndex);

            List<byte> fileBlockBytes = new List<byte>();
            byte[] blockBytes;

            // Read the blob from the request file in so many blocks (chunk size).
            do
            {
                blockBytes = _primaryDatabase.ReadFile(selectQuery, parameters, fileBlockBytes.Count, 131072);
                if (blockBytes == null || blockBytes.Length == 0)
                {
                    break;
                }

                fileBlockBytes.AddRange(blockBytes);

                // Keep requesting blocks until we've read fewer bytes back than we asked for.
            } while (blockBytes.Length >= 131072);

            return fileBlockBytes.ToArray();
        }

        /// <summary>
        /// Checks log integrity before changing any record. It then keeps fetching audit rows whose
        /// ApplicationName equals the literal in GetLogsWithOldFDEName and rewrites their module
        /// name and additional data text. The loop only ends when that query returns no rows.
        /// </summary>
        private void MigrateAuditLog()
        {
            _auditLog.CheckLogIntegrity();
            var processor = new AuditLogDataProcessor(ClientCommVersion.V7_0, _primaryDatabase, _logDatabase, new AdminConnectionInfo());
            var origFormat = "DataArmor";
            var newFormat = MaFormat.FormatEnum<CydaNiaApplication>(BrandedResources.ResourceManager, CydaNiaApplication.CydaNia);

            List<LogRecord> logList;
            while ((logList = GetLogsWithOldFDEName()).Count > 0)
            {
                foreach (var log in logList)
                {
                    log.ModuleName = newFormat;
                    // Replaces every occurrence of the old name inside the additional data text
                    // with the branded name.
                    log.AdditionalData = log.AdditionalData.Replace(origFormat, newFormat);
                    processor.UpdateAuditLogRecord(log);
                }
            }
        }

        /// <summary>
        /// Turns each returned AuditLog row, newest event first, into a LogRecord. It selects the
        /// renamed Display columns, so it only works after AlterAuditLog.
        /// </summary>
        private List<LogRecord> GetLogsWithOldFDEName()
        {
            var parameters = new List<DbParameter>();
            var logRecords = _logDatabase.SelectQuery(@" SELECT AuditLogIndex, ServerDeviceID, ServerName, ServerAddress, ApplicationName, PrimaryEnterpriseIndex, EnterpriseName, 
							PrimaryGroupIndex, GroupName, PrimaryUserIndex, UserID, UserDisplayName, UserType, PrimaryDeviceIndex, DeviceID, 
							DeviceName, DeviceTypeDisplay, DeviceTypeEnum, AdminPrimaryUserIndex, AdminUserID, MessageID, CategoryID, SeverityID, 
							EventDateTime, ConnectionAddress, AdditionalDataDisplay, AdditionalDataID, AdditionalDataSubstitution
						FROM AuditLog WHERE ApplicationName = 'DataArmor' order by EventDateTime desc", parameters, 0, 100, "Log");

            var logList = new List<LogRecord>();
            foreach (DataRow dr in logRecords.Tables[0].Rows)
            {
                logList.Add(new LogRecord(dr));
            }
            return logList;
        }

        /// <summary>
        /// Sets ApplicationName to the branded name from BrandedResources, but only on Application
        /// rows that still hold the literal in the WHERE clause. The new name is passed as a
        /// parameter.
        /// </summary>
        private void MigrateApplicationTable()
        {
            var newFormat = MaFormat.FormatEnum<CydaNiaApplication>(BrandedResources.ResourceManager, CydaNiaApplication.CydaNia);
            var parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@ApplicationName", MAParameterDataType.String, newFormat));
            var cmd = "UPDATE Application Set ApplicationName = @ApplicationName WHERE ApplicationName = 'DataArmor'";
            _primaryDatabase.ExecuteCommand(cmd, parameters);
        }

        private void DeleteOldFDEFromPDASoftwareTable()
        {
            // The leading and trailing % match filenames that contain the literal anywhere, not
            // only at the start.
            _primaryDatabase.ExecuteCommand(@"DELETE FROM PDASoftware WHERE Filename LIKE '%DataArmor%';");
        }

        private void AlterLogDatabaseViews()
        {
            // Selects the renamed Display columns under the old output names DeviceType and Other,
            // so readers of the view see the same column names as before. The inner joins leave
            // out audit rows whose message, category or severity has no lookup record.
            var logFactsCompleteView = @"ALTER VIEW LogFactsCompleteView AS
					select al.auditlogindex as LogIndex,
					al.PrimaryEnterpriseIndex as EnterpriseIndex,
					al.EnterpriseName, 
					al.ServerName, 
					al.ServerDeviceID,
					al.ServerAddress as ServerIPAddress,
					al.PrimaryUserIndex as UserIndex,
					al.UserID,
					al.UserDisplayName as UserName,
					al.UserType,
					al.PrimaryDeviceIndex as DeviceIndex,
					al.DeviceID,
					al.DeviceName,
					al.DeviceTypeDisplay as DeviceType,
					al.ConnectionAddress as DeviceIPAddress,
					al.PrimaryGroupIndex as GroupIndex,
					al.GroupName, 
					al.MessageID,
					mr.DisplayText as MessageEnglishTranslation,
					al.CategoryID as Category,
					cr.DisplayText as CategoryEnglishTranslation,
					al.SeverityID as Severity,
					sr.DisplayText as SeverityEnglishTranslation,
			al.EventDateTime as LogDateTime,
			al.applicationName as ModuleName,
			al.AdditionalDataDisplay as Other,
			al.ModTimestamp
			from AuditLog al inner join messagerecord mr on al.messageid = mr.messageid
			inner join categoryrecord cr on al.categoryid = cr.categoryid
			inner join severityrecord sr on al.severityid = sr.severityid";

            _logDatabase.ExecuteCommand(logFactsCompleteView);
        }
    }
}
