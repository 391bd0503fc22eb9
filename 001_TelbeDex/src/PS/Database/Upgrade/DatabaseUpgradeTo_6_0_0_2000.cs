/*
 * Moves the database to 6.0.0.2000 when the starting version is older, by deleting three policies:
 * NTP_SERVERS_1, NTP_SERVERS_2 and MIN_TIME_ACCURACY_IN_SECONDS. RemovePolicies builds one SQL
 * batch that removes the per-group rows first and then the definitions.
 */
using System;
using System.Collections.Generic;

using CydaNia;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.AdminTypes;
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
	internal class DatabaseUpgradeTo_6_0_0_2000 : IDatabaseUpgrader
	{
		private readonly IDatabaseClass _primaryDatabase;
		private readonly IDatabaseClass _logDatabase;
		private readonly MonitoredProcessStatusQueue _processStatusQueue;
		private readonly Version _fromVersion;

		public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_6_0_0_2000;

		private readonly SerializationHelper _serializationHelper = new SerializationHelper();

		internal DatabaseUpgradeTo_6_0_0_2000(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase,
			MonitoredProcessStatusQueue processStatusQueue, Version fromVersion, AuditLog auditLog)
		{
			_primaryDatabase = primaryDatabase;
			_logDatabase = logDatabase;
			_processStatusQueue = processStatusQueue;
			_fromVersion = fromVersion;
		}

		public Version Upgrade()
		{
			_primaryDatabase.SetTimeout(5000);

			// Only older databases lose the policies; LatestVersion is returned either way.
			if (_fromVersion < DatabaseUpgradeFactory.VERSION_6_0_0_2000)
			{
				_processStatusQueue.Invoke(ProviderMsg.kUpgradingData, DatabaseUpgradeFactory.VERSION_6_0_0_2000);
				RemovePolicyServerPolicy();
			}
			return LatestVersion;
		}

		private void RemovePolicyServerPolicy()
		{
			var listOfPolicies = new List<PolicyIndex>();
			listOfPolicies.Add(PolicyIndex.NTP_SERVERS_1);
			listOfPolicies.Add(PolicyIndex.NTP_SERVERS_2);
			listOfPolicies.Add(PolicyIndex.MIN_TIME_ACCURACY_IN_SECONDS);
			RemovePolicies(listOfPolicies);
		}

		/// <summary>
		/// Builds a comma-separated list of the policy indexes and deletes matching GroupPolicy
		/// rows, then matching Policy rows, in one command. Only integer enum values go into the
		/// text.
		/// </summary>
		private void RemovePolicies(List<PolicyIndex> policyList)
		{
			// An empty list would produce "IN ()", which is not valid SQL, so the method returns
			// without touching the database.
			if (policyList.Count == 0)
				return;
			string policyIds = "";
			for (int i = 0; i < policyList.Count; i++)
			{
				int id = (int)policyList[i];
				policyIds = policyIds + id.ToString();
				// The separator goes between items only. For example, indexes 7, 8 and 9 give "7,
				// 8, 9", with no trailing comma.
				if (i != policyList.Count - 1)
					policyIds = policyIds + ", ";
			}
			// GroupPolicy rows are deleted before the Policy rows they refer to, so the
			// definitions are removed last.
			String sqlCommand = @"SET IDENTITY_INSERT Policy OFF;
								DELETE FROM GroupPolicy WHERE PolicyIndex in (" + policyIds + @");
								DELETE FROM Policy WHERE PolicyIndex in (" + policyIds + ");";
			_primaryDatabase.ExecuteCommand(sqlCommand);
		}
	}

}
