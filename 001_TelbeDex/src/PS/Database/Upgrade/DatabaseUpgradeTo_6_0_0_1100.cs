/*
 * Schema step to 6.0.0.1100 across both databases. In the log database it creates a RepairedRecord
 * table and widens AuditLog.AdditionalDataDisplay to nvarchar(2048). In the primary database it
 * then rewrites the allowed authentication-factor lists of two policies. The column change runs
 * under a temporary command timeout read from the registry, and the log database's previous
 * timeout is put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Win32;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Audit;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Diagnostics;
using Logging = CydaNia.Diagnostics.Logging;

namespace CydaNia.PS.Database.Upgrade
{
    internal class DatabaseUpgradeTo_6_0_0_1100 : IDatabaseUpgrader
    {
        public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_6_0_0_1100;

        internal DatabaseUpgradeTo_6_0_0_1100(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion, AuditLog auditLog)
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
        /// Steps run in this order: table creation, column widening, policy rewrite; the 5000
        /// primary timeout applies only to the policy updates, since the first two use
        /// _logDatabase.
        /// </summary>
        public Version Upgrade()
        {
            _primaryDatabase.SetTimeout(5000);
            if (_fromVersion < DatabaseUpgradeFactory.VERSION_6_0_0_1100)
            {
                _processStatusQueue.Invoke(TraceMessage.UPGRADE_DATABASE_TO_PROCESS_MSG, DatabaseUpgradeFactory.VERSION_6_0_0_1100);
                CreateRepairedRecordTable();
                ExtendAdditionalDataDisplay();
                RemoveRSAOptionFromPolicy();
            }

            return LatestVersion;
        }

        private void CreateRepairedRecordTable()
        {
            // LogIndex is an identity starting at 1 and serves as the clustered primary key;
            // besides it only Result is required, so rows may omit device, disk and both
            // timestamps.
            _logDatabase.ExecuteCommand(
                @"CREATE TABLE [dbo].[RepairedRecord]
                                        (
	                                        LogIndex int IDENTITY(1,1) NOT NULL,
                                            DeviceID nvarchar(255) NULL,
	                                        DiskID nvarchar(255) NULL,
	                                        Result nvarchar(1024) NOT NULL,
	                                        RepairedTime datetime NULL,
											ModTimestamp datetime NULL,
                                            CONSTRAINT PK_LogIndex PRIMARY KEY CLUSTERED ( LogIndex ASC ))");
        }

        private void ExtendAdditionalDataDisplay()
        {
            Logging.Debug("Extend additionall data display size");
            // Adjust the command timeout duration, which default is the same with database connection timeout value
            // Because the upgrade command might take a long time
            int timeoutBackup = _logDatabase.GetTimeout();
            // Fallback used when the registry key is missing; it lies inside the accepted 60 to
            // 86400 range.
            int timeoutInRegistry = 5000;
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\AlmeZo, Inc.\TMEEService");
            if (regKey != null)
            {
                // The default "0" and any unparsable text both leave 0 here, which the range check
                // below replaces with 5000; a stored 120 is kept as 120, while 30 or 100000
                // becomes 5000.
                int.TryParse(regKey.GetValue("LogTableUpgradeTimeout", "0").ToString(), out timeoutInRegistry);
                if (timeoutInRegistry < 60 || timeoutInRegistry > 86400) // one minute to one day
                {
                    timeoutInRegistry = 5000;
                }
                regKey.Close();
            }
            // The column is altered under this timeout, then timeoutBackup is restored so later
            // commands on _logDatabase keep their previous limit.
            _logDatabase.SetTimeout(timeoutInRegistry);
            _logDatabase.ExecuteCommand("ALTER TABLE CydaNiaLog.dbo.AuditLog ALTER Column AdditionalDataDisplay nvarchar(2048) NOT NULL");
            _logDatabase.SetTimeout(timeoutBackup);
        }

        private void RemoveRSAOptionFromPolicy()
        {
            Logging.Debug("Remove RSA option from [Authentication Methods Allowed]");
            var policyUpgradeUtil = new PolicyUpgradeUtil(_primaryDatabase);
            // Each list is built in full here, not read from the stored policy, so exactly these
            // four values are serialized and sent to both the policy and the group-policy update
            // for the preboot factor index.
            var overwritePOASelection = _serializationHelper.SerializeToXml(new List<PolicyValueEnum>
            {
                PolicyValueEnum.PASSWORD,
                PolicyValueEnum.SMARTCARD,
                PolicyValueEnum.FINGERPRINT,
                PolicyValueEnum.WINDOWS_HELLO
            });
            policyUpgradeUtil.UpdatePolicyRangeByPolicyIndex(PolicyIndex.AUTHETICATION_FACTORS_ALLOWED_FOR_PREBOOT, overwritePOASelection);
            policyUpgradeUtil.UpdateGroupPolicyRangeByPolicyIndex(PolicyIndex.AUTHETICATION_FACTORS_ALLOWED_FOR_PREBOOT, overwritePOASelection);

            // The general factor list differs from the preboot one only in its last entry,
            // WEBAUTHN in place of WINDOWS_HELLO.
            var newPOASelection = _serializationHelper.SerializeToXml(new List<PolicyValueEnum>
            {
                PolicyValueEnum.PASSWORD,
                PolicyValueEnum.SMARTCARD,
                PolicyValueEnum.FINGERPRINT,
                PolicyValueEnum.WEBAUTHN
            });
            policyUpgradeUtil.UpdatePolicyRangeByPolicyIndex(PolicyIndex.AUTHENTICATION_FACTORS_ALLOWED, newPOASelection);
            policyUpgradeUtil.UpdateGroupPolicyRangeByPolicyIndex(PolicyIndex.AUTHENTICATION_FACTORS_ALLOWED, newPOASelection);
        }
    }
}
