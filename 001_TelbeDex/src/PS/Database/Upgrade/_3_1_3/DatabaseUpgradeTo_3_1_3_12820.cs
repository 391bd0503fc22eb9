/*
 * Upgrade step that brings a database up to the version held in LatestVersion and returns that
 * version. When the starting version is older, it posts a status message. It then rewrites three
 * policies' GroupPolicy rows so each points its ComplexParentIndex at its parent policy's value at
 * the same enterprise or group level, with a recomputed HMAC. Last, it gives each enterprise the
 * admin apps numbered above 2 when it has none of them yet. When the starting version is already
 * at or past this one, nothing is changed and the same version is still returned. Every query runs
 * on the primary database; the log database only has its timeout set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.AdminTypes.Util;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Data.DataProcessor.Enterprise;
using CydaNia.Data.DataProcessor.Policy;
using CydaNia.Diagnostics;

namespace CydaNia.PS.Database.Upgrade._3_1_3
{
	/// <summary>
	/// Built with the version the database is at now; Upgrade is the only entry point and uses only
	/// the constructor's arguments.
	/// </summary>
	class DatabaseUpgradeTo_3_1_3_12820 : IDatabaseUpgrader
	{
		/// <summary>
		/// Returned by Upgrade on both paths, whether or not any work ran.
		/// </summary>
		public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_3_1_3_12820;

        private readonly IDatabaseClass _primaryDatabase;
        private readonly IDatabaseClass _logDatabase;
        private readonly SerializationHelper _serializationHelper = new SerializationHelper();
        private readonly MonitoredProcessStatusQueue _processStatusQueue;
        private readonly Version _fromVersion;
	    private readonly AuditLog _auditLog;

		internal DatabaseUpgradeTo_3_1_3_12820( IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion  , AuditLog auditLog)
		{
			_primaryDatabase = primaryDatabase;
            _logDatabase = logDatabase;
            _processStatusQueue = processStatusQueue;
            _fromVersion = fromVersion;
	        _auditLog = auditLog;
		}

	    public Version Upgrade()
		{
            // Both timeouts are set before the version check, so they apply even when no upgrade
            // work follows.
            _primaryDatabase.SetTimeout( 5000 );
            _logDatabase.SetTimeout( 5000 );

	        // A database already at or past this version skips all the work below.
	        if (_fromVersion < DatabaseUpgradeFactory.VERSION_3_1_3_12820)
            {
                _processStatusQueue.Invoke(TraceMessage.DU_UpdateingDbToVersion, DatabaseUpgradeFactory.VERSION_3_1_3_12820);

                // The policy fixes and the admin app inserts touch different tables and pass no
                // data to each other.
                PolicyChanges();
                UpdateEnterpriseAdminApps();
            }

		    return LatestVersion;
		}

        private void PolicyChanges()
        {
            // One processor is shared by all HMAC computations for the three policies.
            var policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(_primaryDatabase);

            // Each call walks every enterprise and group on its own, so the three policies are
            // fixed independently.
            FixParentIndexForPolicies(policyIntegrityDataProcessor, PolicyIndex.HostedConfigOSXAllow);
            FixParentIndexForPolicies(policyIntegrityDataProcessor, PolicyIndex.HostedConfigOSXDeny);
            FixParentIndexForPolicies(policyIntegrityDataProcessor, PolicyIndex.AppObfuscation);
        }

        private void UpdateEnterpriseAdminApps()
        {
            // Normally this would be done in FixEnterpriseSetting, but since it's applications and not settings
            // put it here
            var enterpriseDP = new EnterpriseDataProcessor(_primaryDatabase);
            var enterprises = enterpriseDP.GetAllEnterprises();

            foreach (var enterprise in enterprises)
            {
                // Enterprise index 0 and below are skipped, matching the EnterpriseIndex > 0
                // filters used elsewhere in this upgrade.
                if (enterprise.Index > 0)
                {
                    // See if any of the apps > 2 (Mac MMC exist)
                    var queryParameters = new List<DbParameter>()
                    {
                        _primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterprise.Index),
                        _primaryDatabase.GetDbParameter("@MMCAppIndex", MAParameterDataType.Int, 2) // 2 is PolicyChecker it's the last MMC app, insert anything past this
                    };

                    // The insert runs only when the enterprise has none of the apps above index 2.
                    // An enterprise that already has any one of them gets none added, and a second
                    // run adds nothing.
                    if (!DataSetUtil.NotEmpty(_primaryDatabase.SelectQuery("SELECT AdminAppsIndex FROM EnterpriseAdminApps WHERE AdminAppsIndex > @MMCAppIndex AND EnterpriseIndex = @EnterpriseIndex", queryParameters)))
                    {
                        // Add in the new apps the enterprise doesn't have
                        var insertParameters = new List<DbParameter>()
                        {
                            _primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterprise.Index),
                            _primaryDatabase.GetDbParameter("@MMCAppIndex", MAParameterDataType.Int, 2) // 2 is PolicyChecker it's the last MMC app, insert anything past this
                        };

                        // Copies every admin app above index 2 from PolicyServerAdminApps for this
                        // enterprise, disabled (Enabled 0).
                        var insertSql = @"INSERT INTO EnterpriseAdminApps (AdminAppsIndex, EnterpriseIndex, Enabled, ModTimestamp) SELECT AdminAppsIndex, @EnterpriseIndex, 0, GetUtcDate() FROM PolicyServerAdminApps WHERE AdminAppsIndex > @MMCAppIndex";

                        _primaryDatabase.ExecuteCommand(insertSql, insertParameters);
                    }
                }
            }
        }

        /// <summary>
        /// For each enterprise-level and group-level scope, finds the value of the policy's parent
        /// policy there and, when one exists, rewrites the policy's own row to link to it.
        /// </summary>
        private void FixParentIndexForPolicies(PolicyIntegrityDataProcessor policyIntegrityDataProcessor, PolicyIndex newPolicyIndex)
        {
            // Same enterprise and group listing as UpgradeHelper.GetAllGroupsForAllEnterprises,
            // run again for each policy.
            string getGroupsSql = @"	SELECT EnterpriseIndex, null as GroupIndex FROM Enterprise WHERE EnterpriseIndex > 0
									UNION
									SELECT EnterpriseIndex, GroupIndex FROM CydaNiaGroup ";
            DataSet getGroups = _primaryDatabase.SelectQuery(getGroupsSql);

            foreach (DataRow dr in getGroups.Tables[0].Rows)
            {
                int enterpriseIndex = (int)dr["EnterpriseIndex"];
                int? groupIndex = null;
                if (dr["GroupIndex"] != DBNull.Value)
                {
                    groupIndex = (int)dr["GroupIndex"];
                }

                var parentValueIndex = GetParentPolicyValueIndex(newPolicyIndex, groupIndex, enterpriseIndex);
                // Scopes without a parent value are left untouched. Only the first parent row is
                // used, and a DBNull ValueIndex becomes a null complexParentIndex.
                if (Util.NotEmpty(parentValueIndex))
                {
                    int? complexParentIndex = null;
                    if (parentValueIndex.Tables[0].Rows[0]["ValueIndex"] != DBNull.Value)
                    {
                        complexParentIndex = (int)parentValueIndex.Tables[0].Rows[0]["ValueIndex"];
                    }

                    UpdatePolicyValue(policyIntegrityDataProcessor, enterpriseIndex, groupIndex, newPolicyIndex, complexParentIndex);
                }
            }
        }

        /// <summary>
        /// Reaches the parent through Policy.PolicyParentID and returns the parent's GroupPolicy
        /// ValueIndex at the same enterprise and group.
        /// </summary>
        private DataSet GetParentPolicyValueIndex(PolicyIndex policyIndex, int? groupIndex, int enterpriseIndex)
        {
            List<DbParameter> selectParameters = new List<DbParameter>();

            selectParameters.Add(_primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex));
            selectParameters.Add(_primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupIndex));
            selectParameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex));

            string getParentPolicyIndexSql;

            // A null group means the enterprise-level row, which SQL matches only with IS NULL
            // because GroupIndex = NULL is never true.
            if (groupIndex != null)
            {
                getParentPolicyIndexSql = @"SELECT GP.ValueIndex FROM GroupPolicy as GP INNER JOIN 
                                        (SELECT PolicyParentID FROM Policy WHERE PolicyIndex = @PolicyIndex) as Parent
                                        ON Parent.PolicyParentID = GP.PolicyIndex 
                                        WHERE GP.EnterpriseIndex = @EnterpriseIndex AND GP.GroupIndex = @GroupIndex";
            }
            else
            {
                getParentPolicyIndexSql = @"SELECT GP.ValueIndex FROM GroupPolicy as GP INNER JOIN 
                                        (SELECT PolicyParentID FROM Policy WHERE PolicyIndex = @PolicyIndex) as Parent
                                        ON Parent.PolicyParentID = GP.PolicyIndex 
                                        WHERE GP.EnterpriseIndex = @EnterpriseIndex AND GP.GroupIndex is NULL";
            }

            return _primaryDatabase.SelectQuery(getParentPolicyIndexSql, selectParameters);
        }

        /// <summary>
        /// Reads the policy's own row at the given scope, using the same null-group rule as
        /// GetParentPolicyValueIndex.
        /// </summary>
        private DataSet GetPolicyValue(int enterpriseIndex, int? groupIndex, PolicyIndex policyIndex )
        {
            List<DbParameter> selectParameters = new List<DbParameter>();

            selectParameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, (int)policyIndex));
            selectParameters.Add(_primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupIndex));
            selectParameters.Add(_primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex));

            string getPolicyValueSql;

            if (groupIndex != null)
            {
                getPolicyValueSql = "SELECT ValueIndex, EnterpriseIndex, GroupIndex, PolicyValue FROM GroupPolicy WHERE PolicyIndex = @PolicyIndex AND EnterpriseIndex = @EnterpriseIndex and GroupIndex = @GroupIndex";
            }
            else
            {
                getPolicyValueSql = "SELECT ValueIndex, EnterpriseIndex, GroupIndex, PolicyValue FROM GroupPolicy WHERE PolicyIndex = @PolicyIndex AND EnterpriseIndex = @EnterpriseIndex and GroupIndex IS NULL";
            }

            return _primaryDatabase.SelectQuery(getPolicyValueSql, selectParameters);
        }

        /// <summary>
        /// When the scope has a row for the policy, computes a new HMAC over the stored PolicyValue
        /// text together with the policy, enterprise and group, then writes it with the new parent
        /// link. A scope without such a row is skipped, and only the first row found is updated.
        /// </summary>
        private void UpdatePolicyValue(PolicyIntegrityDataProcessor policyIntegrityDataProcessor, int enterpriseIndex, int? groupIndex, PolicyIndex policyIndex, int? complexParentIndex )
        {
            var policyValueData = GetPolicyValue(enterpriseIndex, groupIndex, policyIndex);

            if (Util.NotEmpty(policyValueData))
            {
                var row = policyValueData.Tables[0].Rows[0];

                var newhmac = policyIntegrityDataProcessor.GetPolicyValueHmac(row["PolicyValue"].ToString(), (int)policyIndex, enterpriseIndex, groupIndex);

                UpdatePolicyValue((int)row["ValueIndex"], policyIndex, newhmac, complexParentIndex);
            }
        }

        /// <summary>
        /// Sets PolicyIndex, HMAC and ComplexParentIndex together in one statement keyed by
        /// ValueIndex; complexParentIndex is passed as given, null included.
        /// </summary>
        private void UpdatePolicyValue(int valueIndex, PolicyIndex newPolicyIndex, byte[] hmac, int? complexParentIndex)
        {
            List<DbParameter> updateParameters = new List<DbParameter>();

            updateParameters.Add(_primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, valueIndex));
            updateParameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, newPolicyIndex));
            updateParameters.Add(_primaryDatabase.GetDbParameter("@hmac", MAParameterDataType.ByteArray, hmac));
            updateParameters.Add(_primaryDatabase.GetDbParameter("@ComplexParentIndex", MAParameterDataType.Int, complexParentIndex));

            string updateGPO = @"UPDATE GroupPolicy Set PolicyIndex = @PolicyIndex, PolicyValueHmac = @hmac, ComplexParentIndex = @ComplexParentIndex WHERE ValueIndex = @ValueIndex";

            _primaryDatabase.ExecuteCommand(updateGPO, updateParameters);
        }       
    }
}
