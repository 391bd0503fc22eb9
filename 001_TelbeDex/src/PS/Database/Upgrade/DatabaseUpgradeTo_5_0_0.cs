/*
 * Upgrades the primary and log databases to schema version LatestVersion by running a fixed
 * sequence of SQL statements and helper calls. Upgrade is the only public entry point. It sets
 * timeouts, does nothing when the starting version is already at or above LatestVersion, and
 * otherwise runs the steps in an order where later steps rely on earlier ones. For example, the
 * new Application rows are inserted before the enterprise and group rows that name them. Most
 * steps send literal SQL through ExecuteCommand or SelectQuery, with policy restructuring handed
 * to PolicyUpgradeUtil and shared inserts to UpgradeHelper. Exceptions reach the caller, except in
 * UpdateApplication, which only logs them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using CydaNia.Data;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.Audit;
using CydaNia.Data.AdminTypes.User;
using CydaNia.Data.AdminTypes.Util;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Diagnostics;
using CydaNia.Data.ClientTypes.Audit;
using CydaNia.Data.DataProcessor;
using CydaNia.Data.DataProcessor.Audit;
using CydaNia.Data.DataProcessor.Device;
using CydaNia.Data.Audit;
using CydaNia.Data.DataProcessor.UsersGroups;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.DataProcessor.Application;
using ClientCommVersion = CydaNia.Data.ClientTypes.Device.ClientCommVersion;

namespace CydaNia.PS.Database.Upgrade
{
    /// <summary>
    /// Runs one upgrade step for IDatabaseUpgrader. Most ALTER TABLE ADD and CREATE TABLE
    /// statements below are not guarded by existence checks, so running Upgrade twice against the
    /// same database stops at the first column or table that already exists. The only thing that
    /// keeps them from repeating is the version comparison in Upgrade, which uses the _fromVersion
    /// captured at construction.
    /// </summary>
    internal class DatabaseUpgradeTo_5_0_0 : IDatabaseUpgrader 
    {
        /// <summary>
        /// Turns policy value lists into XML text. That text is written to Policy.PolicyRange in
        /// UpdateFEPolicyDefinition and passed to PolicyUpgradeUtil.UpdateFELegalPolicy in
        /// RestructurePolicy.
        /// </summary>
        readonly SerializationHelper _serializationHelper = new SerializationHelper();

        /// <summary>
        /// Main schema (CydaNiaDb in the qualified statements). It holds applications, policies,
        /// users, groups, devices and the new TMCM tables.
        /// </summary>
        private readonly IDatabaseClass _primaryDatabase;
        /// <summary>
        /// Log schema (CydaNiaLog in AlterAuditLog). Only the AuditLog column, the audit messages
        /// and the UserRecord constraint steps write here.
        /// </summary>
        private readonly IDatabaseClass _logDatabase;
        /// <summary>
        /// Receives the progress message Upgrade posts before any schema change.
        /// </summary>
        private readonly MonitoredProcessStatusQueue _processStatusQueue;
        /// <summary>
        /// Version the database is at before this step. Upgrade compares it with LatestVersion and
        /// skips all work when it is not lower.
        /// </summary>
        private readonly System.Version _fromVersion;
        private readonly AuditLog _auditLog;
        /// <summary>
        /// Assigned inside Upgrade rather than in the constructor, so it stays null until Upgrade
        /// has passed its version check.
        /// </summary>
        private UserDataProcessor _userDataProcessor;

        /// <summary>
        /// Only stores the handles and the starting version. No database access happens until
        /// Upgrade is called.
        /// </summary>
        internal DatabaseUpgradeTo_5_0_0(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, System.Version fromVersion, AuditLog auditLog)
        {
            // Both database handles are used as given. This class never opens, closes or disposes
            // them.
            _primaryDatabase = primaryDatabase;
            _logDatabase = logDatabase;
            _processStatusQueue = processStatusQueue;
            _fromVersion = fromVersion;
            _auditLog = auditLog;
        }

        // Version introducing column AllowInstallToEnterprise
        public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_5_0_0_1098;

        public Version Upgrade()
        {
            // Both connections get the same timeout before any statement runs, because the steps
            // below send work to each of them.
            _primaryDatabase.SetTimeout(5000);
            _logDatabase.SetTimeout(5000);

            // Only upgrade if less than LatestVersion
            if (_fromVersion < LatestVersion)
            {
                // Reports the target version through the status queue, so progress is visible
                // before the first ALTER runs.
                _processStatusQueue.Invoke(InstallerTraceMessage.UPGRADING_DB_TO_VERSION, new object[] { LatestVersion });

                // Built once here for the upgrade run, with the client comm version fixed at
                // Version6 and a fresh AdminConnectionInfo.
                _userDataProcessor = new UserDataProcessor( ClientCommVersion.Version6, _primaryDatabase, _auditLog, new AdminConnectionInfo() );

                // The log database change comes first and is independent of the primary database
                // steps that follow.
                AlterAuditLog();

                // MigrateApplicationTable must run before the next two calls. It inserts the
                // PolicyProxy and ProtectedOffice Application rows, which the
                // EnterpriseApplications and GroupApplication inserts then refer to by
                // application.
                MigrateApplicationTable();
                // Copies Enabled and TurnedOn from an existing EnterpriseApplications row onto the
                // two new applications.
                AlterEnterpriseApplicationsTable();
                // Adds per-group rows for the new applications and rebuilds
                // GroupEnterpriseApplicationsView. An exception here is logged and rethrown, which
                // stops the remaining steps.
                AlterGroupApplicationsTable();

                // Adds the Certificate and PRAC columns to Enterprise as nullable, so existing
                // rows need no values.
                AlterEnterprise();
                // Changes GroupName to nvarchar(256) NOT NULL. This fails if any existing group
                // row has a null GroupName.
                AlterCydaNiaGroup();

                // Removes three applications with their policies, restructures parent links, then
                // deletes two fixed lists of policies. The order inside is explained in
                // PolicyChanges.
                PolicyChanges();
                // Deletes the attribute named 'FileArmor Version' and its device values, if the
                // attribute exists.
                MigrateAttributesName();

                // The user, device and log steps below only add columns, messages or drop a
                // constraint. None reads data written by the policy steps above.
                AlterUsersGroups();
                AlterCydaNiaUser();
                AlterDevice();
                AddLogMessages();
                // Runs against the log database, like AddLogMessages just before it.
                AlterUserRecord();

                // Creates three new tables. Because CREATE TABLE is unconditional, this fails if
                // any of them already exists.
                CreateTmcmTables();

                // Inserts three PolicyServerSettings rows with fixed indexes 11, 12 and 13.
                AddPolicyServerSetting();
            }

            // LatestVersion is returned whether or not the steps ran. A database already at
            // 5.0.0.1098 gets no changes and the caller still sees 5.0.0.1098.
            return LatestVersion;
        }

        /// <summary>
        /// Adds two nullable columns in one batch. Existing UsersGroups rows get NULL for both.
        /// </summary>
        private void AlterUsersGroups()
        {
            _primaryDatabase.ExecuteCommand( "ALTER TABLE CydaNiaDb.dbo.UsersGroups ADD LastLoginDeviceIndex int NULL;\r\n" +
                                "\t\t\t\t\t\t\t\t ALTER TABLE CydaNiaDb.dbo.UsersGroups ADD LastLoginTime DateTime NULL;" );
        }

        /// <summary>
        /// Three ADDs in one batch. Because AllowInstallToEnterprise is NOT NULL with a default,
        /// SQL Server fills every existing CydaNiaUser row with 0, so no separate UPDATE is needed.
        /// </summary>
        private void AlterCydaNiaUser()
        {
            _primaryDatabase.ExecuteCommand( "ALTER TABLE CydaNiaDb.dbo.CydaNiaUser ADD LastLoginDeviceName nvarchar(255) NULL;\r\n" +
                                "\t\t\t\t\t\t\t\t ALTER TABLE CydaNiaDb.dbo.CydaNiaUser ADD LastLoginTime DateTime NULL;\r\n" +
                                "                                 ALTER TABLE CydaNiaDb.dbo.CydaNiaUser ADD AllowInstallToEnterprise bit NOT NULL default 0;" );
        }

        /// <summary>
        /// ALTER COLUMN replaces the column's type and nullability as a whole. Both nvarchar(256)
        /// and NOT NULL have to be stated here.
        /// </summary>
        private void AlterCydaNiaGroup()
        {
            _primaryDatabase.ExecuteCommand( "ALTER TABLE CydaNiaDb.dbo.CydaNiaGroup ALTER COLUMN GroupName nvarchar(256) NOT NULL;" );
        }

        /// <summary>
        /// Device is not qualified with a database name, so it resolves against the connection's
        /// current database. EndpointID and OfficeScanID use the same nvarchar(128) size that
        /// DeviceSnapshot and EndpointDiff use in CreateTmcmTables.
        /// </summary>
        private void AlterDevice()
        {
            _primaryDatabase.ExecuteCommand( "ALTER TABLE Device ADD EndpointID nvarchar(128) NULL;\r\n" +
                                "                                 ALTER TABLE Device ADD OfficeScanID nvarchar(128) NULL;\r\n" +
                                "                                 ALTER TABLE Device ADD RecoveryKey varbinary(255) NULL");
        }

        /// <summary>
        /// Both columns are nullable varchar, so existing Enterprise rows are left with NULL.
        /// </summary>
        private void AlterEnterprise()
        {
            _primaryDatabase.ExecuteCommand("ALTER TABLE Enterprise ADD Certificate varchar(8000) NULL;\r\n" +
                                "                                  ALTER TABLE Enterprise ADD PRAC varchar(1024) NULL");
        }

        private bool IsUserWhoCanLoginMMC(int userIndex)
        {
            // check if user itself is a MMC-login-user
            CydaNiaUser user = _userDataProcessor.GetUser( userIndex );
            if (user == null)
            {
                return false;
            }

            if (user.EnterpriseUserType == UserType.Administrator || user.EnterpriseUserType == UserType.HelpDesk)
            {
                return true;
            }

            // check if user belongs to at least one MMC-login-user group
            DataSet userGroupsDataSet = _userDataProcessor.GetUserGroupsDataSet( userIndex );
            if (Util.IsEmpty(userGroupsDataSet))
            {
                return false;
            }
            
            foreach ( DataRow row in userGroupsDataSet.Tables[0].Rows)
            {
                var userType = (UserType)row["UserType"];
                if (userType == UserType.Administrator || userType == UserType.HelpDesk)
                {
                    return true;
                }
            }

            return false;
        }

        private void PopulateLastLoginInfoForMMCUser(int userIndex)
        {
            CydaNiaUser user = _userDataProcessor.GetUser(userIndex);
            if (user == null)
            {
                return;
            }
            
            var parameters = new List< System.Data.Common.DbParameter >();
            parameters.Add(_primaryDatabase.GetDbParameter("@userIndex", MAParameterDataType.Integer, user.UserIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Integer, user.EnterpriseIndex));
            string applicationName = Enum.GetName(typeof(CydaNiaApplication), CydaNiaApplication.PolicyServerMMC);
            parameters.Add(_primaryDatabase.GetDbParameter("@applicationName", MAParameterDataType.String, applicationName));
            var auditLogDataSet = _logDatabase.SelectQuery(   "SELECT TOP 1\r\n" +
                                    "                                    PrimaryGroupIndex, \r\n" +
                                    "                                    GroupName, \r\n" +
                                    "                                    PrimaryUserIndex, \r\n" +
                                    "                                    UserID, \r\n" +
                                    "                                    PrimaryDeviceIndex, \r\n" +
                                    "                                    DeviceName, \r\n" +
                                    "                                    DeviceID,\r\n" +
                                    "                                    ApplicationName,\r\n" +
                                    "                                    EventDateTime as LastLoginTime\r\n" +
                                    "                                    FROM AuditLog\r\n" +
                                    "                                Where PrimaryEnterpriseIndex =  @EnterpriseIndex\r\n" +
                                    "\t                                    AND PrimaryUserIndex = @userIndex\r\n" +
                                    "                                        AND ApplicationName = @applicationName\r\n" +
                                    "\t                                    AND (MessageID BETWEEN 100028 AND 100032 or \r\n" +
                                    "\t\t                                     MessageID BETWEEN 700000 AND 700017 or \r\n" +
                                    "\t\t                                     MessageID BETWEEN 900000 AND 900107 or \r\n" +
                                    "\t\t                                     MessageID = 104000)\r\n" +
                                    "                                ORDER BY LastLoginTime DESC", parameters);
            if (Util.IsEmpty(auditLogDataSet))
            {
                // no log at all.
                return;
            }

            DataRow lastLoginRecord = auditLogDataSet.Tables[0].Rows[0];

            var deviceName = (string)lastLoginRecord["DeviceName"];
            var lastLoginTime = (DateTime)lastLoginRecord["LastLoginTime"];

            if ( string.IsNullOrEmpty(deviceName) || deviceName.Equals(NonBrandedResources.NotRecorded))
            {
                int deviceIndex = (int)lastLoginRecord["PrimaryDeviceIndex"];

                if (deviceIndex > 0)
                {
                    deviceName = new DeviceDataProcessor(ClientCommVersion.Version6, _primaryDatabase, _auditLog, new AdminConnectionInfo()).GetDevice(deviceIndex).DeviceName;
                }
                else if (deviceIndex == -1)
                {
                    Logging.Debug("cannot get deviceIndex. Device name=" + deviceName + ", Device index=" + deviceIndex);
                }
            }

            _userDataProcessor.UpdateLastLoginRecord(userIndex, deviceName, lastLoginTime);
        }

        private void PopulateLastLoginInfoForOtherClientUser(int userIndex)
        {
            CydaNiaUser user = _userDataProcessor.GetUser(userIndex);
            if (user == null)
            {
                return;
            }

            DataSet userGroupsDataSet = _userDataProcessor.GetUserGroupsDataSet( userIndex );
            
            if (Util.IsEmpty(userGroupsDataSet))
            {
                return;
            }
            string applicationName = Enum.GetName(typeof(CydaNiaApplication), CydaNiaApplication.PolicyServerMMC);
            var userGroupsDataProcessor = new UsersGroupsDataProcessor(ClientCommVersion.Version6, _primaryDatabase, _auditLog, new AdminConnectionInfo());
            foreach ( DataRow row in userGroupsDataSet.Tables[0].Rows)
            {
                var groupIndex = (int)row["GroupIndex"];

                var parameters = new List< System.Data.Common.DbParameter >();
                parameters.Add(_primaryDatabase.GetDbParameter("@userIndex", MAParameterDataType.Integer, user.UserIndex));
                parameters.Add(_primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Integer, user.EnterpriseIndex));
                parameters.Add(_primaryDatabase.GetDbParameter("@groupIndex", MAParameterDataType.Integer, groupIndex));
                parameters.Add(_primaryDatabase.GetDbParameter("@applicationName", MAParameterDataType.String, applicationName));
                DataSet auditLogDataSet = _logDatabase.SelectQuery( "SELECT TOP 1\r\n" +
                                        "                                    PrimaryGroupIndex, \r\n" +
                                        "                                    GroupName, \r\n" +
                                        "                                    PrimaryUserIndex, \r\n" +
                                        "                                    UserID, \r\n" +
                                        "                                    PrimaryDeviceIndex, \r\n" +
                                        "                                    DeviceName, \r\n" +
                                        "                                    DeviceID,\r\n" +
                                        "                                    ApplicationName,\r\n" +
                                        "                                    EventDateTime as LastLoginTime\r\n" +
                                        "                                    FROM AuditLog\r\n" +
                                        "                                Where PrimaryEnterpriseIndex =  @EnterpriseIndex\r\n" +
                                        "\t                                    AND PrimaryUserIndex = @userIndex\r\n" +
                                        "                                        AND PrimaryGroupIndex = @groupIndex\r\n" +
                                        "                                        AND ApplicationName <> @applicationName\r\n" +
                                        "\t                                    AND (MessageID BETWEEN 100028 AND 100032 or \r\n" +
                                        "\t\t                                     MessageID BETWEEN 700000 AND 700017 or \r\n" +
                                        "\t\t                                     MessageID BETWEEN 900000 AND 900107 or \r\n" +
                                        "\t\t                                     MessageID = 104000)\r\n" +
                                        "                                ORDER BY LastLoginTime DESC", parameters);
                if (Util.IsEmpty(auditLogDataSet))
                {
                    // no log at all.
                    continue;
                }

                DataRow lastLoginRecord = auditLogDataSet.Tables[0].Rows[0];

                var deviceIndex = (int)lastLoginRecord["PrimaryDeviceIndex"];
                var lastLoginTime = (DateTime)lastLoginRecord["LastLoginTime"];

                userGroupsDataProcessor.UpdateLastLoginRecord(user.UserIndex, groupIndex, deviceIndex, lastLoginTime);
            }
        }

        private void PopulateLastLoginInfo()
        {
            DataSet userDs = _primaryDatabase.SelectQuery( "SELECT UserIndex\r\n" +
                                  "                                  FROM CydaNiaUser");
            if (Util.IsEmpty(userDs))
            {
                return;
            }

            foreach (DataRow userRow in userDs.Tables[0].Rows)
            {
                var userIndex = (int)userRow["UserIndex"];
                if (IsUserWhoCanLoginMMC(userIndex))
                {
                    PopulateLastLoginInfoForMMCUser(userIndex);
                }

                PopulateLastLoginInfoForOtherClientUser(userIndex);
            }
        }

        private void AddLogMessages()
        {
            // Each call registers one AuditMessage definition in the log database through the
            // shared UpgradeHelper.
            UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.ADMIN_LOGIN_REQUIRES_MMC_FAILURE);
            UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.TMCM_ASSIGN_GROUP_PROCESS_FAILURE);
            UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.REMOTE_COMMAND_RESPONSE_FAILURE);
        }

        /// <summary>
        /// Lists the policy indexes to delete and hands them to RemovePolicies, which deletes them
        /// in a single batch. The order inside the list does not matter, because the indexes only
        /// feed an IN (...) clause.
        /// </summary>
        private void RemovePolicyServerPolicy()
        {
            List<PolicyIndex> policyIndexes = new List<PolicyIndex>();
            policyIndexes.Add(PolicyIndex.TransparentCredentialsCacheTimeout);
            policyIndexes.Add(PolicyIndex.AllowUsersToCacheCredentials);
            policyIndexes.Add(PolicyIndex.LimitAccessUsingCachedCredentials);
            policyIndexes.Add(PolicyIndex.PasswordDurationInDays);
            policyIndexes.Add(PolicyIndex.LockoutTimeoutInMinutes);
            policyIndexes.Add(PolicyIndex.NumOfInvalidLogonAttempts);
            policyIndexes.Add(PolicyIndex.EnterprisePasswordComplexityRules);
            policyIndexes.Add(PolicyIndex.EnterprisePasswordHistorySize);
            policyIndexes.Add(PolicyIndex.EnterprisePasswordMinimumAge);
            policyIndexes.Add(PolicyIndex.RequireAuthenticationInterval);
            policyIndexes.Add(PolicyIndex.RequireAuthenticationCountdown);
            policyIndexes.Add(PolicyIndex.RequireAuthenticationTimerBehavior);

            // Deletes GroupPolicy values and Policy definitions for these twelve indexes in one
            // command.
            RemovePolicies(policyIndexes);
        }

        /// <summary>
        /// Lists twenty-one FDE policy indexes for deletion. PolicyChanges calls this after
        /// RestructurePolicy, which moves FDESystemOverrideGINCredentialMessage's child definitions
        /// and values under LockingInstallationOptions, so those moves happen while this parent
        /// still exists.
        /// </summary>
        private void RemoveFdePolicy()
        {
            List<PolicyIndex> policyIndexes = new List<PolicyIndex>();
            policyIndexes.Add(PolicyIndex.HardDriveAccess);
            policyIndexes.Add(PolicyIndex.HardDriveEncryption);
            policyIndexes.Add(PolicyIndex.FDESystemOverrideGINCredentialMessage);
            policyIndexes.Add(PolicyIndex.EncryptionCompletionNotification);
            policyIndexes.Add(PolicyIndex.EncryptionProgressNotification);
            policyIndexes.Add(PolicyIndex.OptimizeEncryption);
            policyIndexes.Add(PolicyIndex.MBRProtection);
            policyIndexes.Add(PolicyIndex.NonconformingPartitionsToEncrypt);
            policyIndexes.Add(PolicyIndex.UnusedPartitionsToEncrypt);
            policyIndexes.Add(PolicyIndex.HDActive);
            policyIndexes.Add(PolicyIndex.FDESystemApplicationCompletionTimeout);
            policyIndexes.Add(PolicyIndex.FDESystemAuthenticateServerTimeout);
            policyIndexes.Add(PolicyIndex.FDESystemBootMediaAttributes);
            policyIndexes.Add(PolicyIndex.FDESystemCachedCredentialsCacheMinutes);
            policyIndexes.Add(PolicyIndex.FDESystemClearBootScreenOnAuthentication);
            policyIndexes.Add(PolicyIndex.FDESystemClearBootScreenOnTimeout);
            policyIndexes.Add(PolicyIndex.FDESystemClearScreenOnFailedLoginLimit);
            policyIndexes.Add(PolicyIndex.FDESystemClearScreenOnNetworkFailure);
            policyIndexes.Add(PolicyIndex.FDESystemClearScreenOnPowerInterruptionSeconds);
            policyIndexes.Add(PolicyIndex.FDESystemDisplayFooterMessages);
            policyIndexes.Add(PolicyIndex.FDESystemDisplayHeaderMessages);
            
            // Deletes the GroupPolicy values first and then the Policy rows, all in one batch.
            RemovePolicies(policyIndexes);
        }

        /// <summary>
        /// Deletes, in one batch, every GroupPolicy row whose policy belongs to the application,
        /// then the application's Policy rows, then the Application row itself. Children are
        /// removed before the rows they point at.
        /// </summary>
        private void RemoveApplication(CydaNiaApplication appIndex)
        {
            // The WHERE on applicationindex drops any grouppolicy row with no matching policy, so
            // only values of this application's policies are selected. The enum's integer value is
            // written straight into the SQL text.
            string deleteGroupPolicyForApplicationQuery = "delete from grouppolicy where PolicyIndex in ( select grouppolicy.PolicyIndex from grouppolicy " +
                                                          "left join policy on grouppolicy.PolicyIndex = policy.PolicyIndex " +
                                                          "where applicationindex = " + ((int) appIndex).ToString() + ");";

            string deletePolicyForApplicationQuery = "delete from policy where ApplicationIndex=" + ((int)appIndex).ToString() + ";";
            string deleteApplicationQuery = "delete from Application where ApplicationIndex=" + ((int)appIndex).ToString() + ";";
            // All three statements go to the server as one command, so the GroupPolicy delete
            // still sees the policy rows it joins on.
            _primaryDatabase.ExecuteCommand(deleteGroupPolicyForApplicationQuery + deletePolicyForApplicationQuery + deleteApplicationQuery);
        }

        /// <summary>
        /// Builds a comma-separated list of the policy indexes and uses it in two DELETE ... IN
        /// statements. GroupPolicy rows are deleted before Policy rows.
        /// </summary>
        private void RemovePolicies(List<PolicyIndex> policyList)
        {
            // An empty list would produce "IN ()", which is not valid SQL, so it returns without
            // sending anything.
            if (policyList.Count == 0)
            {
                return;
            }

            string policyArrayStr = "";
            
            // Puts ", " between items but not after the last one. For example, indexes 4, 9 and 15
            // produce "4, 9, 15".
            for (int i = 0; i < policyList.Count; i++)
            {
                var policyIndex = (int)policyList[i];

                policyArrayStr += policyIndex.ToString();
                if (i != policyList.Count - 1)
                {
                    policyArrayStr += ", ";
                }
            }

            // One batch. Both DELETEs use the same list, so the GroupPolicy values and their
            // Policy definitions are removed together.
            string removePolicyQuery = "SET IDENTITY_INSERT Policy OFF;\r\n" +
                                "\t\t\t\t\t\t\t\tDELETE FROM GroupPolicy WHERE PolicyIndex in (" + policyArrayStr + ");\r\n" +
                                "\t\t\t\t\t\t\t\tDELETE FROM Policy WHERE PolicyIndex in (" + policyArrayStr + ");";
            _primaryDatabase.ExecuteCommand(removePolicyQuery);
        }

        /// <summary>
        /// Runs the policy steps in order: drop whole applications, move and reparent definitions
        /// and values, then delete the two fixed policy lists.
        /// </summary>
        private void PolicyChanges()
        {
            RemoveApplication(CydaNiaApplication.CydaNiaRemovableMedia);
            RemoveApplication(CydaNiaApplication.CydaNiaTransparentMode);
            RemoveApplication(CydaNiaApplication.PolicyServer);

            // Must come before RemoveFdePolicy. It moves children of
            // FDESystemOverrideGINCredentialMessage, one of the policies RemoveFdePolicy later
            // deletes.
            RestructurePolicy();

            RemovePolicyServerPolicy();

            RemoveFdePolicy();            
        }

        /// <summary>
        /// Rewires policy definitions first, then applies the matching value changes to every
        /// enterprise and group. After that it adds the PolicyUserType and PolicyCopiedFromParent
        /// columns to GroupPolicy if they are missing.
        /// </summary>
        private void RestructurePolicy()
        {
            var policyUpgradeUtil = new PolicyUpgradeUtil(_primaryDatabase);

            // Moves the child definitions of LockingBootWindowOptions under
            // LockingAuthenticationOptions. The per-row loop below repeats the same move for
            // stored values.
            policyUpgradeUtil.MoveChildPolicyDefinitions(PolicyIndex.LockingBootWindowOptions,
                                                         PolicyIndex.LockingAuthenticationOptions);
            policyUpgradeUtil.MoveChildPolicyDefinitions(PolicyIndex.FDESystemOverrideGINCredentialMessage,
                                                         PolicyIndex.LockingInstallationOptions);
            // These four definitions get -1 as their parent. Their stored values get a null parent
            // index in the loop below.
            policyUpgradeUtil.UpdatePolicyDefinition(PolicyIndex.LockingOptionsMessagesLocation, -1);
            policyUpgradeUtil.UpdatePolicyDefinition(PolicyIndex.LockingOptionsMessagesLocationExceptions, -1);
            policyUpgradeUtil.UpdatePolicyDefinition(PolicyIndex.LockingAuthenticationOptions, -1);
            policyUpgradeUtil.UpdatePolicyDefinition(PolicyIndex.LockingInstallationOptions, -1);

            // Places InfoDriveStorage under FileGuard at the definition level. The loop only
            // reparents a value where a FileGuard value exists.
            policyUpgradeUtil.UpdatePolicyDefinition( PolicyIndex.InfoDriveStorage, (int) PolicyIndex.FileGuard );


            // Writes the serialized FE legal range into Policy.PolicyRange for
            // FETreatmentNonExisting before the per-row FE update below runs.
            UpdateFEPolicyDefinition();
            // Same XML that UpdateFEPolicyDefinition builds: a list holding only
            // FELegalDefaultNonExistingUser.
            string feLegalAllowedValues = _serializationHelper.SerializeToXml( new List<PolicyValueEnum> { PolicyValueEnum.FELegalDefaultNonExistingUser} );

            // One row per enterprise with GroupIndex NULL (enterprise level, indexes above 0
            // only), plus one row per group. Enterprise 2 with groups 5 and 6 gives (2, NULL), (2,
            // 5) and (2, 6). UNION also removes duplicate pairs.
            DataSet enterpriseGroupSet = _primaryDatabase.SelectQuery(
                "\tSELECT EnterpriseIndex, null as GroupIndex FROM Enterprise WHERE EnterpriseIndex > 0\r\n" + 
                "\t\t\t\t\t\t\t\t\tUNION\r\n" +
                "\t\t\t\t\t\t\t\t\tSELECT EnterpriseIndex, GroupIndex FROM CydaNiaGroup ");

            foreach ( DataRow row in enterpriseGroupSet.Tables[0].Rows)
            {
                var enterpriseIndex = (int) row["EnterpriseIndex"];

                // A null groupIndex tells PolicyUpgradeUtil the row is an enterprise-level value
                // rather than a group one.
                int? groupIndex = null;

                // GroupIndex can only be DBNull on the enterprise half of the UNION. A direct cast
                // of DBNull to int would throw.
                if (row["GroupIndex"] != DBNull.Value)
                {
                    groupIndex = (int) row["GroupIndex"];
                }

                // Each scope gets the same moves and reparenting that were just applied to the
                // definitions, so stored values follow their definitions.
                policyUpgradeUtil.MoveChildPolicyValue(enterpriseIndex, groupIndex, PolicyIndex.LockingBootWindowOptions, PolicyIndex.LockingAuthenticationOptions);
                policyUpgradeUtil.MoveChildPolicyValue(enterpriseIndex, groupIndex, PolicyIndex.FDESystemOverrideGINCredentialMessage, PolicyIndex.LockingInstallationOptions);
                policyUpgradeUtil.UpdatePolicyValueParentIndex(enterpriseIndex, groupIndex, PolicyIndex.LockingAuthenticationOptions, null);
                policyUpgradeUtil.UpdatePolicyValueParentIndex(enterpriseIndex, groupIndex, PolicyIndex.LockingInstallationOptions, null);
                policyUpgradeUtil.UpdatePolicyValueParentIndex(enterpriseIndex, groupIndex, PolicyIndex.LockingOptionsMessagesLocation, null);
                policyUpgradeUtil.UpdatePolicyValueParentIndex(enterpriseIndex, groupIndex, PolicyIndex.LockingOptionsMessagesLocationExceptions, null);
                // Looks up this scope's FileGuard value. InfoDriveStorage is reparented under it
                // only when the index is above 0, so a scope with no FileGuard value is left as it
                // is.
                var policyValueIndex = policyUpgradeUtil.GetPolicyValueIndex(enterpriseIndex, groupIndex, PolicyIndex.FileGuard);
                if (policyValueIndex > 0)
                {
                    policyUpgradeUtil.UpdatePolicyValueParentIndex(enterpriseIndex, groupIndex, PolicyIndex.InfoDriveStorage, policyValueIndex);
                }

                // Applies the FE legal range to this scope's FETreatmentNonExisting value, using
                // the same serializer and XML as the definition update.
                policyUpgradeUtil.UpdateFELegalPolicy(_serializationHelper, enterpriseIndex, groupIndex, PolicyIndex.FETreatmentNonExisting, feLegalAllowedValues);
            }

            // Reads GroupPolicy's column names, so the two ADD COLUMN steps below run only when
            // the column is absent.
            DataSet groupPolicyColumns = _primaryDatabase.SelectQuery(
                "\tSELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS\r\n" + 
                "                            WHERE TABLE_NAME = 'GroupPolicy'\r\n" + 
                "                            ORDER BY ORDINAL_POSITION ");

            bool existPolicyUserType = false;
			bool existPolicyCopiedFromParent = false;

            foreach( DataRow row in groupPolicyColumns.Tables[0].Rows )
            {
                // Compares in lower case, so a column stored as "PolicyUserType" or
                // "POLICYUSERTYPE" is found either way.
                string columnName = (string)row["COLUMN_NAME"];	
                if( columnName.ToLower() == "policyusertype" )
                {
                    existPolicyUserType = true;
                }
                if( columnName.ToLower() == "policycopiedfromparent" )
                {
                    existPolicyCopiedFromParent = true;
                }
            }

            // The ALTER and the UPDATE are sent as separate commands. SQL Server compiles a batch
            // before running it, so an UPDATE naming a column that the same batch adds would fail.
            if( !existPolicyUserType )
            {
                _primaryDatabase.ExecuteCommand("ALTER TABLE CydaNiaDb.dbo.GroupPolicy ADD PolicyUserType  int NOT NULL default 0");
                // The default of 0 applies to rows inserted later. Every row that exists at
                // upgrade time is set to 1.
                _primaryDatabase.ExecuteCommand("UPDATE CydaNiaDB.dbo.GroupPolicy SET PolicyUserType = 1");
            }

            // Same two-command pattern. Once the column exists, the two UPDATEs can share one
            // batch.
            if( !existPolicyCopiedFromParent )	
            {
                _primaryDatabase.ExecuteCommand("ALTER TABLE CydaNiaDb.dbo.GroupPolicy ADD PolicyCopiedFromParent  bit NOT NULL default 0");
                // Resets every row to 0, then marks the enterprise-level rows (groupindex NULL) as
                // 1. Group rows end up 0 and enterprise rows 1.
                _primaryDatabase.ExecuteCommand("UPDATE CydaNiaDB.dbo.GroupPolicy SET PolicyCopiedFromParent = 0;\r\n" + 
                                                "                                          UPDATE CydaNiaDB.dbo.GroupPolicy SET PolicyCopiedFromParent = 1 WHERE groupindex IS NULL;");
            }
    
        }

        /// <summary>
        /// Sets Policy.PolicyRange for FETreatmentNonExisting to the XML list holding only
        /// FELegalDefaultNonExistingUser. Both values are passed as parameters rather than written
        /// into the SQL text.
        /// </summary>
        private void UpdateFEPolicyDefinition()
        {
            string feLegalAllowedValues = _serializationHelper.SerializeToXml( new List< PolicyValueEnum > { PolicyValueEnum.FELegalDefaultNonExistingUser } );

            List< DbParameter > parameters = new List< DbParameter >();

            parameters.Add( _primaryDatabase.GetDbParameter( "@PolicyIndex", MAParameterDataType.Integer, (int) PolicyIndex.FETreatmentNonExisting ) );
            parameters.Add( _primaryDatabase.GetDbParameter( "@PolicyRange", MAParameterDataType.String, feLegalAllowedValues ) );

            _primaryDatabase.ExecuteCommand( "UPDATE Policy SET PolicyRange = @PolicyRange WHERE PolicyIndex = @PolicyIndex", parameters );
        }

        private void MigrateAuditLog()
        {
            // Make sure the current log DB is in a good state before migrate the logs.
            _auditLog.CheckLogIntegrity();

            var auditLogDataProcessor = new AuditLogDataProcessor(ClientCommVersion.Version6, _primaryDatabase, _logDatabase, new AdminConnectionInfo());

            // migrate log
            var fileArmorApplicationName = MaFormat.FormatEnum<CydaNiaApplication>(BrandedResources.ResourceManager, CydaNiaApplication.CydaNiaFileGuard);

            List<LogRecord> logRecordList;

            while ((logRecordList = GetLogsWithOldFaName()).Count > 0)
            {
                foreach (LogRecord logRecord in logRecordList)
                {
                    logRecord.ModuleName = fileArmorApplicationName;

                    logRecord.AdditionalData = logRecord.AdditionalData.Replace("FileArmor", fileArmorApplicationName);

                    auditLogDataProcessor.UpdateAuditLogRecord(logRecord);
                }                
            }
        }

        private List<LogRecord> GetLogsWithOldFaName()
        {
            List<DbParameter> parameters = new List<DbParameter>();

            DataSet logsDS = _logDatabase.SelectQuery( " SELECT AuditLogIndex, ServerDeviceID, ServerName, ServerAddress, ApplicationName, PrimaryEnterpriseIndex, EnterpriseName, \r\n" + 
													   "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tPrimaryGroupIndex, GroupName, PrimaryUserIndex, UserID, UserDisplayName, UserType, PrimaryDeviceIndex, DeviceID, \r\n" + 
													   "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tDeviceName, DeviceTypeDisplay, DeviceTypeEnum, AdminPrimaryUserIndex, AdminUserID, MessageID, CategoryID, SeverityID, \r\n" + 
													   "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tEventDateTime, ConnectionAddress, AdditionalDataDisplay, AdditionalDataID, AdditionalDataSubstitution\r\n" + 
													   "\t\t\t\t\t\t\t\t\t\t\t\t\t\tFROM AuditLog WHERE ApplicationName = 'FileArmor' order by EventDateTime desc", parameters, 0, 100, "Log" );

            List<LogRecord> results = new List<LogRecord>();

            foreach( DataRow row in logsDS.Tables[0].Rows )
            {
                results.Add( new LogRecord( row ) );
            }

            return results;
        }

        /// <summary>
        /// Looks up the attribute named 'FileArmor Version'. If found, it deletes that attribute's
        /// device values and then the attribute row.
        /// </summary>
        private void MigrateAttributesName()
        {
            int? attrIndex = _primaryDatabase.SelectValue<int?>("SELECT AttributeIndex FROM Attributes WHERE AttributeName = 'FileArmor Version'");
            // When no value comes back, there is nothing to delete and no statement is sent.
            if (!attrIndex.HasValue)
            {
                return;
            }

            var parameters = new List< DbParameter >();
            parameters.Add(_primaryDatabase.GetDbParameter("@AttributeIndex", MAParameterDataType.Integer, attrIndex.Value));

            // DeviceAttributes rows go first, in the same batch, so no device value is left
            // pointing at a deleted attribute.
            _primaryDatabase.ExecuteCommand( "DELETE FROM DeviceAttributes \r\n" +
                                        "                                              WHERE AttributeIndex = @AttributeIndex;\r\n" +
                                        "                                       DELETE FROM Attributes \r\n" +
                                        "                                              WHERE AttributeIndex = @AttributeIndex;",
                                        parameters);
        }

        /// <summary>
        /// Adds a nullable ApplicationIndex to AuditLog in the log database. Existing log rows get
        /// NULL.
        /// </summary>
        private void AlterAuditLog()
        {
            _logDatabase.ExecuteCommand("ALTER TABLE CydaNiaLog.dbo.AuditLog ADD ApplicationIndex  int NULL");
        }

        /// <summary>
        /// Updates the existing Application rows, then adds PolicyProxy and ProtectedOffice. A
        /// failure inside UpdateApplication is only logged, so the two inserts still run.
        /// </summary>
        private void MigrateApplicationTable() 
        {            
            UpdateApplication();

            //Add 2 applications
            UpgradeHelper.AddApplication(_primaryDatabase, CydaNiaApplication.PolicyProxy, false);
            UpgradeHelper.AddApplication(_primaryDatabase, CydaNiaApplication.ProtectedOffice, false);
        }

        /// <summary>
        /// Reads Enabled and TurnedOn from the first EnterpriseApplications row with
        /// ApplicationIndex 1 and gives the same pair to both new applications. When no such row
        /// exists, both flags stay false.
        /// </summary>
        private void AlterEnterpriseApplicationsTable()
        {
            // Use FDE to default new applications.
            DataSet dataSet = _primaryDatabase.SelectQuery("select Enabled,TurnedOn from EnterpriseApplications where ApplicationIndex = 1");
            bool enabled = false;
            bool turnOn = false;
            // Only Rows[0] is read, so if several enterprises have a row for ApplicationIndex 1,
            // the first one returned decides the flags for all inserts.
            if (dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                DataRow dataRow = dataSet.Tables[0].Rows[0];
                enabled = (bool)dataRow["Enabled"];                
                turnOn = (bool)dataRow["TurnedOn"];
            }

            UpgradeHelper.InsertApplicationIntoEnterpriseApplicationsTable(_primaryDatabase, CydaNiaApplication.PolicyProxy, enabled, turnOn);
            UpgradeHelper.InsertApplicationIntoEnterpriseApplicationsTable(_primaryDatabase, CydaNiaApplication.ProtectedOffice, enabled, turnOn);
        }

        /// <summary>
        /// For every group, inserts GroupApplication rows for the two new applications, taking
        /// Enabled from that group's FullDiskAccessControl setting. It then drops and recreates
        /// GroupEnterpriseApplicationsView.
        /// </summary>
        private void AlterGroupApplicationsTable()
        {
            try
            {
                DataSet dataSet = _primaryDatabase.SelectQuery("SELECT EnterpriseIndex, GroupIndex FROM CydaNiaGroup ");
                // With no groups, it returns here before the view is dropped and recreated, so the
                // view is rebuilt only when at least one group exists.
                if (dataSet == null || dataSet.Tables.Count <= 0 || dataSet.Tables[0].Rows.Count <= 0)
                {
                    return;
                }

                // Only the groups need to have application records.
                ApplicationDataProcessor applicationDataProcessor = new ApplicationDataProcessor(_primaryDatabase);
                foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                {
                    int groupIndex = (int)dataRow["GroupIndex"];

                    // Sync new application Enabled over from FDE. 
                    var enabled = applicationDataProcessor.GetApplicationEnabledForGroup(groupIndex, CydaNiaApplication.FullDiskAccessControl);                    

                    UpgradeHelper.InsertApplicationIntoGroupApplicationsTable(_primaryDatabase, groupIndex, CydaNiaApplication.PolicyProxy, enabled);
                    UpgradeHelper.InsertApplicationIntoGroupApplicationsTable(_primaryDatabase, groupIndex, CydaNiaApplication.ProtectedOffice, enabled);
                }

                // DROP and CREATE are separate commands because SQL Server requires CREATE VIEW to
                // be the first statement in its batch.
                _primaryDatabase.ExecuteCommand("DROP VIEW GroupEnterpriseApplicationsView");
                // The view joins group rows to their enterprise's EnterpriseApplications row
                // through CydaNiaGroup.EnterpriseIndex. A group application appears only if the
                // enterprise has a row for the same application.
                _primaryDatabase.ExecuteCommand("CREATE VIEW GroupEnterpriseApplicationsView AS SELECT G.ApplicationIndex, A.ApplicationName, A.ApplicationType, A.Description, " +
                                   "G.Enabled, EA.EnterpriseIndex, G.GroupIndex, EA.TurnedOn FROM " +
                                   "  GroupApplication AS G INNER JOIN " +
                                   "CydaNiaGroup AS CG ON G.GroupIndex = CG.GroupIndex INNER JOIN " +
                                   "EnterpriseApplications AS EA ON G.ApplicationIndex = EA.ApplicationIndex AND CG.EnterpriseIndex = EA.EnterpriseIndex INNER JOIN " +
                                   "Application AS A ON G.ApplicationIndex = A.ApplicationIndex");
            }
            catch (Exception ex)
            {
                // Logs the full exception text and rethrows it unchanged, so Upgrade stops and the
                // caller still sees the failure.
                Logging.Post(TraceCategory.PS_DATABASE, ActivityLogLevel.Error, InstallerTraceMessage.UPGRADE_DATABASE_EXCEPTION, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Deletes the VirusDefense application row and rewrites two descriptions. Any exception is
        /// logged and swallowed, so the rest of the upgrade continues even if these changes fail.
        /// </summary>
        private void UpdateApplication()
        {
            try
            {
                _primaryDatabase.ExecuteCommand( "DELETE FROM CydaNiaDb.dbo.Application WHERE ApplicationName = 'VirusDefense'" );

                // The description is placed inside single quotes in the SQL text. A new
                // description containing an apostrophe would end the string literal early.
                string newDescription = "Protects data at rest with full disk encryption and authentication security.";
                string queryString = "UPDATE Application Set Description = '" + newDescription + "' WHERE ApplicationName = 'Full Disk Encryption'";
                _primaryDatabase.ExecuteCommand(queryString);

                newDescription = "Encrypts data in files, folders, and removable media.";
                queryString = "UPDATE Application Set Description = '" + newDescription + "' WHERE ApplicationName = 'FileArmor'";
                _primaryDatabase.ExecuteCommand(queryString);                
            }
            catch (Exception ex)
            {
                // Unlike AlterGroupApplicationsTable, there is no rethrow here, so this step never
                // stops the upgrade.
                Logging.Post(TraceCategory.PS_DATABASE, ActivityLogLevel.Error, InstallerTraceMessage.UPGRADE_DATABASE_EXCEPTION, ex.ToString());
            }
        }

        /// <summary>
        /// Drops UQ_UserRecord only if an object with that name exists, so running this on a log
        /// database without the constraint does nothing.
        /// </summary>
        private void AlterUserRecord()
        {
            _logDatabase.ExecuteCommand( "IF EXISTS (SELECT 1 from sys.objects where name = 'UQ_UserRecord')" + 
                                "  ALTER TABLE UserRecord DROP CONSTRAINT UQ_UserRecord" );
        }

        /// <summary>
        /// Creates TmcmClients, DeviceSnapshot and EndpointDiff with three separate commands. If
        /// one fails, the tables created before it remain.
        /// </summary>
        private void CreateTmcmTables()
        {
            // TmcmIndex is an identity column starting at 1 and increasing by 1, and it is the
            // primary key. TmcmId is required, and LastSyncTime allows NULL.
            _primaryDatabase.ExecuteCommand( "CREATE TABLE TmcmClients\r\n" + 
                                "                                (\r\n" + 
                                "\t                                TmcmIndex INT IDENTITY(1,1) NOT NULL,\r\n" + 
                                "\t                                TmcmId nvarchar(50) NOT NULL,\r\n" + 
                                "\t                                LastSyncTime datetime,\r\n" + 
                                "\t                                PRIMARY KEY (TmcmIndex)\r\n" + 
                                "                                )");

            _primaryDatabase.ExecuteCommand( "CREATE TABLE DeviceSnapshot\r\n" + 
                                "                                    (\r\n" + 
                                "\t                                    DeviceIndex int NOT NULL,\r\n" + 
                                "\t                                    EnterpriseIndex int NOT NULL,\r\n" + 
                                "\t                                    DeviceName nvarchar(255) NULL,\r\n" + 
                                "\t                                    DeviceID nvarchar(255) NULL,\r\n" + 
                                "\t                                    DeviceType int NOT NULL DEFAULT(0),\r\n" + 
                                "\t                                    DeviceParentId nvarchar(255) NULL,\r\n" + 
                                "\t                                    CommEncryptionKey varbinary(255) NULL,\r\n" + 
                                "\t                                    DeviceEncryptionKey varbinary(255) NULL,\r\n" + 
                                "\t                                    CanOnlyBeInOneGroup bit NULL,\r\n" + 
                                "\t                                    CollectAttributes bit NULL,\r\n" + 
                                "\t                                    X9Dot9DESKey varbinary(255) NULL,\r\n" + 
                                "\t                                    ServerTime nvarchar(50) NULL,\r\n" + 
                                "\t                                    NotifyViaSMS bit NULL,\r\n" + 
                                "\t                                    MobileSoftwareInstalled bit NULL,\r\n" + 
                                "\t                                    ClientCommVersion nvarchar(30) DEFAULT( '0.0.0.0' ),\r\n" + 
                                "\t                                    ApplicationIndex int NULL,\r\n" + 
                                "\t                                    DeviceStatus int NOT NULL DEFAULT(0),\r\n" + 
                                "\t                                    EncryptionStatus int NOT NULL DEFAULT(0),\r\n" + 
                                "\t                                    EndpointID nvarchar(128) NULL,\r\n" +
                                "\t                                    OfficeScanID nvarchar(128) NULL,\r\n" + 
                                "\t                                    ModTimestamp datetime NULL,\r\n" + 
                                "\t                                    LastSync datetime NULL,\r\n" + 
                                "                                    ) ");

            // DiffIndex is an identity column starting at 1. Action and BlobEntityType are
            // required integers, and EndpointID may be NULL.
            _primaryDatabase.ExecuteCommand( "CREATE TABLE EndpointDiff\r\n" + 
                                "                                    (\r\n" +
                                "                                        DiffIndex INT IDENTITY(1,1) NOT NULL,\r\n" + 
                                "\t                                    EnterpriseIndex int NOT NULL,\r\n" +
                                "                                        EndpointID nvarchar(128) NULL,\r\n" + 
                                "                                        Action int NOT NULL,\r\n" +
                                "\t                                    BlobEntityType int NOT NULL\r\n" + 
                                "                                    )");
        }

        /// <summary>
        /// Inserts three settings with fixed PolicyServerIndex values 11, 12 and 13, each
        /// timestamped with the server's UTC time at insert.
        /// </summary>
        private void AddPolicyServerSetting()
        {
            // NEWID() generates a new GUID on the server, so each upgraded database gets its own
            // PolicyServerGuid value.
            _primaryDatabase.ExecuteCommand("INSERT INTO PolicyServerSettings( PolicyServerIndex, ParameterName, ParameterDescription, ParameterType, ParameterRange, ParameterValue, ModTimestamp ) \r\n" + 
                                "                                values ( 11, 'PolicyServerGuid', 'Guid of PolicyServer.', 'String', '50', NEWID(), GetUtcDate() )");
            // PurgeLogSchedule starts as an empty string rather than NULL.
            _primaryDatabase.ExecuteCommand("INSERT INTO PolicyServerSettings( PolicyServerIndex, ParameterName, ParameterDescription, ParameterType, ParameterRange, ParameterValue, ModTimestamp ) \r\n" + 
                                        "                                        values ( 12, 'PurgeLogSchedule', 'A list for purge log schedules.', 'String', '50', '', GetUtcDate() )");
            // FirstAuditLogRowIndex is stored with ParameterType 'String' and also starts as an
            // empty string.
            _primaryDatabase.ExecuteCommand("INSERT INTO PolicyServerSettings( PolicyServerIndex, ParameterName, ParameterDescription, ParameterType, ParameterRange, ParameterValue, ModTimestamp ) \r\n" + 
                                        "                                        values ( 13, 'FirstAuditLogRowIndex', 'The index of the first row in AuditLog table.', 'String', '50', '', GetUtcDate() )");
        }
    }
}
