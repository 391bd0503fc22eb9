/*
 * Rewrites the stored values of four policies in the GroupPolicy table as part of bringing the
 * database to VERSION_3_1_3_12906. Upgrade does the work only when the starting version is older.
 * PolicyValueChanges then reads each matching row, drops empty entries from its XML-serialized
 * string list, and recomputes the value's HMAC through PolicyIntegrityDataProcessor.
 * UpdatePolicyValueAndHmac writes the value and HMAC back by ValueIndex. All reads and writes go
 * through the primary database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.DataProcessor.Policy;
using CydaNia.Data.DataProcessor;
using CydaNia.Diagnostics;
using CydaNia.Data.ClientTypes.Policy;
using System.Data.Common;

namespace CydaNia.PS.Database.Upgrade._3_1_3
{
    class DatabaseUpgradeTo_3_1_3_12906 : IDatabaseUpgrader
    {
        private readonly IDatabaseClass _primaryDatabase;
        private readonly IDatabaseClass _logDatabase;
        private readonly MonitoredProcessStatusQueue _processStatusQueue;
        private readonly Version _fromVersion;
        private readonly AuditLog _auditLog;
        private readonly SerializationHelper _serializationHelper = new SerializationHelper();

        /// <summary>
        /// Upgrade returns this on every path, so its result is this version even when no rows were
        /// changed.
        /// </summary>
        public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_3_1_3_12906;

        internal DatabaseUpgradeTo_3_1_3_12906(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion, AuditLog auditLog)
        {
            _primaryDatabase = primaryDatabase;
            _logDatabase = logDatabase;
            _processStatusQueue = processStatusQueue;
            _fromVersion = fromVersion;
            _auditLog = auditLog;
        }

        public Version Upgrade()
        {
            // Both connections get a timeout of 5000 before anything else, even when the version
            // check below skips the policy changes.
            _primaryDatabase.SetTimeout(5000);
            _logDatabase.SetTimeout(5000);

            // A database already at or past this version is left unchanged, and Upgrade still
            // returns LatestVersion.
            if (_fromVersion < DatabaseUpgradeFactory.VERSION_3_1_3_12906)
            {
                _processStatusQueue.Invoke(TraceMessage.UpgradingDatabaseToVersion, DatabaseUpgradeFactory.VERSION_3_1_3_12906);
                Logging.Debug("Change Policy Value for If Found Policy and Support Info Policy");
                PolicyValueChanges();
            }

            return LatestVersion;
        }

        private void PolicyValueChanges()
        {
            // Only rows of these four policy indexes are read, with every column, including the
            // EnterpriseIndex and GroupIndex needed for the HMAC.
            DataSet oGroupPolicyValues = _primaryDatabase.SelectQuery("SELECT *\r\n                                FROM GroupPolicy\r\n                                Where PolicyIndex = 19016 OR\r\n                                      PolicyIndex = 5409 OR\r\n                                      PolicyIndex = 19009 OR\r\n                                      PolicyIndex = 5405");

            if (!CydaNia.Data.AdminTypes.Util.Util.IsEmpty(oGroupPolicyValues))
            {
                PolicyIntegrityDataProcessor policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(_primaryDatabase);
                int enterpriseIndex = -1;
                int valueIndex = -1;
                // Nullable because a GroupPolicy row may have no GroupIndex; a DBNull there
                // reaches the HMAC computation as null.
                int? groupIndex = -1;
                int policyIndex = -1;
                string policyValue = string.Empty;
                string finalValue = string.Empty;
                byte[] policyValueHmac = null;

                foreach (DataRow row in oGroupPolicyValues.Tables[0].Rows)
                {
                    policyIndex = (int)row["PolicyIndex"];
                    valueIndex = (int)row["ValueIndex"];

                    Logging.Debug("change policy value for policy index=" + policyIndex + ", value index=" + valueIndex);

                    // A DBNull PolicyValue becomes an empty string here, and the check below
                    // leaves such rows untouched.
                    policyValue = row["PolicyValue"].ToString();

                    if (row["PolicyValue"] != DBNull.Value)
                    {
                        // The stored value is an XML-serialized List<string>. Null or empty
                        // entries are dropped, while an entry of only spaces is kept, so a list of
                        // "a", "" and "b" is written back as "a" and "b".
                        List<string> valueList = (List<string>)_serializationHelper.DeserializeFromXml(policyValue, typeof(List<string>));
                        List<string> filteredValueList = new List<string>();

                        foreach (string value in valueList)
                        {
                            if (!string.IsNullOrEmpty(value))
                                filteredValueList.Add(value);
                        }

                        finalValue = _serializationHelper.SerializeToXml(filteredValueList);
                        Logging.Debug("original policy value=" + policyValue + ", eliminate white space policy value=" + finalValue);

                        enterpriseIndex = (int)row["EnterpriseIndex"];

                        if (row["GroupIndex"] == DBNull.Value)
                        {
                            groupIndex = null;
                        }
                        else
                        {
                            groupIndex = (int)row["GroupIndex"];
                        }

                        // The HMAC is taken from the filtered text rather than the original, so it
                        // matches exactly the value written in the same update.
                        policyValueHmac = policyIntegrityDataProcessor.GetPolicyValueHmac(finalValue, policyIndex, enterpriseIndex, groupIndex);
                        UpdatePolicyValueAndHmac(valueIndex, finalValue, policyValueHmac);
                    }                    
                }
            }
        }

        /// <summary>
        /// Overwrites one GroupPolicy row, found by ValueIndex, and stamps ModTimeStamp with the
        /// database's UTC time.
        /// </summary>
        private void UpdatePolicyValueAndHmac(int ValueIndex, string policyValue, byte[] policyValueHmac)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, ValueIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.NVarChar, policyValue));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyValueHmac", MAParameterDataType.VarBinary, policyValueHmac));

            _primaryDatabase.ExecuteCommand( @"UPDATE GroupPolicy SET PolicyValue = @PolicyValue, PolicyValueHmac = @PolicyValueHmac, ModTimeStamp = GetUtcDate()
									WHERE ValueIndex = @ValueIndex", parameters);
        }
    }
}
