/*
 * Upgrades the primary database to 5.0.0.1271 by resetting the default value of policy 4302 to an
 * XML-serialized empty list of strings. The change runs only when fromVersion is older than
 * 5.0.0.1271, and Upgrade returns LatestVersion whether or not it ran.
 */
using System;
using System.Collections.Generic;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Diagnostics;

namespace CydaNia.PS.Database.Upgrade
{
	internal class DatabaseUpgradeTo_5_0_0_1271 : IDatabaseUpgrader
	{
		public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_5_0_0_1271;
		private readonly IDatabaseClass _primaryDatabase;
		private readonly MonitoredProcessStatusQueue _processStatusQueue;
		private readonly Version _fromVersion;
		private readonly SerializationHelper _serializationHelper = new SerializationHelper();

		internal DatabaseUpgradeTo_5_0_0_1271(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, 
            Version fromVersion, AuditLog auditLog)
		{
			_primaryDatabase = primaryDatabase;
			_processStatusQueue = processStatusQueue;
			_fromVersion = fromVersion;
		}

		public Version Upgrade()
		{
			// Implement any changes that occurred in this version of the database
			_primaryDatabase.SetTimeout(5000);
			// Versions at or above 5.0.0.1271 skip the change, so calling this again on an
			// upgraded database only sets the timeout.
			if (_fromVersion < DatabaseUpgradeFactory.VERSION_5_0_0_1271)
			{
				_processStatusQueue.Invoke(TraceMessage.DatabaseUpgradeVersionProcessing, DatabaseUpgradeFactory.VERSION_5_0_0_1271);
				PolicyValueChanges();
			}

			return LatestVersion;
		}

		private void PolicyValueChanges()
		{
			// An empty List<string> serialized by SerializationHelper becomes the stored default,
			// so the policy starts with no entries.
			var licenseCodes = _serializationHelper.SerializeToXml(new List<string>());
			UpdatePolicyDefaultValue(4302, licenseCodes);
		}

		/// <summary>
		/// Binds the index and the value as typed parameters rather than putting them into the SQL
		/// text; if no row has that PolicyIndex, the UPDATE changes nothing.
		/// </summary>
		private void UpdatePolicyDefaultValue(int policyIndex, string policyDefaultValue)
		{
			var parameters = new List<System.Data.Common.DbParameter>();
			parameters.Add(_primaryDatabase.GetDbParameter(
                "@PolicyIndex", MAParameterDataType.Int, policyIndex));

			parameters.Add(_primaryDatabase.GetDbParameter(
                "@PolicyDefaultValue", MAParameterDataType.NVarChar, policyDefaultValue));

			_primaryDatabase.ExecuteCommand(
				"UPDATE Policy SET PolicyDefaultValue = @PolicyDefaultValue\r\n\t\t\t\t\t\t\tWHERE PolicyIndex = @PolicyIndex",
				parameters);
		}
	}
}
