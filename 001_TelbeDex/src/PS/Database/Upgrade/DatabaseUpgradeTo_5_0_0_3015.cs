/*
 * Moves the primary and log databases up to version 5.0.0.3015 when the starting version is older,
 * and returns that version either way. Upgrade runs its steps in a fixed order. It first adds the
 * Active Directory sync policy definitions and re-points the existing Active Directory
 * definitions. Then it re-links every enterprise/group's policy value rows to match, and finally
 * adds audit messages, a policy server setting, an offline-password setting and a uniqueness
 * constraint. The group step reads value indexes of rows that earlier steps create or move, so the
 * order matters. All policy work goes through one PolicyUpgradeUtil bound to the primary database.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Microsoft.Win32;

using CydaNia;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.ActiveDirectory;
using CydaNia.Data.AdminTypes.Util;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Audit;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Diagnostics;
using MALocalization;

namespace CydaNia.PS.Database.Upgrade
{
	/// <summary>
	/// One step in the versioned upgrade chain: it applies only the changes that lead to 5.0.0.3015
	/// and reports that version back.
	/// </summary>
	internal class DatabaseUpgradeTo_5_0_0_3015 : IDatabaseUpgrader
	{
		/// <summary>
		/// Holds policies, groups, settings and passwords; every policy read and write here targets
		/// it.
		/// </summary>
		private readonly IDatabaseClass _primaryDatabase;
		/// <summary>
		/// Receives only the new audit message definitions.
		/// </summary>
		private readonly IDatabaseClass _logDatabase;
		/// <summary>
		/// Gets one progress message before the data work starts.
		/// </summary>
		private readonly MonitoredProcessStatusQueue _processStatusQueue;
		/// <summary>
		/// Version the database is at before this step; it decides whether any work runs.
		/// </summary>
		private readonly Version _fromVersion;

		/// <summary>
		/// Returned by Upgrade whether or not any work was done.
		/// </summary>
		public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_5_0_0_3015;

		/// <summary>
		/// Turns value lists into the XML strings stored as policy ranges and defaults, for example
		/// the two-item boolean list used for the Active Directory sync range.
		/// </summary>
		private readonly SerializationHelper _serializationHelper = new SerializationHelper();
		/// <summary>
		/// Created in the constructor on the primary database and reused by every policy step.
		/// </summary>
		private PolicyUpgradeUtil _policyUtil;


		internal DatabaseUpgradeTo_5_0_0_3015(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase,
			MonitoredProcessStatusQueue processStatusQueue, Version fromVersion, AuditLog auditLog)
		{
			_primaryDatabase = primaryDatabase;
			_logDatabase = logDatabase;
			_processStatusQueue = processStatusQueue;
			_fromVersion = fromVersion;
			_policyUtil = new PolicyUpgradeUtil(_primaryDatabase);
		}

		public Version Upgrade()
		{
			// Applied before any statement runs, so every step below uses this timeout.
			_primaryDatabase.SetTimeout(5000);

			// A database already at 5.0.0.3015 or newer skips every step but still gets
			// LatestVersion back.
			if (_fromVersion < DatabaseUpgradeFactory.VERSION_5_0_0_3015)
			{
				_processStatusQueue.Invoke(ProviderMsg.kUpgradingData, DatabaseUpgradeFactory.VERSION_5_0_0_3015);
				// Definitions come first, because RestructureGroupPolicy looks up group rows for
				// ACTIVE_DIRECTORY_SYNC, which InsertNewPolicy defines.
				InsertNewPolicy();
				RestructurePolicy();
				RestructureGroupPolicy();
				AddLogMessages();
				CreatePolicyServerSettingDataForADSyncLock();
				HidePolicy();
				AlterConstraintUniqueForUserGroupPassword();
			}
			return LatestVersion;
		}

		/// <summary>
		/// Sets PASSWORD_ALLOW_OFFLINE_PW_CHANGE to "False" (the text of false.ToString()) for each
		/// enterprise/group pair, passing a null group index through unchanged.
		/// </summary>
		private void HidePolicy()
		{
			List<Tuple<int, int?>> allGroups = UpgradeHelper.GetAllGroupsForAllEnterprises(_primaryDatabase);
			foreach (Tuple<int, int?> item in allGroups)
			{
				int enterIndex = item.Item1;
				int? groupIndex = item.Item2;

				Logging.Debug($"turn off policy Allow Offline Password Change for enterIndex={enterIndex}, groupIndex={(groupIndex.HasValue ? groupIndex.ToString() : "NULL")}");
				_policyUtil.UpdatePolicyValue(enterIndex, groupIndex, PolicyIndex.PASSWORD_ALLOW_OFFLINE_PW_CHANGE, false.ToString());
			}
		}


		/// <summary>
		/// Adds three definitions with explicit PolicyIndex values, which needs IDENTITY_INSERT on
		/// the Policy table for the duration of the inserts.
		/// </summary>
		private void InsertNewPolicy()
		{
			_primaryDatabase.ExecuteCommand(@"SET IDENTITY_INSERT Policy ON");

			// ACTIVE_DIRECTORY_SYNC is a boolean with range [true, false], default "False" and
			// ACTIVE_DIRECTORY1 as its parent. The user name and password definitions below use
			// range "255", an empty default and ACTIVE_DIRECTORY_SYNC as their parent.
			_policyUtil.InsertPolicy(PolicyIndex.ACTIVE_DIRECTORY_SYNC, "ActiveDirectorySync", CydaNiaApplication.PSCONSOLE,
				PolicyDataType.BOOLEAN, PolicyEnforcer.POLICYSERVER, _serializationHelper.SerializeToXml(new List<bool> { true, false }),
				false.ToString(), PolicyIndex.ACTIVE_DIRECTORY1, false);
			_policyUtil.InsertPolicy(PolicyIndex.ACTIVE_DIRECTORY_USERNAME, "ADUserName", CydaNiaApplication.PSCONSOLE,
				PolicyDataType.STRING, PolicyEnforcer.POLICYSERVER, "255", "", PolicyIndex.ACTIVE_DIRECTORY_SYNC, false);
			_policyUtil.InsertPolicy(PolicyIndex.ACTIVE_DIRECTORY_PASSWORD, "ADUserPassword", CydaNiaApplication.PSCONSOLE,
				PolicyDataType.STRING, PolicyEnforcer.POLICYSERVER, "255", "", PolicyIndex.ACTIVE_DIRECTORY_SYNC, false);

			// Turned back off so that later inserts into Policy get generated identity values
			// again.
			_primaryDatabase.ExecuteCommand(@"SET IDENTITY_INSERT Policy OFF");
		}
		
		/// <summary>
		/// Changes the existing Active Directory definitions to fit the new hierarchy:
		/// ACTIVE_DIRECTORY1 becomes a boolean tied to Networking, ACTIVE_DIRECTORY_DOMAIN moves
		/// under the new sync policy, and the OU, computer, user and global policies move to
		/// DomainAuthentication.
		/// </summary>
		private void RestructurePolicy()
		{
			// ACTIVE_DIRECTORY1
			_policyUtil.UpdatePolicyDefinition(PolicyIndex.ACTIVE_DIRECTORY1, (int)PolicyIndex.Networking);
			_policyUtil.UpdatePolicyDataType(PolicyIndex.ACTIVE_DIRECTORY1, PolicyDataType.BOOLEAN, PolicyEnforcer.POLICYSERVER,
				_serializationHelper.SerializeToXml(new List<bool> { true, false }), false.ToString(), false);

			// ACTIVE_DIRECTORY_DOMAIN
			_policyUtil.UpdatePolicyDefinition(PolicyIndex.ACTIVE_DIRECTORY_DOMAIN, (int)PolicyIndex.ACTIVE_DIRECTORY_SYNC);
			// Range "255" and default of an XML-serialized empty string list, so the domain value
			// becomes a list of names instead of a single string.
			_policyUtil.UpdatePolicyDataType(PolicyIndex.ACTIVE_DIRECTORY_DOMAIN, PolicyDataType.STRING, PolicyEnforcer.POLICYSERVER,
				"255", _serializationHelper.SerializeToXml(new List<string> { }), true);

			// ACTIVE_DIRECTORY_OU
			_policyUtil.UpdatePolicyDefinition(PolicyIndex.ACTIVE_DIRECTORY_OU, (int)PolicyIndex.DomainAuthentication);
			// ACTIVE_DIRECTORY_COMPUTER
			_policyUtil.UpdatePolicyDefinition(PolicyIndex.ACTIVE_DIRECTORY_COMPUTER, (int)PolicyIndex.DomainAuthentication);
			// ACTIVE_DIRECTORY_USER
			_policyUtil.UpdatePolicyDefinition(PolicyIndex.ACTIVE_DIRECTORY_USER, (int)PolicyIndex.DomainAuthentication);
			// ACTIVE_DIRECTORY_GLOBAL
			_policyUtil.UpdatePolicyDefinition(PolicyIndex.ACTIVE_DIRECTORY_GLOBAL, (int)PolicyIndex.DomainAuthentication);

			// Changes the definition's range only; the matching per-group rows are changed at the
			// end of RestructureGroupPolicy.
			_policyUtil.UpdatePolicyRangeByPolicyIndex(PolicyIndex.ACTIVE_DIRECTORY_GROUP, "512");
		}

		/// <summary>
		/// Repeats the definition changes on every enterprise/group's value rows. It chains parent
		/// value indexes as ACTIVE_DIRECTORY → ACTIVE_DIRECTORY1 → OU/computer/user/global and
		/// ACTIVE_DIRECTORY1 → ACTIVE_DIRECTORY_SYNC → domain/user name/password.
		/// </summary>
		private void RestructureGroupPolicy()
		{
			List<Tuple<int, int?>> allGroups = UpgradeHelper.GetAllGroupsForAllEnterprises(_primaryDatabase);
			// key: HostName;  value: ADHostCredentials
			Dictionary<string, ADHostCredentials> adSettingDict = CryptoApi.GetCredentialsDict();

			foreach (Tuple<int, int?> item in allGroups)
			{
				int enterIndex = item.Item1;
				int? groupIndex = item.Item2;

				Logging.Debug($"[RestructureGroupPolicy] enterIndex={enterIndex}, groupIndex={(groupIndex.HasValue? groupIndex.ToString() : "NULL")}");
				// Value indexes differ for each enterprise/group, so they are looked up inside the
				// loop and never reused across iterations.
				int adParentIndex = _policyUtil.GetPolicyValueIndex(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY);
				_policyUtil.UpdatePolicyValueParentIndex(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY1, adParentIndex);

				// Read after ACTIVE_DIRECTORY1 has been re-parented; this index becomes the parent
				// for the four rows below and for the new sync row.
				int adValueIndex = _policyUtil.GetPolicyValueIndex(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY1);
				_policyUtil.UpdatePolicyValueParentIndex(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_OU, adValueIndex);
				_policyUtil.UpdatePolicyValueParentIndex(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_COMPUTER, adValueIndex);
				_policyUtil.UpdatePolicyValueParentIndex(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_USER, adValueIndex);
				_policyUtil.UpdatePolicyValueParentIndex(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_GLOBAL, adValueIndex);

				_policyUtil.InsertGroupPolicyRowsForNewPolicy(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_SYNC, adValueIndex, 
					_serializationHelper.SerializeToXml(new List<bool> { true, false }), false.ToString());
				// Only valid after the insert above, since it reads the sync row just created for
				// this group.
				int adSyncValueIndex = _policyUtil.GetPolicyValueIndex(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_SYNC);
				_policyUtil.UpdatePolicyValueParentIndex(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_DOMAIN, adSyncValueIndex);

				_policyUtil.InsertGroupPolicyRowsForNewPolicy(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_USERNAME, adSyncValueIndex, "255", "");
				_policyUtil.InsertGroupPolicyRowsForNewPolicy(enterIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_PASSWORD, adSyncValueIndex, "255", "");

				// Runs per group after the domain row has been re-parented; an error there is
				// logged and does not stop the loop.
				ChangeDNTypeToMultipleString(enterIndex, groupIndex, adSettingDict);
			}

			// Applies the same "512" range that RestructurePolicy set on the definition to every
			// group's row.
			_policyUtil.UpdateGroupPolicyRangeByPolicyIndex(PolicyIndex.ACTIVE_DIRECTORY_GROUP, "512");
		}

		/// <summary>
		/// Adds two audit message definitions to the log database, not to the primary one.
		/// </summary>
		private void AddLogMessages()
		{
			UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.ADUser_Upgrade_5_0_0_3015);
			UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.ADComputer_Upgrade_5_0_0_3015);
		}

		/// <summary>
		/// Converts the group's single ACTIVE_DIRECTORY_DOMAIN string into an XML string list. For
		/// example, "DC=a,DC=b" becomes a one-item list, while null or "" becomes an empty list. If
		/// the group has no such row, it only logs. Any exception is logged and swallowed, so the
		/// calling loop goes on with the next group. The adSettingDict argument is not read here.
		/// </summary>
		private void ChangeDNTypeToMultipleString(int enterpriseIndex, int? groupIndex, Dictionary<string, ADHostCredentials> adSettingDict)
		{
			try
			{
				DataSet ds = _policyUtil.GetPolicyValue(enterpriseIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_DOMAIN);
				if (Util.NotEmpty(ds))
				{
					// Only the first row of the first table is used. "as string" turns a DBNull
					// value into null, which falls into the empty-list branch.
					string distinguishedName = ds.Tables[0].Rows[0]["PolicyValue"] as string;
					Logging.Debug($"[ChangeDNTypeToMultipleString] enterpriseIndex={enterpriseIndex}, groupIndex={groupIndex}, " +
						$"distinguished name={distinguishedName}");
					if (!string.IsNullOrEmpty(distinguishedName))
					{
						_policyUtil.UpdatePolicyValue(enterpriseIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_DOMAIN,
							_serializationHelper.SerializeToXml(new List<string> { distinguishedName }));
					} else
					{
						_policyUtil.UpdatePolicyValue(enterpriseIndex, groupIndex, PolicyIndex.ACTIVE_DIRECTORY_DOMAIN,
							_serializationHelper.SerializeToXml(new List<string> { }));
					}
				}
				else
				{
					Logging.Debug($"[ChangeDNTypeToMultipleString] enterpriseIndex={enterpriseIndex}, groupIndex={groupIndex}, " +
						$"distinguished name=NULL");
				}
			}
			catch (Exception ex)
			{
				Logging.Post(TraceCategory.ServerAdmin, ActivityLogLevel.Error, ProviderMsg.kGeneric, ex.ToString());
			}
		}

		/// <summary>
		/// Inserts one ADSyncLock row for PolicyServerIndex 14 with value 'false' and range
		/// 'true,false'. The timestamp comes from the database server's GetUTCDate.
		/// </summary>
		private void CreatePolicyServerSettingDataForADSyncLock()
		{
			string insertSql = @"INSERT INTO PolicyServerSettings (PolicyServerIndex, ParameterName, ParameterDescription, ParameterType, ParameterRange,
                                                     ParameterValue, ModTimestamp) VALUES (14, 'ADSyncLock', 'The lock of AD Sync to switch AD sync running status, default setting : false',
                                                     'Boolean', 'true,false', 'false', GetUTCDate())";
			_primaryDatabase.ExecuteCommand(insertSql);
		}

		/// <summary> Before modifying, purge duplicate records.</summary>
		private void AlterConstraintUniqueForUserGroupPassword()
		{
			// The constraint is attempted only if the purge reports success; otherwise it is
			// skipped, and only the purge's own logging records why.
			bool purgeSuccess = PurgeDuplicateDataOfUserGroupPassword();

			if (purgeSuccess)
			{
				// A failure to add the constraint is logged and not rethrown, so Upgrade still
				// returns LatestVersion.
				try {
					string alterSql = @"ALTER TABLE UserGroupPassword ADD CONSTRAINT uc_UserGroupPassword UNIQUE (EnterpriseIndex, UserIndex, GroupIndex)";
					_primaryDatabase.ExecuteCommand(alterSql);
				}
				catch (Exception ex)
				{
					Logging.Post(TraceCategory.ServerAdmin, ActivityLogLevel.Error, ProviderMsg.kGeneric, ex.ToString());
				}
			}
		}
		
		/// <summary>
		/// Finds each (EnterpriseIndex, UserIndex, GroupIndex) combination that has more than one
		/// row. For each one, it deletes the USER_PASSWORD rows whose hashed password and hashed
		/// domain password are both null. It returns true when no duplicates exist or when every
		/// combination lost at least one row. It returns false on the first combination with
		/// nothing deleted, or on any exception.
		/// </summary>
		private bool PurgeDuplicateDataOfUserGroupPassword()
		{
			bool isSucceed = true;
			try
			{
				string selectDuplicateSql = @"SELECT * FROM (SELECT EnterpriseIndex, UserIndex, GroupIndex, Count (EnterpriseIndex) AS DataCount FROM UserGroupPassword
                                             GROUP BY EnterpriseIndex, UserIndex, GroupIndex) AS GP WHERE GP.DataCount > 1";
				DataSet ds = _primaryDatabase.SelectQuery(selectDuplicateSql);
				if (Util.NotEmpty(ds))
				{
					Logging.Debug($"[PurgeDuplicateDataOfUserGroupPassword] duplicate data is found.");
					foreach (DataRow row in ds.Tables[0].Rows)
					{
						// Direct casts: a DBNull in these columns throws, and the catch below
						// turns that into a false result.
						int enterIndex = (int)row["EnterpriseIndex"];
						int userIndex = (int)row["UserIndex"];
						// A DBNull group index becomes null, which selects the "is null" filter
						// below.
						int? groupIndex = Util.IsNotDBNull(row["GroupIndex"]) ? (int?)row["GroupIndex"] : null;
						// Build query strings
						string deleteSql = $@"DELETE FROM UserGroupPassword WHERE EnterpriseIndex = @EnterpriseIndex AND UserIndex = @UserIndex AND HashedPassword is null
                                            AND HashedDomainPassword is null AND PasswordType = @PasswordType ";
						// SQL never matches "= NULL", so a null group needs "GroupIndex is null"
						// and no @GroupIndex parameter.
						if (groupIndex.HasValue)
						{
							deleteSql += $"AND GroupIndex = @GroupIndex";
						}
						else
						{
							deleteSql += $"AND GroupIndex is null";
						}
						List<System.Data.Common.DbParameter> dbParameters = new List<System.Data.Common.DbParameter>();
						dbParameters.Add(_primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Integer, enterIndex));
						dbParameters.Add(_primaryDatabase.GetDbParameter("@UserIndex", MAParameterDataType.Integer, userIndex));
						dbParameters.Add(_primaryDatabase.GetDbParameter("@PasswordType", MAParameterDataType.Integer, (int)UserGroupPasswordType.USER_PASSWORD));
						if (groupIndex.HasValue)
						{
							dbParameters.Add(_primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Integer, groupIndex));
						}
						int exeResult = _primaryDatabase.ExecuteCommand(deleteSql, dbParameters);
						Logging.Debug("exeResult = " + exeResult);
						// Overwritten for each duplicate set, so the result reflects only the last
						// set processed. One set with zero deletions stops the loop at once.
						isSucceed = exeResult >= 1;
						if (!isSucceed)
						{ 
							Logging.Debug($"[PurgeDuplicateDataOfUserGroupPassword] purge duplicate data failed. "+
								$"EnterpriseIndex = {enterIndex}, UserIndex = {userIndex}, GroupIndex = {groupIndex}");
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				isSucceed = false;
				Logging.Post(TraceCategory.ServerAdmin, ActivityLogLevel.Error, ProviderMsg.kGeneric, ex.ToString());
			}
			return isSucceed;
		}
	}
}
