/*
 * Brings a policy-server database forward to LatestVersion by running groups of schema and data
 * changes, each chosen by comparing fromVersion with a series of version constants. Upgrade is the
 * only entry point: it reports the start once, sets the primary database timeout, runs every gated
 * block whose threshold lies above fromVersion, and finally records LatestVersion as a new
 * DatabaseVersion row. Nearly every step writes through primaryDatabase, either with raw SQL or
 * through helpers built on it such as PolicyUpgradeUtil, MigrationFactory and PasswordMigration;
 * only the audit message insert goes to logDatabase. Later steps rely on tables, columns and
 * policy rows made by earlier ones, so the call order in Upgrade has to be kept.
 */
using System.Collections.Generic;
using System;
using System.Data;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Configuration.Installation;
using CydaNia.Diagnostics;
using CydaNia.Data.Audit;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Device;
using CydaNia.Data.DataProcessor;
using CydaNia.Data.DataProcessor.Policy;
using System.Data.SqlClient;
using System.Threading;
using CydaNia.Data;

namespace CydaNia.PS.Database.Upgrade._3_1_2
{
    /// <summary>
    /// Upgrader for one release step, built with its connections and the version the database is at
    /// now, and used by calling Upgrade once. None of its steps check whether their change is
    /// already present, so the version gates in Upgrade are what stop a step from running twice.
    /// </summary>
    public class DatabaseUpgradeTo_3_1_2 : IDatabaseUpgrader
    {
        /// <summary>
        /// Serves three roles in Upgrade: the version reported when the upgrade starts, the
        /// threshold of the last gated block, and the value written to DatabaseVersion and
        /// returned. Because the last gate uses this same constant, a database already at
        /// LatestVersion skips every block but still gets a new version row.
        /// </summary>
        public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_3_1_2_10816;
        private readonly IDatabaseClass primaryDatabase;
        /// <summary>
        /// Used only by AddAuditLogMessages; every other step writes to primaryDatabase.
        /// </summary>
        private readonly IDatabaseClass logDatabase;
        /// <summary>
        /// Receives a single start message from Upgrade; the steps themselves report nothing
        /// through it.
        /// </summary>
        private readonly MonitoredProcessStatusQueue processStatusQueue;
        /// <summary>
        /// Version the database is at before this upgrade. Each gate in Upgrade compares it with a
        /// strict "less than", so a database exactly at a threshold skips that block.
        /// </summary>
        private readonly Version fromVersion;
        /// <summary>
        /// Handed on to PasswordMigration and DuplicateUserFileFolderKeyRepair; this class writes
        /// nothing to it directly.
        /// </summary>
        private readonly AuditLog _auditLog;

        /// <summary>
        /// Only stores its arguments; nothing touches either database until Upgrade is called.
        /// </summary>
        public DatabaseUpgradeTo_3_1_2(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion, AuditLog auditLog)
        {
            this.primaryDatabase = primaryDatabase;
            this.logDatabase = logDatabase;
            this.processStatusQueue = processStatusQueue;
            this.fromVersion = fromVersion;
            _auditLog = auditLog;
        }

        /// <summary>
        /// Runs the gated blocks in ascending threshold order, then writes the version row, and
        /// returns LatestVersion so the caller can go on from the new version. For example, a
        /// database whose fromVersion lies between VERSION_3_1_2_10212 and VERSION_3_1_2_10364
        /// skips the first three blocks and runs the authenticator, admin-app, uninstall-policy and
        /// password-type blocks, in that order.
        /// </summary>
        public Version Upgrade()
        {
			processStatusQueue.Invoke(TraceMessage.Id_415_UpgradingTo, LatestVersion);
			// Set before any step runs, so every command in the blocks below runs under this
			// timeout value on the primary connection.
			primaryDatabase.SetTimeout(5000);

			// The largest block. Inside it the order matters: password tables exist before the
			// data is moved into them, common policies are inserted before their enterprise and
			// group rows are filled, and old columns and policies are removed only after the steps
			// that run while they are still present.
			if (fromVersion < DatabaseUpgradeFactory.VERSION_3_1_2_9833)
			{
				// Adds UsersGroups.AllowInstall, which GroupMembershipChanges and the view
				// rewrites in DeletePasswordColumns later name in their view definitions.
				GroupManagementChanges();
				CreateNewPasswordTables();
				// Runs after CreateNewPasswordTables, whose UserGroupPassword and PasswordHistory
				// tables it needs, and before DeletePasswordColumns drops AdminPassword and
				// OneTimePassword, so those columns still exist while it runs.
				MigratePasswordData();
				AddCommonPoliciesToThePolicyTable();

				// Must follow AddCommonPoliciesToThePolicyTable, which creates the Policy rows for
				// indexes 11000 to 11300, and precede DeleteOldPoliciesThatAreNowCommon, because
				// the converter here is given old indexes such as 19019, 5014 and 4101 that the
				// delete step removes.
				PropogateCommonPoliciesDownToAllEnterprisesAndGroups();
				DeleteOldPoliciesThatAreNowCommon();
				// Policy 11118 is inserted with parent 11101, which exists only once
				// AddCommonPoliciesToThePolicyTable has run earlier in this block.
				AddNewPolicies();
				GroupMembershipChanges();

				// Comes last among the schema steps so the password migration and the view
				// definitions made by GroupManagementChanges and GroupMembershipChanges are all in
				// place before the old columns go and the views are redefined without them.
				DeletePasswordColumns();
				// Goes to logDatabase, not primaryDatabase, and so does not depend on any of the
				// schema changes above.
				AddAuditLogMessages();
			}


			if (fromVersion < DatabaseUpgradeFactory.VERSION_3_1_2_10157)
			{
				ModifyRangesOnNodeLevelPolicies();
			}

			if (fromVersion < DatabaseUpgradeFactory.VERSION_3_1_2_10212)
			{
				// The repair runs before RemoveBlackberryPolicies, but the two steps share no
				// tables in the code shown here.
				RepairDuplicateFileFolderKeys();
				RemoveBlackberryPolicies();
			}

			if (fromVersion < DatabaseUpgradeFactory.VERSION_3_1_2_10364)
			{
				AddAuthenticatorPolicies();
			}

			if (fromVersion < DatabaseUpgradeFactory.VERSION_3_1_2_10365)
			{
				// Creates EnterpriseAdminApps before DeleteAllowAutoDeviceAssignmentPolicy runs;
				// the two steps are independent of each other.
				AlterPolicyServerAdminApps();
				DeleteAllowAutoDeviceAssignmentPolicy();
			}

			if (fromVersion < DatabaseUpgradeFactory.VERSION_3_1_2_10647)
			{
				AddFileArmorAllowUserToUninstallPolicy();
			}

			if (fromVersion < DatabaseUpgradeFactory.VERSION_3_1_2_10816)
			{
				// Depends on tables and rows made in the first block: UserGroupPassword and the
				// Common policy 11201. A database that skipped that block must already have them.
				FixPasswordTypeForDomainGroupsWithNoFixedPassword();
			}

			// Reached on every path, even when no block ran, so each call to Upgrade adds one
			// version row.
			UpdateDatabaseVersion();
            return LatestVersion;
        }

		/// <summary>
		/// Moves password rows from PasswordType 1 to 0 for groups using domain authentication,
		/// matching only rows whose stored hash is empty.
		/// </summary>
		private void FixPasswordTypeForDomainGroupsWithNoFixedPassword()
		{
			// Three conditions must all hold: PasswordType is 1, HashedPassword equals the empty
			// string (a NULL hash does not match "=" in SQL and is left alone), and the row's
			// group has policy 11201 set to 'Yes' in GroupPolicy. The inner join drops rows with a
			// NULL GroupIndex, since they have no group to join. For example, a row with
			// PasswordType 1 and HashedPassword '' in a group whose 11201 value is 'No' stays
			// unchanged.
			primaryDatabase.ExecuteCommand(@"UPDATE UserGroupPassword SET PasswordType = 0, ModTimeStamp = GetUtcDate() WHERE PasswordIndex in  
									(SELECT ugp.PasswordIndex from UserGroupPassword ugp INNER JOIN GroupPolicy gp on ugp.GroupIndex = gp.GroupIndex 
										WHERE ugp.PasswordType = 1 and ugp.HashedPassword = '' and gp.PolicyIndex = 11201 and gp.PolicyValue = 'Yes')");
		}

		/// <summary>
		/// Inserts the two-level policy pair 4400/4401 under application 7 and then fills their
		/// enterprise and group rows.
		/// </summary>
		private void AddFileArmorAllowUserToUninstallPolicy()
		{
			// IDENTITY_INSERT lets the batch write chosen PolicyIndex values into the identity
			// column; it is switched off at the end because SQL Server allows it on only one table
			// per session at a time. Parent 4400 is inserted before child 4401, which names it in
			// PolicyParentID.
			primaryDatabase.ExecuteCommand(@"
											 SET IDENTITY_INSERT Policy ON
											 Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 7, 4400, 'Computer', 'Computer', 'Complex', 'Yes', 'Yes', 'All', 'Specify policies that govern generic actions to the computer.', -1, 0, 1, GetUtcDate() )
                                             Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 7, 4401, 'Computer', 'AllowUserToUninstall', 'Boolean', 'Yes, No', 'Yes', 'All', 'This policy specifies whether a user other than an Administrator can uninstall the Client Application', 4400, 0, 1, GetUtcDate() )
											 SET IDENTITY_INSERT Policy OFF");

			// Each call passes a policy index, its parent, a value and a range that follow the
			// PolicyParentID, PolicyDefaultValue and PolicyRange of the matching row inserted just
			// above, so new policies and their rows stay aligned.
			var fill = new PolicyUpgradeUtil(primaryDatabase);
			fill.AddPolicyRowsForNewPolicy(4400, -1, "Yes", "Yes");
			fill.AddPolicyRowsForNewPolicy(4401, 4400, "Yes", "Yes,No");
		}

		/// <summary>
		/// Removes every trace of policy 19142 from the group, enterprise and policy tables.
		/// </summary>
		private void DeleteAllowAutoDeviceAssignmentPolicy()
		{
			// Deletes the GroupPolicy and EnterprisePolicy rows before the Policy row so no value
			// row is left pointing at an index that no longer exists in Policy.
			primaryDatabase.ExecuteCommand(@"DELETE FROM GroupPolicy WHERE PolicyIndex = 19142;		
								DELETE FROM EnterprisePolicy WHERE PolicyIndex = 19142;	
								DELETE FROM Policy WHERE PolicyIndex = 19142;");
		}

		/// <summary>
		/// Reshapes the admin-application data: loosens four columns on PolicyServerAdminApps,
		/// creates the per-enterprise link table, adds application 3 and then links applications to
		/// enterprise 0 and to every other enterprise.
		/// </summary>
		private void AlterPolicyServerAdminApps()
		{
			// These four columns become nullable because the insert of AdminAppsIndex 3 below
			// supplies only ApplicationName and ModTimeStamp and leaves them out.
			primaryDatabase.ExecuteCommand(@"ALTER TABLE PolicyServerAdminApps ALTER COLUMN MainAssembly nvarchar(255) NULL;				
								ALTER TABLE PolicyServerAdminApps ALTER COLUMN	Version nvarchar(50) NULL;
								ALTER TABLE PolicyServerAdminApps ALTER COLUMN	FileSize int NULL;
								ALTER TABLE PolicyServerAdminApps ALTER COLUMN	FileBlock image NULL;");

			// One row per enterprise and admin application. The cascade on the foreign key means
			// deleting a PolicyServerAdminApps row also removes all its EnterpriseAdminApps rows,
			// and Enabled falls back to 0 when an insert omits it.
			primaryDatabase.ExecuteCommand(@"CREATE TABLE EnterpriseAdminApps
											(
												EnterpriseAdminAppsIndex int IDENTITY(1,1) NOT NULL,
												AdminAppsIndex int NOT NULL,
												EnterpriseIndex int NOT NULL,
												Enabled bit NOT NULL DEFAULT(0),
												ModTimestamp datetime NOT NULL,
												CONSTRAINT PK_EnterpriseAdminApps PRIMARY KEY CLUSTERED ( EnterpriseAdminAppsIndex ASC ),
												CONSTRAINT FK_EnterpriseAdminApps_PolicyServerAdminApps FOREIGN KEY(AdminAppsIndex) REFERENCES PolicyServerAdminApps (AdminAppsIndex) ON DELETE CASCADE
											)");
			
			// Uses IDENTITY_INSERT so the new application gets AdminAppsIndex 3 exactly; it must
			// exist before AddAdminAppsForEachEnterprise runs, because that step copies every
			// application above index 2 into each enterprise.
			primaryDatabase.ExecuteCommand(@"SET IDENTITY_INSERT PolicyServerAdminApps ON
												INSERT INTO PolicyServerAdminApps (AdminAppsIndex, ApplicationName, ModTimeStamp) VALUES (3, 'TMCM',GetUtcDate())
												SET IDENTITY_INSERT PolicyServerAdminApps OFF");

			// Enterprise 0 is handled alone here with only application 1 enabled;
			// AddAdminAppsForEachEnterprise skips enterprise 0, so it gets no rows for
			// applications 2 or 3.
			primaryDatabase.ExecuteCommand("INSERT INTO EnterpriseAdminApps (AdminAppsIndex, EnterpriseIndex, Enabled, ModTimestamp) VALUES (1,0,1, GetUtcDate())");
			AddAdminAppsForEachEnterprise();
		}

		/// <summary>
		/// Gives every enterprise with an index above 0 its own set of admin-application rows by
		/// calling CreateAdminApplicationsForEnterprise once per enterprise.
		/// </summary>
		private void AddAdminAppsForEachEnterprise()
		{
			// The filter "> 0" leaves out enterprise 0, whose single row was inserted by the
			// caller; with no other enterprises the loop body never runs.
			var enterprises = primaryDatabase.SelectQuery("SELECT EnterpriseIndex FROM Enterprise Where EnterpriseIndex > 0").Tables[0];
			foreach (DataRow enterpriseData in enterprises.Rows)
			{
				CreateAdminApplicationsForEnterprise((int)enterpriseData["EnterpriseIndex"]);
			}
		}

		/// <summary>
		/// Writes two kinds of rows for one enterprise: application 2 enabled, then every
		/// application with an index above 2 disabled. For example, with applications 1, 2 and 3
		/// and enterprise 5, rows (2, 5, enabled) and (3, 5, disabled) are added and application 1
		/// gets no row for enterprise 5.
		/// </summary>
		private void CreateAdminApplicationsForEnterprise(int enterpriseIndex)
		{
			var parameters = new List<System.Data.Common.DbParameter>();
			parameters.Add(primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex));
			// The value 2 serves both as the application inserted enabled and as the exclusive
			// lower bound of the copy below, so changing it shifts both at once.
			parameters.Add(primaryDatabase.GetDbParameter("@MMCAppIndex", MAParameterDataType.Int, 2));

			primaryDatabase.ExecuteCommand("INSERT INTO EnterpriseAdminApps (AdminAppsIndex, EnterpriseIndex, Enabled, ModTimestamp) VALUES (@MMCAppIndex, @EnterpriseIndex,1, GetUtcDate())", parameters);

			// A second list of new parameter objects with the same names and values is built for
			// the second command instead of passing the first list again.
			var parameters2 = new List<System.Data.Common.DbParameter>();
			parameters2.Add(primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex));
			parameters2.Add(primaryDatabase.GetDbParameter("@MMCAppIndex", MAParameterDataType.Int, 2));
			// The INSERT ... SELECT adds one row per matching application in a single statement;
			// if no application has an index above 2 it inserts nothing.
			primaryDatabase.ExecuteCommand(@"INSERT INTO EnterpriseAdminApps (AdminAppsIndex, EnterpriseIndex, Enabled, ModTimestamp) SELECT AdminAppsIndex, @EnterpriseIndex, 0, GetUtcDate() FROM PolicyServerAdminApps WHERE AdminAppsIndex > @MMCAppIndex",parameters2);
		}

		/// <summary>
		/// Adds the Authenticator policy tree under application 0: root 1011 and its Boolean
		/// children, each defaulting to 'No', then fills their enterprise and group rows.
		/// </summary>
		private void AddAuthenticatorPolicies()
		{
			primaryDatabase.ExecuteCommand(@"
						SET IDENTITY_INSERT Policy ON

						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1011, 'Authenticator', 'Authenticator', 'Complex', 'Yes', 'Yes', 'PolicyServer', 'Policies governing group authenticator rights and privileges.', -1, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1012, 'Authenticator', 'AddDevices', 'Boolean', 'Yes,No', 'No', 'PolicyServer', 'Specify whether group authenticators are allowed to add devices.', 1011, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1013, 'Authenticator', 'AddModifyGroups', 'Boolean', 'Yes,No', 'No', 'PolicyServer', 'Specify whether group authenticators are allowed to add/modify subgroups.', 1011, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1014, 'Authenticator', 'AddUsers', 'Boolean', 'Yes,No', 'No', 'PolicyServer', 'Specify whether group authenticators are allowed to add new users.', 1011, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1016, 'Authenticator', 'CopyPasteGroups', 'Boolean', 'Yes,No', 'No', 'PolicyServer', 'Specify whether group authenticators are allowed to copy and paste subgroups.', 1011, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1017, 'Authenticator', 'RemoveDevices', 'Boolean', 'Yes,No', 'No', 'PolicyServer', 'Specify whether group authenticators are allowed to remove devices.', 1011, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1018, 'Authenticator', 'RemoveGroups', 'Boolean', 'Yes,No', 'No', 'PolicyServer', 'Specify whether group authenticators are allowed to remove subgroups.', 1011, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1019, 'Authenticator', 'RemoveUsers', 'Boolean', 'Yes,No', 'No', 'PolicyServer', 'Specify whether group authenticators are allowed to remove users.', 1011, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1020, 'Authenticator', 'AddUsersToEnterprise', 'Boolean', 'Yes,No', 'No', 'PolicyServer', 'Specify whether group authenticators are allowed to add new users to the enterprise.', 1011, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1021, 'Authenticator', 'RemoveUsersFromEnterprise', 'Boolean', 'Yes,No', 'No', 'PolicyServer', 'Specify whether group authenticators are allowed to remove users from the enterprise.', 1011, 0, 1, CURRENT_TIMESTAMP )

						SET IDENTITY_INSERT Policy OFF");

			// The root 1011 is filled first with parent -1, then each child with parent 1011,
			// mirroring the PolicyParentID values in the batch above; every child uses value "No"
			// and range "Yes,No" like its Policy row.
			var fill = new PolicyUpgradeUtil(primaryDatabase);
			fill.AddPolicyRowsForNewPolicy(1011, -1, "Yes", "Yes");

			fill.AddPolicyRowsForNewPolicy(1012, 1011, "No", "Yes,No");
			fill.AddPolicyRowsForNewPolicy(1013, 1011, "No", "Yes,No");
			fill.AddPolicyRowsForNewPolicy(1014, 1011, "No", "Yes,No");
			fill.AddPolicyRowsForNewPolicy(1020, 1011, "No", "Yes,No");
			fill.AddPolicyRowsForNewPolicy(1016, 1011, "No", "Yes,No");
			fill.AddPolicyRowsForNewPolicy(1017, 1011, "No", "Yes,No");
			fill.AddPolicyRowsForNewPolicy(1018, 1011, "No", "Yes,No");
			fill.AddPolicyRowsForNewPolicy(1019, 1011, "No", "Yes,No");
			fill.AddPolicyRowsForNewPolicy(1021, 1011, "No", "Yes,No");
		}

		/// <summary>
		/// Removes all application 6 policies, but only when no enterprise has application 6 turned
		/// on.
		/// </summary>
		private void RemoveBlackberryPolicies()
		{
			// Counts EnterpriseApplications rows with ApplicationIndex 6 and TurnedOn 1; a single
			// such row anywhere leaves every policy in place.
			if (primaryDatabase.SelectValue<int>("SELECT Count(0) FROM EnterpriseApplications WHERE ApplicationIndex = 6 and TurnedOn = 1") == 0)
			{
				// Both child deletes find their rows through a subquery on Policy, so the Policy
				// delete must run last; deleting from Policy first would leave the subqueries
				// empty and the group and enterprise rows behind.
				primaryDatabase.ExecuteCommand(@"DELETE FROM GroupPolicy WHERE PolicyIndex in (Select PolicyIndex from Policy WHERE ApplicationIndex = 6);
						   DELETE FROM EnterprisePolicy WHERE PolicyIndex in (Select PolicyIndex from Policy WHERE ApplicationIndex = 6);
						   DELETE FROM Policy WHERE ApplicationIndex = 6;");
			}
		}

		/// <summary>
		/// Update all PolicyDefaultValues and PolicyRanges for node level policies that are PolicyDataType = 'Complex', except a few excluded ones
		/// Also updates enterprise and group values
		/// </summary>
		private void ModifyRangesOnNodeLevelPolicies()
		{
			// Sets default and range to 'Yes' on every Complex policy except the five listed
			// indexes. The same exclusion list appears in both queries below and must stay
			// identical in all three places, or enterprise and group rows would be changed for
			// policies whose Policy row was not.
			primaryDatabase.ExecuteCommand("Update Policy set PolicyDefaultValue = 'Yes', PolicyRange = 'Yes' WHERE PolicyDataType = 'Complex' AND PolicyIndex not in (19401,19402,5003, 5100,1420);");

			// Every enterprise row of an affected policy gets value 'Yes', range 'Yes' and a
			// freshly computed HMAC; if there are no such rows the loop does nothing.
			foreach (DataRow entRow in primaryDatabase.SelectQuery(@"SELECT ValueIndex, EnterpriseIndex, PolicyIndex, PolicyValue FROM EnterprisePolicy 
																			WHERE PolicyIndex in (SELECT PolicyIndex from Policy WHERE PolicyDataType = 'Complex' AND PolicyIndex not in (19401,19402,5003, 5100,1420)); ").Tables[0].Rows)
			{
				// For an enterprise row the enterprise index is passed both as the enterprise and
				// as the owner, since the enterprise itself owns the value.
				UpdatePolicyRow("UPDATE EnterprisePolicy SET PolicyValueHmac = @Hmac, PolicyValue = @PolicyValue, PolicyRange = @PolicyRange WHERE ValueIndex = @ValueIndex;", 
					(int)entRow["ValueIndex"], (int)entRow["EnterpriseIndex"], (int)entRow["EnterpriseIndex"], (int)entRow["PolicyIndex"], "Yes", "Yes");
			}

			// Group rows are joined to CydaNiaGroup only to get the enterprise each group belongs
			// to, which the HMAC needs along with the group index.
			foreach (DataRow groupRow in primaryDatabase.SelectQuery(@"SELECT gp.ValueIndex, gp.GroupIndex, gp.PolicyIndex, gp.PolicyValue, g.EnterpriseIndex 
																			FROM GroupPolicy gp inner join CydaNiaGroup g on gp.GroupIndex = g.GroupIndex
																			WHERE PolicyIndex in (SELECT PolicyIndex from Policy WHERE PolicyDataType = 'Complex' AND PolicyIndex not in (19401,19402,5003, 5100,1420)); ").Tables[0].Rows)
			{
				// Here the owner is the group, so the group index is passed as owner and the
				// joined enterprise index as enterprise; the SQL names the same four parameters
				// UpdatePolicyRow always supplies.
				UpdatePolicyRow("UPDATE GroupPolicy SET PolicyValueHmac = @Hmac, PolicyValue = @PolicyValue, PolicyRange = @PolicyRange WHERE ValueIndex = @ValueIndex;", 
					(int)groupRow["ValueIndex"], (int)groupRow["EnterpriseIndex"], (int)groupRow["GroupIndex"], (int)groupRow["PolicyIndex"], "Yes", "Yes");
			}
		}

		private void UpdatePolicyRow(string sql, int valueIndex, int entepriseIndex, int ownerIndex, int policyIndex, string policyValue, string policyRange)
		{
			// A new processor is created for each row; for a table with many affected rows this
			// runs once per row.
			var integrityProcessor = new PolicyIntegrityDataProcessor(primaryDatabase);
			var hmac = integrityProcessor.GetPolicyValueHmac(policyValue, policyIndex, entepriseIndex, ownerIndex);

			var parameters = new List<System.Data.Common.DbParameter>();
			parameters.Add(primaryDatabase.GetDbParameter("@Hmac", MAParameterDataType.ByteArray, hmac));
			parameters.Add(primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, valueIndex));
			parameters.Add(primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.NVarChar, policyValue));
			parameters.Add(primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.NVarChar, policyRange));

			// Value, range and HMAC change in one UPDATE, so the row never holds a new value with
			// an HMAC computed from the old one.
			primaryDatabase.ExecuteCommand(sql, parameters);
		}

		/// <summary>
		/// Drops the old per-user and per-membership password columns and then redefines three
		/// views with explicit column lists that name none of the dropped columns.
		/// </summary>
		private void DeletePasswordColumns()
		{
			primaryDatabase.ExecuteCommand(@"
						Alter TABLE CydaNiaUser Drop Column AdminPassword;
						Alter TABLE UsersGroups Drop Column OneTimePassword;
						Alter TABLE DevicesGroups Drop Column OneTimePassword;");

			primaryDatabase.ExecuteCommand("Alter VIEW DeviceGroupView AS SELECT D.DeviceIndex, D.EnterpriseIndex, G.GroupIndex, G.GroupName, G.Description AS GroupDescription, G.DEPTH AS GroupDepth, D.DeviceName, D.DeviceID, D.DeviceType, D.DeviceParentId, D.CommEncryptionKey, D.DeviceEncryptionKey, D.CanOnlyBeInOneGroup, D.CollectAttributes, D.X9Dot9DESKey, D.ServerTime, D.NotifyViaSMS, D.MobileSoftwareInstalled, D.ClientCommVersion,  D.ModTimestamp, D.LastSync FROM Device AS D INNER JOIN DevicesGroups AS DG INNER JOIN CydaNiaGroup AS G ON DG.GroupIndex = G.GroupIndex ON D.DeviceIndex = DG.DeviceIndex;");
			primaryDatabase.ExecuteCommand("Alter VIEW UserDeviceGroupView AS SELECT UG.MemberIndex, UG.UserIndex, DG.DeviceIndex, UG.GroupIndex FROM   UsersGroups AS UG INNER JOIN DevicesGroups AS DG ON UG.GroupIndex = DG.GroupIndex;");
			// UsersGroupsView was last defined by GroupManagementChanges with AdminPassword and
			// OneTimePassword; this definition keeps AllowInstall but leaves out both dropped
			// columns.
			primaryDatabase.ExecuteCommand("Alter VIEW UsersGroupsView AS SELECT MA.UserIndex, MA.EnterpriseIndex, UG.GroupIndex, MA.UserID, MA.FirstName, MA.LastName, MA.UserType, MA.CanOnlyBeInOneGroup, MA.AdminX9dot9TokenSN, MA.Freeze, MA.EmployeeID, MA.EmailAddress, MA.UserFileFolderKey, MA.ModTimestamp, UG.UserType AS GROUPUSERTYPE, UG.AllowInstall FROM   CydaNiaUser AS MA INNER JOIN UsersGroups AS UG ON MA.UserIndex = UG.UserIndex;");
		}

		/// <summary>
		/// Redefines GroupUserView to expose AllowInstall, which exists only after
		/// GroupManagementChanges has run earlier in the same block.
		/// </summary>
		private void GroupMembershipChanges()
		{
			primaryDatabase.ExecuteCommand(@"
						Alter VIEW GroupUserView AS SELECT UG.MemberIndex, UG.GroupIndex, G.GroupName, G.Description, G.DEPTH, UG.UserIndex, UG.UserType, UG.ModTimeStamp, UG.AllowInstall FROM   UsersGroups AS UG INNER JOIN CydaNiaGroup AS G ON UG.GroupIndex = G.GroupIndex
						");
		}

		/// <summary>
		/// Inserts three Boolean policies under parents 5700, 19003 and 11101, then fills their
		/// enterprise and group rows with default 'No'.
		/// </summary>
		private void AddNewPolicies()
		{
			primaryDatabase.ExecuteCommand(@"
						SET IDENTITY_INSERT Policy ON

						-- DriveArmor PrebootBypass
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 10, 5144, 'Computer', 'PrebootBypass', 'Boolean', 'Yes,No', 'No', 'Client', 'Specify if the pre-boot should be bypassed .', 5700, 0, 1, CURRENT_TIMESTAMP )

						-- Full Disk Encryption PrebootBypass
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 1, 19150, 'Login', 'PrebootBypass', 'Boolean', 'Yes,No', 'No', 'Client', 'Specify if the pre-boot should be bypassed.', 19003, 0, 1, CURRENT_TIMESTAMP )

						-- Common/Authentication/LocalLogin/User Password/AllowOfflinePasswordChange
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11118, 'User Password', 'AllowOfflinePasswordChange', 'Boolean', 'Yes,No', 'No', 'All', 'Specify if users can change their password when not connected to the PolicyServer.', 11101, 0, 1, CURRENT_TIMESTAMP )

						SET IDENTITY_INSERT Policy OFF");

			// The parent passed with each call is the PolicyParentID of the same policy in the
			// batch above, such as 11101 for 11118.
			var fill = new PolicyUpgradeUtil(primaryDatabase);
			fill.AddPolicyRowsForNewPolicy(5144, 5700, "No", "Yes,No");
			fill.AddPolicyRowsForNewPolicy(19150, 19003, "No", "Yes,No");
			fill.AddPolicyRowsForNewPolicy(11118, 11101, "No", "Yes,No");
		}


		/// <summary>
		/// Runs the three migration steps in a fixed order: user and group passwords with their
		/// history, then the group step, then the delete step, which runs after both copies.
		/// </summary>
		private void MigratePasswordData()
		{
			var migrator = new PasswordMigration(primaryDatabase, _auditLog);
			migrator.MigrateUserGroupPasswordAndPasswordHistory();
			migrator.MigrateGroupPAF();
			migrator.DeletePublicCertAndPasswordHistoryData();
		}

		/// <summary>
		/// Adds the AllowInstall membership flag and exposes it through UsersGroupsView.
		/// </summary>
		private void GroupManagementChanges()
		{
			// Adding a NOT NULL column with a default makes SQL Server fill existing rows with 0,
			// so current memberships start with AllowInstall off.
			primaryDatabase.ExecuteCommand("alter table UsersGroups add AllowInstall bit not null default 0");
			// This definition still includes AdminPassword and OneTimePassword;
			// DeletePasswordColumns later replaces it with one that drops them.
			primaryDatabase.ExecuteCommand("alter VIEW UsersGroupsView AS SELECT MA.UserIndex, MA.EnterpriseIndex, UG.GroupIndex, MA.UserID, MA.FirstName, MA.LastName, MA.UserType, MA.CanOnlyBeInOneGroup, MA.AdminPassword, MA.AdminX9dot9TokenSN, MA.Freeze, MA.EmployeeID, MA.EmailAddress, MA.UserFileFolderKey, MA.ModTimestamp, UG.OneTimePassword, UG.UserType AS GROUPUSERTYPE, UG.AllowInstall FROM CydaNiaUser AS MA INNER JOIN UsersGroups AS UG ON MA.UserIndex = UG.UserIndex");
		}

		/// <summary>
		/// Creates UserGroupPassword and PasswordHistory and only then adds the foreign keys, since
		/// the PasswordHistory key refers to a table made in the same batch.
		/// </summary>
		private void CreateNewPasswordTables()
		{
			// GroupIndex is nullable, so a password row may belong to a user with no group;
			// PasswordHistory has no primary key and can hold several rows for one PasswordIndex.
			// WITH CHECK validates existing rows, which are none at this point because both tables
			// are new.
			primaryDatabase.ExecuteCommand(@"CREATE TABLE UserGroupPassword
								(
									PasswordIndex int IDENTITY(1,1) NOT NULL,
									EnterpriseIndex int NOT NULL,
									UserIndex int NOT NULL,
									GroupIndex int NULL,
									HashedPassword nvarchar(255) NULL,
									HashedDomainPassword nvarchar(255) NULL,
									PublicCert nvarchar(4000) NULL,
									EDSecretKey varbinary(1000) NULL,
									SpecialValue varbinary(1000) NULL,
									MustChangePassword bit NOT NULL,
									PasswordType int not null,
									ModTimestamp datetime NOT NULL,
									CONSTRAINT UsersGroupPassword_PK PRIMARY KEY CLUSTERED ( PasswordIndex ASC ) 
								)


								CREATE TABLE PasswordHistory
								(
									PasswordIndex int NOT NULL,
									HashedPassword nvarchar(255) NOT NULL,
									ModTimestamp datetime NOT NULL,
								)


								ALTER TABLE UserGroupPassword  WITH CHECK ADD CONSTRAINT FK_UserGroupPassword_Enterprise FOREIGN KEY(EnterpriseIndex)
								REFERENCES Enterprise (EnterpriseIndex)

								ALTER TABLE UserGroupPassword WITH CHECK ADD CONSTRAINT FK_UserGroupPassword_CydaNiaUser FOREIGN KEY(UserIndex)
								REFERENCES CydaNiaUser (UserIndex)

								ALTER TABLE UserGroupPassword WITH CHECK ADD CONSTRAINT FK_UserGroupPassword_Group FOREIGN KEY(GroupIndex)
								REFERENCES CydaNiaGroup (GroupIndex)

								ALTER TABLE PasswordHistory  WITH CHECK ADD CONSTRAINT FK_PasswordHistory_UserGroupPassword FOREIGN KEY(PasswordIndex)
								REFERENCES UserGroupPassword (PasswordIndex)");
		}



		/// <summary>
		/// Creates application 11, links it to every group and to every enterprise above 0, and
		/// inserts the Common policy tree whose rows
		/// PropogateCommonPoliciesDownToAllEnterprisesAndGroups fills next.
		/// </summary>
		private void AddCommonPoliciesToThePolicyTable()
		{
			// IDENTITY_INSERT is turned off on Application before it is turned on for Policy, as
			// SQL Server allows it on only one table per session. The two INSERT ... SELECT
			// statements list no target columns, so their select lists must keep the column order
			// of GroupApplication and EnterpriseApplications. Enterprise 0 gets no
			// EnterpriseApplications row for application 11, while every group, with no filter,
			// gets a GroupApplication row. 11132 is the only policy here inserted with
			// PolicyMultipleValue 1.
			primaryDatabase.ExecuteCommand(@"
						-- Create the Common application
						SET IDENTITY_INSERT Application ON
						INSERT INTO Application (ApplicationIndex, ApplicationName, Description, ApplicationType, Enabled, Icon)
							VALUES (11, 'Common', 'Policies shared by all applications.', 'COMMON', 1, 0x0)
						SET IDENTITY_INSERT Application OFF

						-- Add the new Common app to all groups and enterprises
						insert into GroupApplication 
							select GroupIndex, 11 as ApplicationIndex, 1 as Enabled, getutcdate() as ModTimeStamp from CydaNiaGroup
	
						insert into EnterpriseApplications 
							select EnterpriseIndex, 11 as ApplicationIndex, 1 as Enabled, 1 as TurnedOn, getutcdate() as ModTimeStamp from Enterprise where EnterpriseIndex > 0

						-- Create all the new policies that fall under application Common

						SET IDENTITY_INSERT Policy ON
													   
						-- Common 
						-- Parent Authentication level
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11000, 'Authentication', 'Authentication', 'Complex', 'Yes,No', 'Yes', 'All', 'Specify policies that govern authentication on devices.', -1, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11100, 'Authentication', 'LocalLogin', 'Complex', 'Yes,No', 'Yes', 'All', 'Specify policies regarding Authentication local to the device only.', 11000, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11200, 'Authentication', 'NetworkLogin', 'Complex', 'Yes,No', 'Yes', 'All', 'Specify policies regarding Authentication to the device that may include the network.', 11000, 0, 1, CURRENT_TIMESTAMP )

						-- Local Login User Password policies
						INSERT INTO Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) VALUES ( 11, 11101, 'LocalLogin', 'User Password', 'Complex', 'Yes', 'Yes', 'Client', 'Security Policies for Password control.', 11100, 0, 1, CURRENT_TIMESTAMP)
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11104, 'User Password', 'AllowedCharacterTypes', 'MultipleSelect', 'Alpha,Numeric,Special', 'Alpha,Numeric,Special', 'All', 'Specify whether passwords can contain alpha, numeric, special or a combination.', 11101, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11105, 'User Password', 'CanContainUserID', 'Boolean', 'Yes,No', 'Yes', 'All', 'Specify if the user name can be contained in the password.', 11101, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11107, 'User Password', 'ChangePasswordEvery', 'Number', '1,1000000', '60', 'All', 'Specify (in days) when to force a user to change their password.', 11101, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11108, 'User Password', 'ConsecutiveCharsAllowed', 'Number', '0,255', '3', 'All', 'Specify the number of consecutive characters allowed in a password.', 11101, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11109, 'User Password', 'MinimumLength', 'Number', '0,255', '6', 'All', 'Specify the minimum length allowed for passwords.', 11101, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11110, 'User Password', 'PasswordHistoryRetention', 'Number', '0,255', '0', 'All', 'Specify the number of past passwords the user is not allowed to use.', 11101, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11111, 'User Password', 'RequireHowManyChars', 'Number', '0,255', '0', 'All', 'Specify the number of alpha characters that must be used in a password.', 11101, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11112, 'User Password', 'RequireHowManyNumbers', 'Number', '0,255', '0', 'All', 'Specify the number of numeric characters that must be used in a password.', 11101, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11113, 'User Password', 'RequireHowManySpecials', 'Number', '0,255', '0', 'All', 'Specify the number of special characters that must be used in a password.', 11101, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11114, 'User Password', 'RequireHowManyUppers', 'Number', '0,255', '0', 'All', 'Specify the number of upper case characters that must be used in a password.', 11101, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11115, 'User Password', 'RequireHowManyLowers', 'Number', '0,255', '0', 'All', 'Specify the number of lower case characters that must be used in a password.', 11101, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11117, 'User Password', 'UserNameCaseSensitive', 'Boolean', 'Yes,No', 'No', 'All', 'Specify if the user name is case sensitive.', 11101, 0, 1, CURRENT_TIMESTAMP )

						-- Self help
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11130, 'LocalLogin', 'SelfHelp', 'Complex', 'Yes,No', 'Yes', 'All', 'Specify the policies that are used for Self Help.', 11100, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11131, 'SelfHelp', 'NumberOfQuestions', 'Number', '1,6', '1', 'All', 'Specify the number of questions required to be answered correctly to authenticate the user.', 11130, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11132, 'SelfHelp', 'PersonalChallenge', 'String', '1,1024', '', 'Client', 'Specify the personal challenge question(s) used for Self Help.', 11130, 1, 1, CURRENT_TIMESTAMP )

						-- Local Login Admin Password policies
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11151, 'LocalLogin', 'Admin Password', 'Complex', 'Yes', 'Yes', 'All', 'Specify the complexity of user supplied passwords.', 11100, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11154, 'Admin Password', 'AllowedCharacterTypes', 'MultipleSelect', 'Alpha,Numeric,Special', 'Alpha,Numeric,Special', 'All', 'Specify whether passwords can contain alpha, numeric, special or a combination.', 11151, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11155, 'Admin Password', 'CanContainUserID', 'Boolean', 'Yes,No', 'Yes', 'All', 'Specify if the user name can be contained in the password.', 11151, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11158, 'Admin Password', 'ConsecutiveCharsAllowed', 'Number', '0,255', '3', 'All', 'Specify the number of consecutive characters allowed in a password.', 11151, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11159, 'Admin Password', 'MinimumLength', 'Number', '0,255', '6', 'All', 'Specify the minimum length allowed for passwords.', 11151, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11160, 'Admin Password', 'PasswordHistoryRetention', 'Number', '0,255', '0', 'All', 'Specify the number of past passwords the user is not allowed to use.', 11151, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11161, 'Admin Password', 'RequireHowManyChars', 'Number', '0,255', '0', 'All', 'Specify the number of alpha characters that must be used in a password.', 11151, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11162, 'Admin Password', 'RequireHowManyNumbers', 'Number', '0,255', '0', 'All', 'Specify the number of numeric characters that must be used in a password.', 11151, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11163, 'Admin Password', 'RequireHowManySpecials', 'Number', '0,255', '0', 'All', 'Specify the number of special characters that must be used in a password.', 11151, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11164, 'Admin Password', 'RequireHowManyUppers', 'Number', '0,255', '0', 'All', 'Specify the number of upper case characters that must be used in a password.', 11151, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11165, 'Admin Password', 'RequireHowManyLowers', 'Number', '0,255', '0', 'All', 'Specify the number of lower case characters that must be used in a password.', 11151, 0, 1, CURRENT_TIMESTAMP )


						-- Network Login / Domain auth
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11201, 'NetworkLogin', 'DomainAuthentication', 'Boolean', 'Yes,No', 'No', 'Client', 'Specify if users will be verified against an Internet Directory using LDAP.', 11200, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11203, 'NetworkLogin', 'DistinguishedName', 'String', '1,255', '', 'PolicyServer', 'Optional: Specify the distinguished name of the authentication server. If no DistinguishedName is specified, this will default to the LDAP server DefaultNamingConvention.', 11200, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11204, 'NetworkLogin', 'HostName', 'String', '1,255', '', 'PolicyServer', 'Specify the hostname. Note: the hostname can be a domain name.', 11200, 0, 1, CURRENT_TIMESTAMP )
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInherited, ModTimestamp ) values ( 11, 11205, 'NetworkLogin', 'PortNumber', 'Number', '0,65535', '0', 'PolicyServer', 'Optional: 0 = use default. Specifies the port to be used for the connection. If no port number is specified, the LDAP provider uses the default port number.', 11200, 0, 1, CURRENT_TIMESTAMP)
						INSERT INTO Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInherited, ModTimestamp ) VALUES ( 11, 11206, 'NetworkLogin', 'ServerType', 'MultipleChoice', 'ActiveDirectoryLDAP,CydaNiaLDAProxy', 'ActiveDirectoryLDAP', 'PolicyServer', 'Type of server used to authenticate client user requests.', 11200, 0, 1, CURRENT_TIMESTAMP)
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11207, 'NetworkLogin', 'DomainName', 'String', '1,255', '', 'Client', 'NetBIOS name of the domain for Single Sign On. Default is NetBIOS value used by the Policy Server.', 11200, 0, 1, CURRENT_TIMESTAMP )

						-- RememberUserBetweenLogins
						Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 11, 11300, 'Authentication', 'RememberUserBetweenLogins', 'Boolean', 'Yes,No', 'Yes', 'All', 'Remember last user name and display it in the Authentication screen.', 11000, 0, 1, CURRENT_TIMESTAMP )


						SET IDENTITY_INSERT Policy OFF");
		}

		/// <summary>
		/// Fills enterprise and group rows for each new Common policy. Structural nodes get fixed
		/// values; the others take values from the converter, which is given the older policy
		/// indexes the new policy replaces.
		/// </summary>
		private void PropogateCommonPoliciesDownToAllEnterprisesAndGroups()
		{
			// Both helpers work on primaryDatabase, so they see the Policy rows inserted by
			// AddCommonPoliciesToThePolicyTable earlier in the same run.
			var fill = new PolicyUpgradeUtil(primaryDatabase);
			var converter = new MigrationFactory(new PolicyMigrationDataAccess(primaryDatabase));

			// Nodes 11000, 11100, 11101 and 11151 take fixed values through the value-and-range
			// overload, while 11200 is derived from old index 5002.
			fill.AddPolicyRowsForNewPolicy(11000, "Yes", "Yes, No");
			fill.AddPolicyRowsForNewPolicy(11100, "Yes", "Yes, No");
			fill.AddPolicyRowsForNewPolicy(11200, converter.BooleanDefaultToNo(5002));
			fill.AddPolicyRowsForNewPolicy(11101, "Yes", "Yes");
			// Old indexes are passed in the same positional order for most of the password
			// settings, for example 19024, 5019, 4104, 90007 for MinimumLength 11109. Minimum
			// counts and lengths go through ChooseLargestNumber, and ChangePasswordEvery 11107 and
			// ConsecutiveCharsAllowed 11108 through ChooseSmallestNumber.
			fill.AddPolicyRowsForNewPolicy(11104, converter.MultipleSelectTakeSuperset(19019, 5014, 4101, 90004));
			fill.AddPolicyRowsForNewPolicy(11105, converter.BooleanDefaultToNo(19020, 5015, 4102, 90005));
			fill.AddPolicyRowsForNewPolicy(11107, converter.ChooseSmallestNumber(19022, 5017, 4124, 90010));
			fill.AddPolicyRowsForNewPolicy(11108, converter.ChooseSmallestNumber(19023, 5018, 4103, 90006));
			fill.AddPolicyRowsForNewPolicy(11109, converter.ChooseLargestNumber(19024, 5019, 4104, 90007));
			fill.AddPolicyRowsForNewPolicy(11110, converter.ChooseLargestNumber(19025, 5020, 4119, 90008));
			fill.AddPolicyRowsForNewPolicy(11111, converter.ChooseLargestNumber(19026, 5021, 4115, 90001));
			fill.AddPolicyRowsForNewPolicy(11112, converter.ChooseLargestNumber(19027, 5022, 4116, 90002));
			fill.AddPolicyRowsForNewPolicy(11113, converter.ChooseLargestNumber(19028, 5023, 4117, 90003));
			fill.AddPolicyRowsForNewPolicy(11114, converter.ChooseLargestNumber(5024, 90012));
			fill.AddPolicyRowsForNewPolicy(11115, converter.ChooseLargestNumber(5025, 90011));
			fill.AddPolicyRowsForNewPolicy(11117, converter.BooleanDefaultToNo(4005, 90106));
			fill.AddPolicyRowsForNewPolicy(11130, converter.BooleanDefaultToNo(19153, 5027, 90110));
			fill.AddPolicyRowsForNewPolicy(11131, converter.ChooseLargestNumber(19168, 5028, 90111));

			// 11132 goes through the multiple-value variant because it is the only Common policy
			// inserted with PolicyMultipleValue 1; the range passed here, "1, 1024", corresponds
			// to its PolicyRange.
			fill.AddPolicyRowsForNewMultipleValuePolicy(11132, converter.IncludeAllUniqueValues("1, 1024", 19155, 90112, 5029));
			// The admin password settings 11154 to 11165 each come from one old index in the 1501
			// to 1512 range, paired one to one in the same pattern as the user password settings.
			fill.AddPolicyRowsForNewPolicy(11151, "Yes", "Yes");
			fill.AddPolicyRowsForNewPolicy(11154, converter.MultipleSelectTakeSuperset(1501));
			fill.AddPolicyRowsForNewPolicy(11155, converter.BooleanDefaultToNo(1502));
			fill.AddPolicyRowsForNewPolicy(11158, converter.ChooseSmallestNumber(1505));
			fill.AddPolicyRowsForNewPolicy(11159, converter.ChooseLargestNumber(1506));
			fill.AddPolicyRowsForNewPolicy(11160, converter.ChooseLargestNumber(1507));
			fill.AddPolicyRowsForNewPolicy(11161, converter.ChooseLargestNumber(1508));
			fill.AddPolicyRowsForNewPolicy(11162, converter.ChooseLargestNumber(1509));
			fill.AddPolicyRowsForNewPolicy(11163, converter.ChooseLargestNumber(1510));
			fill.AddPolicyRowsForNewPolicy(11164, converter.ChooseLargestNumber(1511));
			fill.AddPolicyRowsForNewPolicy(11165, converter.ChooseLargestNumber(1512));
			fill.AddPolicyRowsForNewPolicy(11201, converter.BooleanDefaultToNo(19149, 4006, 5050));
			// The network login settings come from single old indexes 1301 to 1305, note the
			// order: DistinguishedName 1301, HostName 1302, PortNumber 1303, ServerType 1304,
			// DomainName 1305.
			fill.AddPolicyRowsForNewPolicy(11203, converter.TakeString(1301));
			fill.AddPolicyRowsForNewPolicy(11207, converter.TakeString(1305));
			fill.AddPolicyRowsForNewPolicy(11204, converter.TakeString(1302));
			fill.AddPolicyRowsForNewPolicy(11205, converter.ChooseSmallestNumber(1303));
			fill.AddPolicyRowsForNewPolicy(11206, converter.MultipleSelectTakeSuperset(1304));
			fill.AddPolicyRowsForNewPolicy(11300, converter.BooleanDefaultToNo(19015, 5013, 4004, 90009));
		}

		/// <summary>
		/// Deletes the older policies whose values were carried into the Common policies, from all
		/// three dependent tables and then from Policy, in one command.
		/// </summary>
		private void DeleteOldPoliciesThatAreNowCommon()
		{
			// Builds one comma-separated list reused in all four statements; it ends with 1500 and
			// no trailing comma, so it forms a valid IN list such as "(19019, 19020, ...,
			// 1511,1500)". Mixed spacing after commas does not matter to SQL.
			var sql = new System.Text.StringBuilder();
			sql.Append(19019.ToString() + ", ");
			sql.Append(19020.ToString() + ", ");
			sql.Append(19021.ToString() + ", ");
			sql.Append(19022.ToString() + ", ");
			sql.Append(19023.ToString() + ", ");
			sql.Append(19024.ToString() + ", ");
			sql.Append(19025.ToString() + ", ");
			sql.Append(19026.ToString() + ", ");
			sql.Append(19027.ToString() + ", ");
			sql.Append(19028.ToString() + ", ");
			sql.Append(19154.ToString() + ", ");
			sql.Append(19168.ToString() + ", ");
			sql.Append(19155.ToString() + ", ");
			sql.Append(19156.ToString() + ", ");
			sql.Append(19157.ToString() + ", ");
			sql.Append(19149.ToString() + ", ");
			sql.Append(19015.ToString() + ", ");
			sql.Append(19153.ToString() + ", ");
			sql.Append(19018.ToString() + ", ");
			sql.Append(5014.ToString() + ", ");
			sql.Append(5015.ToString() + ", ");
			sql.Append(5016.ToString() + ", ");
			sql.Append(5017.ToString() + ", ");
			sql.Append(5018.ToString() + ", ");
			sql.Append(5019.ToString() + ", ");
			sql.Append(5020.ToString() + ", ");
			sql.Append(5021.ToString() + ", ");
			sql.Append(5022.ToString() + ", ");
			sql.Append(5023.ToString() + ", ");
			sql.Append(5025.ToString() + ", ");
			sql.Append(5024.ToString() + ", ");
			sql.Append(5028.ToString() + ", ");
			sql.Append(5029.ToString() + ", ");
			sql.Append(5050.ToString() + ", ");
			sql.Append(5013.ToString() + ", ");
			sql.Append(5027.ToString() + ", ");
			sql.Append(4101.ToString() + ", ");
			sql.Append(4102.ToString() + ", ");
			sql.Append(4124.ToString() + ", ");
			sql.Append(4103.ToString() + ", ");
			sql.Append(4104.ToString() + ", ");
			sql.Append(4119.ToString() + ", ");
			sql.Append(4115.ToString() + ", ");
			sql.Append(4116.ToString() + ", ");
			sql.Append(4117.ToString() + ", ");
			sql.Append(4006.ToString() + ",");
			sql.Append(4004.ToString() + ",");
			sql.Append(4005.ToString() + ",");
			sql.Append(90004.ToString() + ", ");
			sql.Append(90005.ToString() + ", ");
			sql.Append(90010.ToString() + ", ");
			sql.Append(90006.ToString() + ", ");
			sql.Append(90007.ToString() + ", ");
			sql.Append(90008.ToString() + ", ");
			sql.Append(90001.ToString() + ", ");
			sql.Append(90002.ToString() + ", ");
			sql.Append(90003.ToString() + ", ");
			sql.Append(90011.ToString() + ", ");
			sql.Append(90012.ToString() + ", ");
			sql.Append(90009.ToString() + ",");
			sql.Append(90111.ToString() + ",");
			sql.Append(90112.ToString() + ",");
			sql.Append(90110.ToString() + ",");
			sql.Append(90000.ToString() + ",");
			sql.Append(90106.ToString() + ",");
			sql.Append(1301.ToString() + ",");
			sql.Append(1305.ToString() + ",");
			sql.Append(1302.ToString() + ",");
			sql.Append(1303.ToString() + ",");
			sql.Append(1304.ToString() + ",");
			sql.Append(1300.ToString() + ",");
			sql.Append(1501.ToString() + ",");
			sql.Append(1502.ToString() + ",");
			sql.Append(1505.ToString() + ",");
			sql.Append(1506.ToString() + ",");
			sql.Append(1507.ToString() + ",");
			sql.Append(1508.ToString() + ",");
			sql.Append(1512.ToString() + ",");
			sql.Append(1509.ToString() + ",");
			sql.Append(1510.ToString() + ",");
			sql.Append(1511.ToString() + ",");
			sql.Append(1500);
			var sb = new System.Text.StringBuilder();

			// The dependent tables are cleared before Policy so no configuration, enterprise or
			// group row is left pointing at a removed index. The four statements are joined into a
			// single string and sent as one batch.
			sb.Append("DELETE FROM EnterprisePolicyConfiguration WHERE PolicyIndex in (" + sql + ")");
			sb.Append("DELETE FROM EnterprisePolicy WHERE PolicyIndex in (" + sql + ")");
			sb.Append("DELETE FROM GroupPolicy WHERE PolicyIndex in (" + sql + ")");
			sb.Append("DELETE FROM Policy WHERE PolicyIndex in (" + sql + ")");
			primaryDatabase.ExecuteCommand(sb.ToString());
		}

		/// <summary>
		/// Runs the key repair with the ClientCommVersion.Version4Dot0Dot1 setting, the primary
		/// database, the shared audit log and a newly created AdminConnectionInfo.
		/// </summary>
		private void RepairDuplicateFileFolderKeys()
		{
			var repairer = new DuplicateUserFileFolderKeyRepair(ClientCommVersion.Version4Dot0Dot1, primaryDatabase, _auditLog, new AdminConnectionInfo());
			repairer.Repair();
		}

        /// <summary>
        /// Records the upgrade by inserting a new row, not updating one, so DatabaseVersion keeps
        /// one row per completed call to Upgrade.
        /// </summary>
        private void UpdateDatabaseVersion()
        {
            // Blocks the upgrading thread for one second before the row is written, so its
            // ModTimeStamp is taken at least a second after the last step finished.
            Thread.Sleep(1000);
            // The three-part name writes into CydaNiaDb.dbo whichever database the connection
            // defaults to, and LatestVersion is placed in the text through Version.ToString,
            // giving its dotted form.
            string sql = "INSERT INTO CydaNiaDb.dbo.DatabaseVersion (DatabaseName, DatabaseVersion, ModTimeStamp) VALUES ('CydaNiaDb','" + LatestVersion + "', GetUTCDate())";
            primaryDatabase.ExecuteCommand(sql);
        }

		/// <summary>
		/// Adds one display text to the message table in the log database.
		/// </summary>
		private void AddAuditLogMessages()
		{
			// Runs only within the first gated block, so the insert with MessageID '904012'
			// happens once per database as long as the version gate holds.
			logDatabase.ExecuteCommand(@"INSERT INTO MessageRecord (MessageID, DisplayText) VALUES ('904012', 'User Not Allowed To Register New Device')");
		}
    }
}
