/*
 * Schema step to 6.0.0.1078: registers three audit messages in the log database, then adds an
 * EncryptionType column and a uniqueness rule on DiskID to the Disk table in the primary database.
 */
using System;
using System.Data.Common;

using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Audit;
using CydaNia.Data.ClientTypes.Communications;

namespace CydaNia.PS.Database.Upgrade
{
    internal class DatabaseUpgradeTo_6_0_0_1078 : IDatabaseUpgrader
    {
        public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_6_0_0_1078;

        internal DatabaseUpgradeTo_6_0_0_1078(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion, AuditLog auditLog)
        {
            _primaryDatabase = primaryDatabase;
            _logDatabase = logDatabase;
            _processStatusQueue = processStatusQueue;
            _fromVersion = fromVersion;
        }

        readonly IDatabaseClass _primaryDatabase;
        readonly IDatabaseClass _logDatabase;
        readonly MonitoredProcessStatusQueue _processStatusQueue;
        readonly Version _fromVersion;
        private readonly SerializationHelper _serializationHelper = new SerializationHelper();

        /// <summary>
        /// Returns LatestVersion whether or not any work ran; the guard turns the step into a no-op
        /// when fromVersion is already at or past 6.0.0.1078, a case in which the factory does not
        /// select it.
        /// </summary>
        public Version Upgrade()
        {
            // Only the primary database's timeout is set here; the audit messages go through
            // _logDatabase with whatever timeout it already has.
            _primaryDatabase.SetTimeout(5000);
            if (_fromVersion < DatabaseUpgradeFactory.VERSION_6_0_0_1078)
            {
                _processStatusQueue.Invoke(Diagnostics.TraceMessage.UPGRADE_DATABASE_TO_PROCESS_MSG, DatabaseUpgradeFactory.VERSION_6_0_0_1078);
                AddLogMessages();
                ModifyTable();
            }

            return LatestVersion;
        }

        private void AddLogMessages()
        {
            UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.ID_DISK_ENCRYPTION_FAILED);
            UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.ID_DISK_REPAIR_FAILED);
            UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.ID_PREBOOT_STATEFILE_ERROR);
        }

        private void ModifyTable()
        {
            _primaryDatabase.ExecuteCommand("alter table CydaNiaDB.dbo.Disk add EncryptionType int NULL");
            // WITH CHECK makes SQL Server validate existing rows, so this ALTER fails if Disk
            // already holds two rows with the same DiskID.
            _primaryDatabase.ExecuteCommand("alter table CydaNiaDB.dbo.Disk WITH CHECK ADD CONSTRAINT UniqueDiskId UNIQUE (DiskID)");
        }
    }
}
