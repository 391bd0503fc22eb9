/*
 * Moves the database to 5.0.0.6001 when the starting version is older, by adding three audit
 * message definitions to the log database. The primary database only gets its timeout set; it
 * receives no data changes.
 */
using System;

using CydaNia;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.ClientTypes.Audit;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Diagnostics;
using MALocalization;

namespace CydaNia.PS.Database.Upgrade
{
	internal class DatabaseUpgradeTo_5_0_0_6001 : IDatabaseUpgrader
	{
		private readonly IDatabaseClass _primaryDatabase;
		private readonly IDatabaseClass _logDatabase;
		private readonly MonitoredProcessStatusQueue _processStatusQueue;
		private readonly Version _fromVersion;

		public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_5_0_0_6001;

		private readonly SerializationHelper _serializationHelper = new SerializationHelper();


		internal DatabaseUpgradeTo_5_0_0_6001(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase,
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

			// The messages are added only for older databases; LatestVersion is returned in every
			// case.
			if (_fromVersion < DatabaseUpgradeFactory.VERSION_5_0_0_6001)
			{
				_processStatusQueue.Invoke(ProviderMsg.kUpgradingData, DatabaseUpgradeFactory.VERSION_5_0_0_6001);
				AddLogMessages();
			}
			return LatestVersion;
		}

		/// <summary>
		/// Adds three audit message definitions to the log database.
		/// </summary>
		private void AddLogMessages()
		{
			UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.MA10_Coexist_with_Bitlocker);
			UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.MA10_Coexist_with_Bitlocker_Removed);
			UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.MA10_Coexist_with_Bitlocker_Excluded_Windows7);
		}
	}
}
