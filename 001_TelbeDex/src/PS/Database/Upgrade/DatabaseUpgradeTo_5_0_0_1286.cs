/*
 * Upgrades the primary database to 5.0.0.1286 by adding nullable columns: PrLicenseProfile and
 * PrState to Enterprise, and NetBIOSName to CydaNiaUser. Upgrade makes the Enterprise change first
 * and the CydaNiaUser change second, only when fromVersion is older than 5.0.0.1286, and returns
 * LatestVersion in every case. Each change logs a failure as a general install error and then
 * rethrows it, which stops the upgrade; if the Enterprise change fails, the CydaNiaUser change
 * never runs.
 */
using System;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Diagnostics;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Communications;

namespace CydaNia.PS.Database.Upgrade
{
	internal class DatabaseUpgradeTo_5_0_0_1286 : IDatabaseUpgrader
	{
		public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_5_0_0_1286;
		private readonly IDatabaseClass _primaryDatabase;
		private readonly MonitoredProcessStatusQueue _processStatusQueue;
		private readonly Version _fromVersion;
		private readonly SerializationHelper _serializationHelper = new SerializationHelper();

		internal DatabaseUpgradeTo_5_0_0_1286(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion, AuditLog auditLog)
		{
			_primaryDatabase = primaryDatabase;
			_processStatusQueue = processStatusQueue;
			_fromVersion = fromVersion;
		}

		public Version Upgrade()
		{
			// Implement any changes that occurred in this version of the database
			_primaryDatabase.SetTimeout(5000);
			if (_fromVersion < DatabaseUpgradeFactory.VERSION_5_0_0_1286)
			{
				_processStatusQueue.Invoke(TraceMessage.DatabaseUpgradeVersionProcessing, DatabaseUpgradeFactory.VERSION_5_0_0_1286);
				AlterEnterpriseTable();
				AlterCydaNiaUserTable();
			}

			return LatestVersion;
		}

		private void AlterEnterpriseTable()
		{
			// Add license profile and state fields to Enterprise
			try
			{
				// Both ALTER statements go in one command, and because the new columns allow NULL,
				// existing Enterprise rows need no values.
				_primaryDatabase.ExecuteCommand(
					"ALTER TABLE CydaNiaDB.dbo.Enterprise ADD PrLicenseProfile varchar(1024) NULL;\r\n                                  ALTER TABLE CydaNiaDB.dbo.Enterprise ADD PrState int NULL");
			}
			catch (Exception exception)
			{
				Logging.Post(TraceCategory.Error,
					ActivityLogLevel.Error,
					TraceMessage.AdminInstallProcess_GeneralError,
					exception.ToString());

				// Rethrowing keeps the original stack trace and passes the failure up after it has
				// been logged.
				throw;
			}
		}

		private void AlterCydaNiaUserTable()
		{
			// Add NetBIOS name to CydaNiaUser
			try
			{
				_primaryDatabase.ExecuteCommand(
								@"ALTER TABLE CydaNiaDB.dbo.CydaNiaUser ADD NetBIOSName varchar(255) NULL");
			}
			catch (Exception exception)
			{
				Logging.Post(TraceCategory.Error,
					ActivityLogLevel.Error,
					TraceMessage.AdminInstallProcess_GeneralError,
					exception.ToString());

				throw;
			}
		}
	}
}
