/*
 * Moves the database to 5.0.0.5000 when the starting version is older. It adds the
 * ALLOW_END_USER_TO_CHANGE_WIFI policy definition under POLICIES with default "True". It then
 * gives each enterprise/group a value row for it, parented to that group's POLICIES row. The
 * definition is inserted before the group rows. The group step also sets the
 * ACTIVE_DIRECTORY_GROUP group range to "512" again.
 */
using System;
using System.Collections.Generic;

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
	/// Upgrader that applies only the 5.0.0.5000 changes and always reports that version.
	/// </summary>
	internal class DatabaseUpgradeTo_5_0_0_5000 : IDatabaseUpgrader
	{
		private readonly IDatabaseClass _primaryDatabase;
		private readonly IDatabaseClass _logDatabase;
		private readonly MonitoredProcessStatusQueue _processStatusQueue;
		private readonly Version _fromVersion;

		public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_5_0_0_5000;

		private readonly SerializationHelper _serializationHelper = new SerializationHelper();
		private PolicyUpgradeUtil _policyUtil;


		internal DatabaseUpgradeTo_5_0_0_5000(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase,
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
			_primaryDatabase.SetTimeout(5000);

			// Older databases get the changes; newer ones just get LatestVersion back.
			if (_fromVersion < DatabaseUpgradeFactory.VERSION_5_0_0_5000)
			{
				_processStatusQueue.Invoke(ProviderMsg.kUpgradingData, DatabaseUpgradeFactory.VERSION_5_0_0_5000);
				InsertNewPolicy();
				CreateNewPolicyForExistingGroup();
			}
			return LatestVersion;
		}

		private void InsertNewPolicy()
		{
			// IDENTITY_INSERT lets the new definition keep its fixed PolicyIndex, and it is
			// switched off again right after.
			_primaryDatabase.ExecuteCommand(@"SET IDENTITY_INSERT Policy ON");

			// Stored as INTEGER with range [true, false] in XML and default "True", parented under
			// POLICIES.
			_policyUtil.InsertPolicy(PolicyIndex.ALLOW_END_USER_TO_CHANGE_WIFI, "AllowUserToChangeWiFi", CydaNiaApplication.MANAGER,
				PolicyDataType.INTEGER, PolicyEnforcer.MANAGER, _serializationHelper.SerializeToXml(new List<bool> { true, false }),
				true.ToString(), PolicyIndex.POLICIES, false);

			_primaryDatabase.ExecuteCommand(@"SET IDENTITY_INSERT Policy OFF");
		}

		/// <summary>
		/// For each enterprise/group pair, it looks up that pair's POLICIES value index and adds
		/// the Wi-Fi policy row beneath it with the same range and default as the definition.
		/// </summary>
		private void CreateNewPolicyForExistingGroup()
		{
			List<Tuple<int, int?>> allGroups = UpgradeHelper.GetAllGroupsForAllEnterprises(_primaryDatabase);

			foreach (Tuple<int, int?> item in allGroups)
			{
				int enterIndex = item.Item1;
				int? groupIndex = item.Item2;

				Logging.Debug($"[CreateNewPolicyForExistingGroup] enterIndex={enterIndex}, groupIndex={(groupIndex.HasValue ? groupIndex.ToString() : "NULL")}");
				int policiesValueIndex = _policyUtil.GetPolicyValueIndex(enterIndex, groupIndex, PolicyIndex.POLICIES);
				_policyUtil.InsertGroupPolicyRowsForNewPolicy(enterIndex, groupIndex, PolicyIndex.ALLOW_END_USER_TO_CHANGE_WIFI, policiesValueIndex,
					_serializationHelper.SerializeToXml(new List<bool> { true, false }), true.ToString());
			}
			// Applies the "512" range to every group's ACTIVE_DIRECTORY_GROUP row, the same value
			// the 5.0.0.3015 step writes.
			_policyUtil.UpdateGroupPolicyRangeByPolicyIndex(PolicyIndex.ACTIVE_DIRECTORY_GROUP, "512");
		}

	}
}
