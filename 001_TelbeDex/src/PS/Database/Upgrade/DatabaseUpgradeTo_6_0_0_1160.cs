/*
 * Schema step to 6.0.0.1160: sets both the stored default and a stored value of the
 * IS_PASS_THROUGH_AUTH_ALLOWED policy to false in the primary database, then registers one audit
 * message in the log database.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Audit;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Diagnostics;

namespace CydaNia.PS.Database.Upgrade
{
    internal class DatabaseUpgradeTo_6_0_0_1160 : IDatabaseUpgrader
    {
        public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_6_0_0_1160;

        internal DatabaseUpgradeTo_6_0_0_1160(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion, AuditLog auditLog)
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
        /// Returns LatestVersion even when the guard skipped the work, so a caller always advances
        /// to 6.0.0.1160.
        /// </summary>
        public Version Upgrade()
        {
            _primaryDatabase.SetTimeout(5000);
            if (_fromVersion < DatabaseUpgradeFactory.VERSION_6_0_0_1160)
            {
                _processStatusQueue.Invoke(TraceMessage.UPGRADE_DATABASE_TO_PROCESS_MSG, DatabaseUpgradeFactory.VERSION_6_0_0_1160);
                UpdatePolicyValue();
                AddLogMessages();
            }

            return LatestVersion;
        }

        private void UpdatePolicyValue()
        {
            var policyUpgrader = new PolicyUpgradeUtil(_primaryDatabase);
            // false.ToString() yields "False", so that exact text is what lands in
            // PolicyDefaultValue and in the policy value written next.
            UpdatePolicyDefaultValue((int)PolicyIndex.IS_PASS_THROUGH_AUTH_ALLOWED, false.ToString());
            policyUpgrader.UpdatePolicyValue(
                1,
                default(int?),
                PolicyIndex.IS_PASS_THROUGH_AUTH_ALLOWED,
                false.ToString());
        }

        /// <summary>
        /// Touches only PolicyDefaultValue on rows whose PolicyIndex matches, and an index with no
        /// row matches nothing. Both values go in as parameters rather than text joined into the
        /// SQL.
        /// </summary>
        private void UpdatePolicyDefaultValue(int policyIndex, string policyDefaultValue)
        {
            var dbParameters = new List<DbParameter>();
            dbParameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.INTEGER, policyIndex));
            dbParameters.Add(_primaryDatabase.GetDbParameter("@PolicyDefaultValue", MAParameterDataType.STRING, policyDefaultValue));

            _primaryDatabase.ExecuteCommand(
                @"UPDATE Policy SET PolicyDefaultValue = @PolicyDefaultValue
							WHERE PolicyIndex = @PolicyIndex",
                dbParameters);
        }

        private void AddLogMessages()
        {
            UpgradeHelper.AddLogMessage(_logDatabase, AuditMessage.ID_INSTALLER_DESKTOP_SILENT_INSTALLATION);
        }
    }
}
