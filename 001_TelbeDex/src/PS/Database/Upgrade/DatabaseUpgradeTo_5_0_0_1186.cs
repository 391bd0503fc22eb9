/*
 * Upgrades the primary database to 5.0.0.1186 by setting AllowInstallToEnterprise to 1 for users
 * whose UserType is 1 or 3. Upgrade sets the command timeout and applies the update only when the
 * stored version is older than this one. It returns LatestVersion in both cases.
 */
using System;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Diagnostics;

namespace CydaNia.PS.Database.Upgrade
{
    internal class DatabaseUpgradeTo_5_0_0_1186 : IDatabaseUpgrader
    {
        /// <summary>
        /// Upgrade returns this whether or not the update ran.
        /// </summary>
        public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_5_0_0_1186;
        private readonly IDatabaseClass _primaryDatabase;
        private readonly MonitoredProcessStatusQueue _processStatusQueue;
        private readonly Version _fromVersion;
        private readonly SerializationHelper _serializationHelper = new SerializationHelper();

        internal DatabaseUpgradeTo_5_0_0_1186(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion, AuditLog auditLog)
        {
            _primaryDatabase = primaryDatabase;
            _processStatusQueue = processStatusQueue;
            _fromVersion = fromVersion;
        }

        public Version Upgrade()
        {
            // Implement any changes that occurred in this version of the database
            _primaryDatabase.SetTimeout(5000);
            // A database already at this version or later skips the update: fromVersion 5.0.0.1100
            // runs it, while 5.0.0.1186 or 5.0.0.1200 does not.
            if (_fromVersion < DatabaseUpgradeFactory.VERSION_5_0_0_1186)
            {
                _processStatusQueue.Invoke(TraceMessage.DatabaseUpgradeVersionProcessing, DatabaseUpgradeFactory.VERSION_5_0_0_1186);
                ModifyCydaNiaUser();
            }

            return LatestVersion;
        }

        private void ModifyCydaNiaUser()
        {
            // Add an option to the CydaNiaUser
            _primaryDatabase.ExecuteCommand(
                @"UPDATE CydaNiaDb.dbo.CydaNiaUser SET AllowInstallToEnterprise = 1 WHERE UserType = 1 OR UserType = 3;");
        }
    }
}
