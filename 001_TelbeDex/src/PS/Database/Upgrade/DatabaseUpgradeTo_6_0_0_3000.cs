/*
 * Schema step to 6.0.0.3000, the factory's CURRENT_VERSION: it sets the PolicyDefaultValue of the
 * SELECTED_TPM_VERSION_FOR_MICROSOFT_BITLOCKER policy to TPM_128_OR_ABOVE and adds no audit
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Diagnostics;

namespace CydaNia.PS.Database.Upgrade
{
    internal class DatabaseUpgradeTo_6_0_0_3000 : IDatabaseUpgrader
    {
        public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_6_0_0_3000;

        internal DatabaseUpgradeTo_6_0_0_3000(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion, AuditLog auditLog)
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

        /// <summary>
        /// Returns 6.0.0.3000 in every case, after which the factory hands back the
        /// NullDatabaseUpgrader.
        /// </summary>
        public Version Upgrade()
        {
            _primaryDatabase.SetTimeout(5000);
            if (_fromVersion < DatabaseUpgradeFactory.VERSION_6_0_0_3000)
            {
                _processStatusQueue.Invoke(TraceMessage.UPGRADE_DATABASE_TO_PROCESS_MSG, DatabaseUpgradeFactory.VERSION_6_0_0_3000);
                // The enum is cast to int before ToString, so the stored default is its numeric
                // value as text rather than the member name.
                UpdatePolicyDefaultValue((int)PolicyIndex.SELECTED_TPM_VERSION_FOR_MICROSOFT_BITLOCKER,
                    ((int)PolicyValueEnum.TPM_128_OR_ABOVE).ToString());
            }

            return LatestVersion;
        }

        /// <summary>
        /// Only PolicyDefaultValue changes, unlike the 6.0.0.1160 step, which also rewrites the
        /// policy value through PolicyUpgradeUtil; both values are passed as parameters.
        /// </summary>
        private void UpdatePolicyDefaultValue(int policyIndex, string policyDefaultValue)
        {
            var dbParameters = new List<DbParameter>();
            dbParameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.INTEGER, policyIndex));
            dbParameters.Add(_primaryDatabase.GetDbParameter("@PolicyDefaultValue", MAParameterDataType.STRING, policyDefaultValue));

            _primaryDatabase.ExecuteCommand(
                @"UPDATE Policy SET PolicyDefaultValue = @PolicyDefaultValue WHERE PolicyIndex = @PolicyIndex",
                dbParameters);
        }
    }
}
