using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using CydaNia.Configuration.Installation;
using CydaNia.Data;
using CydaNia.Data.AdminTypes.Util;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.DataProcessor.Policy;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Diagnostics;

namespace CydaNia.PS.Database.Upgrade
{
	/// <summary>
	/// Helpers for upgrade steps that add, re-parent and re-range policy definitions (Policy) and
	/// their values (EnterprisePolicy, GroupPolicy). Whenever a stored value, its policy index or
	/// its owner is written, the value HMAC is recomputed from the same value and indexes that go
	/// into the row.
	/// </summary>
	public class PolicyUpgradeUtil
	{
        /// <summary>
        /// Implementation of the IPolicyValueResolver that accepts static policy values.
        /// </summary>
        private class StaticResolver : IPolicyValueResolver
        {
            private readonly string _policyValue;
            private readonly string _policyRange;

            public StaticResolver(string policyValue, string policyRange)
            {
                _policyValue = policyValue;
                _policyRange = policyRange;
            }

            /// <summary>
            /// The indexes are ignored, so every enterprise and group receives the same value and
            /// range.
            /// </summary>
            public string GetPolicyValue_Enterprise(int enterpriseIndex, int defaultPolicyIndex)
            {
                return _policyValue;
            }

            public string GetPolicyRange_Enterprise(int enterpriseIndex, int defaultPolicyIndex)
            {
                return _policyRange;
            }

            public string GetPolicyValue_Group(int groupIndex, int defaultPolicyIndex)
            {
                return _policyValue;
            }

            public string GetPolicyRange_Group(int groupIndex, int defaultPolicyIndex)
            {
                return _policyRange;
            }
        }

        /// <summary>
        /// Only MoveChildPolicyDefinitions, UpdatePolicyDefinition and the two range updaters check
        /// this for null, and they return silently. Every other method uses it directly.
        /// </summary>
        private readonly IDatabaseClass primaryDatabase;

	    public PolicyUpgradeUtil(IDatabaseClass primaryDatabase)
	    {
	        this.primaryDatabase = primaryDatabase;
	    }

        /// <summary>
        /// Determines the parent index from the database for a policy and then inserts a row into the
        /// EnterprisePolicy table for each enterprise and child value that has the parent value in their policy set.
        /// 
        /// This uses the resolver's GetPolicyValue_Enterprise(enterpriseIndex, policyIndex) to retrieve the policy value.
        /// 
        /// </summary>
        /// <param name="policyIndex">index of the newly added policy</param>
        /// <param name="resolver"></param>
        public void AddPolicyRowsForNewPolicy(int policyIndex, IPolicyValueResolver resolver)
        {
            // A parent index of -1 or less makes the row queries fall back to every enterprise and
            // group with EnterpriseIndex above 0, with -1 as ComplexParentIndex.
            var parentPolicyIndex = GetParentPolicyIndex(policyIndex);
            AddPolicyRowsForNewPolicy(policyIndex, parentPolicyIndex, resolver);
        }

        /// <summary>
        /// Inserts a row into the EnterprisePolicy table for each enterprise and child value that has the parent
        /// value in their policy set.
        /// 
        /// This uses the resolver's GetPolicyValue_Enterprise(enterpriseIndex, policyIndex) to retrieve the policy value.
        /// 
        /// </summary>
        /// <param name="policyIndex"></param>
        /// <param name="parentPolicyIndex"></param>
        /// <param name="resolver"></param>
        private void AddPolicyRowsForNewPolicy(int policyIndex, int parentPolicyIndex, IPolicyValueResolver resolver)
        {
            // AddEnterprisePolicyRowsForNewPolicy takes the parent index first, unlike the group
            // method. Keep each argument order matched to its own signature.
            AddEnterprisePolicyRowsForNewPolicy(parentPolicyIndex, policyIndex, resolver);
            AddGroupPolicyRowsForNewPolicy(policyIndex, parentPolicyIndex, resolver);
        }

        /// <summary>
        ///   Determines the parent index from the database for a policy and then inserts a row into the
        ///   EnterprisePolicy table for each enterprise and child value that has the parent value in their policy set.
        /// </summary>
        /// <param name="policyIndex"> index of the newly added policy </param>
        /// <param name="policyValue"> </param>
        /// <param name="policyRange"> </param>
        public void AddPolicyRowsForNewPolicy(int policyIndex, string policyValue, string policyRange)
        {
            var parentPolicyIndex = GetParentPolicyIndex(policyIndex);
            AddPolicyRowsForNewPolicy(policyIndex, parentPolicyIndex, policyValue, policyRange);
        }

        /// <summary>
        ///   Inserts a row into the EnterprisePolicy table for each enterprise and child value that has the parent value in
        ///   their policy set.
        /// </summary>
        /// <param name="policyIndex"> </param>
        /// <param name="parentPolicyIndex"> </param>
        /// <param name="policyValue"> </param>
        /// <param name="policyRange"> </param>
        [Localizable(false)]
        public void AddPolicyRowsForNewPolicy(int policyIndex, int parentPolicyIndex, string policyValue, string policyRange)
        {
            // Wraps the fixed value and range so every enterprise and group row gets the same
            // pair.
            var resolver = new StaticResolver(policyValue, policyRange);
            AddPolicyRowsForNewPolicy(policyIndex, parentPolicyIndex, resolver);
        }

        /// <summary>
        /// Inserts one row per value for each parent row. ArrayIndex numbers the values from 1.
        /// </summary>
        public void AddPolicyRowsForNewMultipleValuePolicy(int policyIndex, IMultiValuePolicyValueResolver valueResolver)
        {
            var parentPolicyIndex = GetParentPolicyIndex(policyIndex);
            AddEnterprise_PolicyRowsForNewMultipleValuePolicy(policyIndex, parentPolicyIndex, valueResolver);
            AddGroup_PolicyRowsForNewMultipleValuePolicy(policyIndex, parentPolicyIndex, valueResolver);
        }

        private void AddEnterprise_PolicyRowsForNewMultipleValuePolicy(int policyIndex, int parentPolicyIndex, IMultiValuePolicyValueResolver valueResolver)
        {
            // One result row per enterprise that holds the parent value. When there is no parent,
            // one row per enterprise with EnterpriseIndex above 0.
            var entIndexValueIndexes = GetEnterpriseParentValueIndexes(parentPolicyIndex);

            var policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(primaryDatabase);

            foreach (DataRow row in entIndexValueIndexes.Tables[0].Rows)
            {
                var entIndex = int.Parse(row["EnterpriseIndex"].ToString());

                var policyValues = valueResolver.GetPolicyValues_Enterprise(entIndex);
                var policyRange = valueResolver.GetPolicyRange_Enterprise();

                // Numbering restarts for every parent row. E.g. values [a, b, c] get ArrayIndex 1,
                // 2 and 3. An empty value list inserts nothing for that enterprise.
                int arrayIndex = 1;
                foreach (var policyValue in policyValues)
                {
                    //build the HMAC
                    byte[] hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(policyValue, policyIndex, entIndex);

                    // The HMAC is computed from policyValue, policyIndex and entIndex. The row
                    // must be inserted with exactly these, or the stored HMAC no longer matches.
                    var dbParameters = new List<DbParameter>();
                    dbParameters.Add(primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, entIndex));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@Hmac", MAParameterDataType.Binary, hmac));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@ParentValueIndex", MAParameterDataType.Int, int.Parse(row["ValueIndex"].ToString())));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.String, policyValue));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@ArrayIndex", MAParameterDataType.Int, arrayIndex));

                    // ComplexParentIndex receives the parent's ValueIndex, or -1 when the policy
                    // has no parent. PolicyActivated and PolicyUserType are always 1, and
                    // ModTimestamp is the server's UTC time.
                    primaryDatabase.ExecuteCommand(@"INSERT INTO EnterprisePolicy (EnterpriseIndex, PolicyIndex, ArrayIndex, ComplexParentIndex, PolicyValue, PolicyRange, PolicyActivated, PolicyUserType, PolicyValueHMAC, ModTimestamp)
									VALUES(@EnterpriseIndex, @PolicyIndex, @ArrayIndex, @ParentValueIndex, @PolicyValue, @PolicyRange, 1, 1, @Hmac, GetUTCDate())"
                                               , dbParameters);
                    arrayIndex++;
                }
            }
        }

        private void AddGroup_PolicyRowsForNewMultipleValuePolicy(int policyIndex, int parentPolicyIndex, IMultiValuePolicyValueResolver valueResolver)
        {
            var entIndexValueIndexes = GetGroupParentValueIndexes(parentPolicyIndex);

            var policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(primaryDatabase);

            foreach (DataRow row in entIndexValueIndexes.Tables[0].Rows)
            {
                // The enterprise index is used here only as an HMAC input, together with the group
                // index.
                var entIndex = int.Parse(row["EnterpriseIndex"].ToString());
                var groupindex = int.Parse(row["GroupIndex"].ToString());

                var policyValues = valueResolver.GetPolicyValues_Group(groupindex);
                var policyRange = valueResolver.GetPolicyRange_Group();

                int arrayIndex = 1;

                foreach (var policyValue in policyValues)
                {
                    //build the HMAC
                    byte[] hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(policyValue, policyIndex, entIndex, groupindex);

                    var dbParameters = new List<DbParameter>();
                    dbParameters.Add(primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, entIndex));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupindex));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@Hmac", MAParameterDataType.Binary, hmac));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@ParentValueIndex", MAParameterDataType.Int, int.Parse(row["ValueIndex"].ToString())));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.String, policyValue));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));
                    dbParameters.Add(primaryDatabase.GetDbParameter("@ArrayIndex", MAParameterDataType.Int, arrayIndex));

                    // Rows are marked as copied from the parent and carry a fixed PolicyCreatorID.
                    // InsertGroupPolicyRowsForNewPolicy writes '1' there instead.
                    primaryDatabase.ExecuteCommand(@"INSERT INTO GroupPolicy (GroupIndex, PolicyIndex, ArrayIndex, ComplexParentIndex, PolicyValue, PolicyRange, PolicyActivated, PolicyUserType, PolicyCopiedFromParent, PolicyCreatorID, PolicyValueHmac, ModTimestamp)
									VALUES(@GroupIndex, @PolicyIndex, @ArrayIndex, @ParentValueIndex, @PolicyValue, @PolicyRange, 1, 1, 1, '078bbbff-0002-0f32-000c-29ed59f80000', @Hmac, GetUTCDate())"
                                               , dbParameters);
                    arrayIndex++;
                }
            }
        }

        private int GetParentPolicyIndex(int policyIndex)
        {
            var selectDbParameters = new List<DbParameter>();
            selectDbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex));
            // Callers compare the result against -1. A value of 0 is treated as a real parent
            // policy index.
            return primaryDatabase.SelectValue<int>("select PolicyParentID from Policy where PolicyIndex = @PolicyIndex", selectDbParameters);
        }

        /// <summary>
        /// The parent index comes first here; see the call in AddPolicyRowsForNewPolicy.
        /// </summary>
        private void AddEnterprisePolicyRowsForNewPolicy(int parentPolicyIndex, int policyIndex, IPolicyValueResolver valueResolver)
        {
            var entIndexValueIndexes = GetEnterpriseParentValueIndexes(parentPolicyIndex);
            var policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(primaryDatabase);
            foreach (DataRow row in entIndexValueIndexes.Tables[0].Rows)
            {
                var enterprisIndex = int.Parse(row["EnterpriseIndex"].ToString());

                var policyValue = valueResolver.GetPolicyValue_Enterprise(enterprisIndex, policyIndex);
                var policyRange = valueResolver.GetPolicyRange_Enterprise(enterprisIndex, policyIndex);

                //build the HMAC
                byte[] hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(policyValue, policyIndex, enterprisIndex);

                var dbParameters = new List<DbParameter>();
                dbParameters.Add(primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterprisIndex));
                dbParameters.Add(primaryDatabase.GetDbParameter("@Hmac", MAParameterDataType.Binary, hmac));
                dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex));
                dbParameters.Add(primaryDatabase.GetDbParameter("@ParentValueIndex", MAParameterDataType.Int, int.Parse(row["ValueIndex"].ToString())));
                dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.String, policyValue));
                dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));

                // ArrayIndex is always 1 because a single-value policy has exactly one row per
                // enterprise.
                primaryDatabase.ExecuteCommand(@"INSERT INTO EnterprisePolicy (EnterpriseIndex, PolicyIndex, ArrayIndex, ComplexParentIndex, PolicyValue, PolicyRange, PolicyActivated, PolicyUserType, PolicyValueHMAC, ModTimestamp)
									VALUES(@EnterpriseIndex, @PolicyIndex, 1, @ParentValueIndex, @PolicyValue, @PolicyRange, 1, 1, @Hmac, GetUTCDate())"
                                               , dbParameters);
            }
        }

        /// <summary>
        /// Returns columns EnterpriseIndex and ValueIndex. With a parent, there is one row per
        /// EnterprisePolicy row of the parent. Without one, there is one row per enterprise and
        /// ValueIndex is -1.
        /// </summary>
        public DataSet GetEnterpriseParentValueIndexes(int parentPolicyIndex)
        {
            string command;
            DataSet ds;
            // The check is "> -1", so 0 counts as a parent index and is looked up in
            // EnterprisePolicy.
            if (parentPolicyIndex > -1)
            {
                command = "SELECT EnterpriseIndex, ValueIndex from EnterprisePolicy where PolicyIndex = @ParentPolicyIndex";
                var dbParameters = new List<DbParameter>();
                dbParameters.Add(primaryDatabase.GetDbParameter("@ParentPolicyIndex", MAParameterDataType.Int, parentPolicyIndex));

                ds = primaryDatabase.SelectQuery(command, dbParameters);
            }
            else
            {
                //Policies without a parent have no ParentValueIndex.
                //We're faking it by setting the value as -1, the values return will be thru the Enterprise table.
                command = "SELECT EnterpriseIndex, -1 as ValueIndex from Enterprise where EnterpriseIndex > 0";
                // Enterprises with index 0 or below are never returned, so they get no row for the
                // new policy.
                ds = primaryDatabase.SelectQuery(command);
            }

            return ds;
        }

        private void AddGroupPolicyRowsForNewPolicy(int policyIndex, int parentPolicyIndex, IPolicyValueResolver valueResolver)
        {
            var entIndexValueIndexes = GetGroupParentValueIndexes(parentPolicyIndex);

            var policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(primaryDatabase);

            foreach (DataRow row in entIndexValueIndexes.Tables[0].Rows)
            {
                var enterpriseIndex = int.Parse(row["EnterpriseIndex"].ToString());
                var groupindex = int.Parse(row["GroupIndex"].ToString());

                var policyValue = valueResolver.GetPolicyValue_Group(groupindex, policyIndex);
                var policyRange = valueResolver.GetPolicyRange_Group(groupindex, policyIndex);

                //build the HMAC
                byte[] hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(policyValue, policyIndex, enterpriseIndex, groupindex);

                var dbParameters = new List<DbParameter>();
                dbParameters.Add(primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex));
                dbParameters.Add(primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupindex));
                dbParameters.Add(primaryDatabase.GetDbParameter("@Hmac", MAParameterDataType.Binary, hmac));
                dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex));
                dbParameters.Add(primaryDatabase.GetDbParameter("@ParentValueIndex", MAParameterDataType.Int, int.Parse(row["ValueIndex"].ToString())));
                dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.String, policyValue));
                dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));

                primaryDatabase.ExecuteCommand(@"INSERT INTO GroupPolicy (GroupIndex, PolicyIndex, ArrayIndex, ComplexParentIndex, PolicyValue, PolicyRange, PolicyActivated, PolicyUserType, PolicyCopiedFromParent, PolicyCreatorID, PolicyValueHmac, ModTimestamp)
									VALUES(@GroupIndex, @PolicyIndex, 1, @ParentValueIndex, @PolicyValue, @PolicyRange, 1, 1, 1, '078bbbff-0002-0f32-000c-29ed59f80000', @Hmac, GetUTCDate())"
                                               , dbParameters);
            }
        }

        /// <summary>
        /// Same shape as GetEnterpriseParentValueIndexes, plus GroupIndex. Because of the inner
        /// join, only groups present in CydaNiaGroup that hold a value for the parent are returned.
        /// </summary>
        public DataSet GetGroupParentValueIndexes(int parentPolicyIndex)
        {
            string command;
            DataSet ds;
            if (parentPolicyIndex > -1)
            {
                command = "SELECT g.EnterpriseIndex, g.GroupIndex, gp.ValueIndex from CydaNiaGroup g inner join GroupPolicy gp on g.GroupIndex = gp.GroupIndex where gp.PolicyIndex = @ParentPolicyIndex";
                var dbParameters = new List<DbParameter>();
                dbParameters.Add(primaryDatabase.GetDbParameter("@ParentPolicyIndex", MAParameterDataType.Int, parentPolicyIndex));

                ds = primaryDatabase.SelectQuery(command, dbParameters);
            }
            else
            {
                // Without a parent, every group whose EnterpriseIndex is above 0 is returned, with
                // ValueIndex -1.
                command = "SELECT EnterpriseIndex, GroupIndex, -1 as ValueIndex from CydaNiaGroup where EnterpriseIndex > 0";
                ds = primaryDatabase.SelectQuery(command);
            }
            return ds;
        }

        #region HMAC Updates

        /// <summary>
        /// Updates a single policy value with a new parent index and HMAC
        /// </summary>
        /// <param name="enterpriseIndex">enterprise index of the policy value</param>
        /// <param name="groupIndex">group index of the policy value</param>
        /// <param name="policyIndex">index that identifies the policy in the policy table</param>
        /// <param name="complexParentIndex"></param>
        public void UpdatePolicyValueParentIndex(int enterpriseIndex, int? groupIndex, PolicyIndex policyIndex, int? complexParentIndex)
        {
            // Re-points one GroupPolicy row at a new parent value. The HMAC is recomputed from the
            // stored PolicyValue under the same policy, enterprise and group. When no row matches,
            // nothing is written.
            Logging.Debug(string.Format("update a GroupPolicy row with entIndex={0}, groupIndex={1}, poliyIndex={2} to new parentIndex={3}",
                enterpriseIndex, groupIndex, policyIndex, complexParentIndex));
            var policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(primaryDatabase);

            var ds = GetPolicyValue(enterpriseIndex, groupIndex, policyIndex);

            if (Util.NotEmpty(ds))
            {
                // Only the first matching row is updated, even if the query returns several.
                var datarow = ds.Tables[0].Rows[0];

                byte[] hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(datarow["PolicyValue"].ToString(), (int)policyIndex, enterpriseIndex, groupIndex);

                UpdatePolicyValue((int)datarow["ValueIndex"], policyIndex, hmac, complexParentIndex);
            }
        }

        /// <summary>
        /// The row is found by ValueIndex alone. PolicyIndex is also rewritten, so passing a
        /// different index moves the row to another policy.
        /// </summary>
        private void UpdatePolicyValue(int valueIndex, PolicyIndex newPolicyIndex, byte[] hmac, int? complexParentIndex)
        {
            var dbParameters = new List<DbParameter>();
            dbParameters.Add(primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, valueIndex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, newPolicyIndex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@hmac", MAParameterDataType.VarBinaryMax, hmac));
            dbParameters.Add(primaryDatabase.GetDbParameter("@ComplexParentIndex", MAParameterDataType.Int, complexParentIndex));
            primaryDatabase.ExecuteCommand(@"UPDATE GroupPolicy Set PolicyIndex = @PolicyIndex, PolicyValueHmac = @hmac, ComplexParentIndex = @ComplexParentIndex, ModTimestamp=GetUTCDate() WHERE ValueIndex = @ValueIndex", dbParameters);
        }
        #endregion

        /// <summary>
        /// Updates a single policy value with an HMAC because it's value has changed in code.
        /// </summary>
        /// <param name="enterpriseIndex">enterprise index of the policy value</param>
        /// <param name="groupIndex">group index of the policy value</param>
        /// <param name="policyIndex">index that identifies the policy in the policy table</param>
        /// <param name="newValue">the newly changed value</param>
        public void UpdatePolicyValue(int enterpriseIndex, int? groupIndex, PolicyIndex policyIndex, string newValue)
        {

            // If the row is missing, GetPolicyValueIndex logs this and returns 0, and the UPDATE
            // below then matches on ValueIndex 0.
            int valueIndex = GetPolicyValueIndex(enterpriseIndex, groupIndex, policyIndex);

            var policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(primaryDatabase);
            // The HMAC must be built from the same newValue that is written, or the stored pair no
            // longer matches.
            byte[] hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(newValue, (int)policyIndex, enterpriseIndex, groupIndex);

            var dbParameters = new List<DbParameter>();
            dbParameters.Add(primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, valueIndex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.String, newValue));
            dbParameters.Add(primaryDatabase.GetDbParameter("@hmac", MAParameterDataType.VarBinaryMax, hmac));
            primaryDatabase.ExecuteCommand(@"UPDATE GroupPolicy Set PolicyValue = @PolicyValue, PolicyValueHmac = @hmac, ModTimestamp=GetUTCDate() WHERE ValueIndex = @ValueIndex", dbParameters);

        }

        /// <summary>
        /// Updates a single policy value with an HMAC because it's value has changed by removing the value for the Canada FERPIPA Privacy Legal Guidelines Policy
        /// </summary>
        /// <param name="serializationHelper"></param>
        /// <param name="enterpriseIndex">enterprise index of the policy value</param>
        /// <param name="groupIndex">group index of the policy value</param>
        /// <param name="policyIndex">index that identifies the policy in the policy table</param>
        public void UpdateFELegalPolicy(SerializationHelper serializationHelper, int enterpriseIndex, int? groupIndex, PolicyIndex policyIndex, string policyRange)
        {
            // Removes CanadaBCBPSSettingV1_1Selection from the stored XML list and also replaces
            // the range. E.g. [A, X, B] becomes [A, B]. If the value is absent, the list is still
            // rewritten with a fresh HMAC and the new range. With no row, nothing happens.
            DataSet PolicyDataSet = GetPolicyValue(enterpriseIndex, groupIndex, policyIndex);

            if (Util.NotEmpty(PolicyDataSet))
            {
                var datarow = PolicyDataSet.Tables[0].Rows[0];

                var policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(primaryDatabase);

                string newPolicyValue;
                int valueIndex = (int)datarow["ValueIndex"];
                var valueList = serializationHelper.DeserializeFromXml<List<PolicyValueEnum>>(datarow["PolicyValue"].ToString());
                // List.Remove drops only the first occurrence, so a duplicate entry stays in the
                // list.
                valueList.Remove(PolicyValueEnum.CanadaBCBPSSettingV1_1Selection);
                newPolicyValue = serializationHelper.SerializeToXml(valueList);

                byte[] hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(newPolicyValue, (int)policyIndex, enterpriseIndex, groupIndex);

                var dbParameters = new List<DbParameter>();
                dbParameters.Add(primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, valueIndex));
                dbParameters.Add(primaryDatabase.GetDbParameter("@hmac", MAParameterDataType.VarBinaryMax, hmac));
                dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.String, newPolicyValue));
                dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));
                primaryDatabase.ExecuteCommand(@"UPDATE GroupPolicy Set PolicyValue = @PolicyValue, PolicyRange = @PolicyRange, PolicyValueHmac = @hmac, ModTimestamp=GetUTCDate() WHERE ValueIndex = @ValueIndex", dbParameters);
            }

        }

        public DataSet GetPolicyValue(int enterpriseIndex, int? groupIndex, PolicyIndex policyIndex)
        {
            var dbParameters = new List<DbParameter>();
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, (int)policyIndex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupIndex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex));

            string sql;
            if (groupIndex.HasValue)
            {
                sql = @"SELECT ValueIndex, EnterpriseIndex, GroupIndex, PolicyValue FROM GroupPolicy WHERE PolicyIndex = @PolicyIndex AND EnterpriseIndex = @EnterpriseIndex and GroupIndex = @GroupIndex";
            }
            else
            {
                sql = @"SELECT ValueIndex, EnterpriseIndex, GroupIndex, PolicyValue FROM GroupPolicy WHERE PolicyIndex = @PolicyIndex AND EnterpriseIndex = @EnterpriseIndex and GroupIndex IS NULL";
            }

            return primaryDatabase.SelectQuery(sql, dbParameters);
        }

        /// <summary>
        /// Moves the child policy definitions from the old parent to the new parent.
        /// i.e. changes the PolicyParentID from the old parent policy to the new parent policy for each child policy
        /// </summary>
        /// <param name="oldParentPolicyindex">The old parent policy.</param>
        /// <param name="newParentPolicyindex">The new parent policy.</param>
        public void MoveChildPolicyDefinitions(PolicyIndex oldParentPolicyindex, PolicyIndex newParentPolicyindex)
        {
            if (primaryDatabase == null)
                return;

            var dbParameters = new List<DbParameter>();
            dbParameters.Add(primaryDatabase.GetDbParameter("@OldPolicyParentID", MAParameterDataType.Int, oldParentPolicyindex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@NewPolicyParentID", MAParameterDataType.Int, newParentPolicyindex));

            // Changes only the definitions. Stored values keep their ComplexParentIndex;
            // MoveChildPolicyValue handles those.
            primaryDatabase.ExecuteCommand(@"UPDATE Policy SET PolicyParentID = @NewPolicyParentID WHERE PolicyParentID = @OldPolicyParentID", dbParameters);
        }

        /// <summary>
        /// Updates the policy definition - used to adjust the parent policy id after single policy has been re-parented
        /// </summary>
        /// <param name="policyindex">The policyindex.</param>
        /// <param name="policyParentIndex">parentpolicy id.</param>
        public void UpdatePolicyDefinition(PolicyIndex policyindex, int policyParentIndex)
        {
            if (primaryDatabase == null)
                return;

            var dbParameters = new List<DbParameter>();
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyindex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyParentID", MAParameterDataType.Int, policyParentIndex));

            // Changes only this policy's definition; its stored values are not touched.
            primaryDatabase.ExecuteCommand(@"UPDATE Policy SET PolicyParentID = @PolicyParentID WHERE PolicyIndex = @PolicyIndex", dbParameters);
        }

        /// <summary>
        ///   Updates the range in the policy table for the specific policy index
        /// </summary>
        /// <param name="policyindex"> </param>
        /// <param name="policyRange"> </param>
        public void UpdatePolicyRangeByPolicyIndex(PolicyIndex policyindex, string policyRange)
        {
            if (primaryDatabase == null)
                return;

            var dbParameters = new List<DbParameter>();
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyindex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));

            // Changes only the definition row. Stored values and their HMACs stay as they are.
            primaryDatabase.ExecuteCommand(@"UPDATE Policy SET PolicyRange = @PolicyRange WHERE PolicyIndex = @PolicyIndex", dbParameters);
        }

        /// <summary>
        ///   Updates the range in the group policy table for the specific policy index
        /// </summary>
        /// <param name="policyindex"> </param>
        /// <param name="policyRange"> </param>
        public void UpdateGroupPolicyRangeByPolicyIndex(PolicyIndex policyindex, string policyRange)
        {
            if (primaryDatabase == null)
                return;

            var dbParameters = new List<DbParameter>();
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyindex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));

            // Updates every GroupPolicy row of this policy across all enterprises and groups. The
            // range is not an input to GetPolicyValueHmac, so no HMAC is rewritten.
            primaryDatabase.ExecuteCommand(@"UPDATE GroupPolicy SET PolicyRange = @PolicyRange WHERE PolicyIndex = @PolicyIndex", dbParameters);
        }

        /// <summary>
        /// Moves the child policy values from the old parent to the new parent.
        /// i.e. changes the ComplexParentIndex from the old ValueIndex to the new ValueIndex for each child policy
        /// </summary>
        public void MoveChildPolicyValue(int enterpriseIndex, int? groupIndex, PolicyIndex oldParentPolicyindex, PolicyIndex newParentPolicyindex)
        {
            // Finds the children by ComplexParentIndex equal to the old parent's ValueIndex, then
            // re-points each one at the new parent's ValueIndex in the same enterprise and group.
            // If either parent has no row (index 0), nothing changes.
            Logging.Debug("MoveChildPolicyValue move:" + oldParentPolicyindex + " to:" + newParentPolicyindex);
            int parentValueIndex = GetPolicyValueIndex(enterpriseIndex, groupIndex, oldParentPolicyindex);
            Logging.Debug("parentValueIndex:" + parentValueIndex);

            if (parentValueIndex > 0)
            {
                var dbParameters = new List<DbParameter>();
                dbParameters.Add(primaryDatabase.GetDbParameter("@ComplexParentIndex", MAParameterDataType.Int, parentValueIndex));

                // ValueIndex identifies one row, so this returns only the children of that
                // enterprise or group's parent value.
                DataSet ds = primaryDatabase.SelectQuery(@"SELECT PolicyIndex FROM GroupPolicy WHERE ComplexParentIndex = @ComplexParentIndex", dbParameters);

                int? newParentValueIndex = GetPolicyValueIndex(enterpriseIndex, groupIndex, newParentPolicyindex);

                if (newParentValueIndex > 0)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // Each child is looked up again by enterprise, group and policy, so a
                        // child without its own row there is skipped.
                        UpdatePolicyValueParentIndex(enterpriseIndex, groupIndex, (PolicyIndex)int.Parse(dr["PolicyIndex"].ToString()), newParentValueIndex);
                    }
                }

            }
        }

        /// <summary>
        ///   Get the policy's command index (ValueIndex in the GroupPolicy table).
        /// </summary>
        /// <returns> 0 for a policy that does not exist (or does not have a ValueIndex) otherwise a valid ValueIndex </returns>
        /// <remarks> PolicyIndex is a column of the policy table </remarks>
        public int GetPolicyValueIndex(int enterpriseIndex, int? groupIndex, PolicyIndex policyindex)
        {
            // Returns the first matching ValueIndex, or 0 when there is no row. The miss is posted
            // as a noncritical trace.
            var ds = GetPolicyValue(enterpriseIndex, groupIndex, policyindex);
            int cmdIndex = 0;
            if (Util.NotEmpty(ds))
            {
                // The cast needs an int column value and throws InvalidCastException on DBNull.
                cmdIndex = (int)ds.Tables[0].Rows[0]["ValueIndex"];
            }
            else
            {
                string message = string.Format("get policy value from GroupPolicy, enterpriseIndex = {0}, groupIndex = {1}, policyIndex = {2}", enterpriseIndex, groupIndex, (int)policyindex);
                Logging.Post(TraceCategory.General, ActivityLogLevel.Noncritical, TraceMessage.MaPolicyIndexNotFound, message);
            }
            return cmdIndex;
        }

        /// <summary>
        ///   Inserts a new policy into the policy table
        /// </summary>
        /// <param name="policyIndex"> </param>
        /// <param name="legacyPolicyName">
        /// Obsolete, planned for removal, but currently NOT NULL. Sending along the name of the legacy policy this policy will be based on
        /// </param>
        /// <param name="application"> </param>
        /// <param name="policyDataType"> </param>
        /// <param name="policyEnforcer"> </param>
        /// <param name="policyRange"> </param>
        /// <param name="policyDefaultValue"> </param>
        /// <param name="policyParentId"> </param>
        /// <param name="policyMultipleValue"> </param>
        /// <param name="setLockDown"> Not stored: the Policy table has no lock-down column. </param>
        public void InsertPolicy(PolicyIndex policyIndex, string legacyPolicyName, CydaNiaApplication application, PolicyDataType policyDataType, PolicyEnforcer policyEnforcer, string policyRange, string policyDefaultValue, PolicyIndex? policyParentId = null, bool policyMultipleValue = false, bool setLockDown = false)
        {
            // Adds only the definition row; no enterprise or group value rows are created here.
            // setLockDown has no matching column and is not written.
            var dbParameters = new List<DbParameter>();
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@ApplicationIndex", MAParameterDataType.Int, application));
            // The stored name comes from ServerSharedResources, formatted from the enum with the
            // prefix "Name_".
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyName", MAParameterDataType.String, ServerSharedResources.ResourceManager.FormatEnum(policyIndex, "Name_")));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyDataType", MAParameterDataType.Int, policyDataType));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyDefaultValue", MAParameterDataType.String, policyDefaultValue));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyEnforcer", MAParameterDataType.Int, policyEnforcer));
            // A null policyParentId is passed through to PolicyParentId unchanged.
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyParentId", MAParameterDataType.Int, policyParentId));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyMultipleValue", MAParameterDataType.Boolean, policyMultipleValue));
            dbParameters.Add(primaryDatabase.GetDbParameter("@LegacyPolicyName", MAParameterDataType.String, legacyPolicyName)); //legacy name of the policy this polucy is supposed to be based off of

            primaryDatabase.ExecuteCommand(@"INSERT INTO Policy (PolicyIndex, ApplicationIndex, PolicyName, LegacyPolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyParentId, 
									PolicyMultipleValue, ModTimestamp) VALUES (@PolicyIndex, @ApplicationIndex, @PolicyName, @LegacyPolicyName, @PolicyDataType, @PolicyRange, 
									@PolicyDefaultValue, @PolicyEnforcer, @PolicyParentId, @PolicyMultipleValue, GetUtcDate())", dbParameters);
        }

        /// <summary>
        ///   Update a policy into the policy table
        /// </summary>
        /// <param name="policyIndex"> </param>
        /// <param name="policyDataType"> </param>
        /// <param name="policyEnforcer"> </param>
        /// <param name="policyRange"> </param>
        /// <param name="policyDefaultValue"> </param>
        /// <param name="policyMultipleValue"> </param>
        public void UpdatePolicyDataType(PolicyIndex policyIndex, PolicyDataType policyDataType, PolicyEnforcer policyEnforcer, string policyRange, string policyDefaultValue, bool policyMultipleValue)
        {
            // Rewrites every column except the name, application, parent and legacy name. Existing
            // stored values are not converted to the new data type.
            var dbParameters = new List<DbParameter>();
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyDataType", MAParameterDataType.Int, policyDataType));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyDefaultValue", MAParameterDataType.String, policyDefaultValue));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyEnforcer", MAParameterDataType.Int, policyEnforcer));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyMultipleValue", MAParameterDataType.Boolean, policyMultipleValue));

            primaryDatabase.ExecuteCommand(@"UPDATE Policy SET  PolicyDataType=@PolicyDataType, 
                                                    PolicyEnforcer=@PolicyEnforcer, 
                                                    PolicyRange=@PolicyRange,
                                                    PolicyDefaultValue=@PolicyDefaultValue,
                                                    PolicyMultipleValue=@PolicyMultipleValue 
                                                    WHERE PolicyIndex = @PolicyIndex", dbParameters);
        }

        /// <summary>
        /// Inserts a row into the GroupPolicy table for the given enterprise group with the given policy settings
        /// and parent index.
        /// </summary>
        /// <param name="enterpriseIndex"></param>
        /// <param name="groupIndex"></param>
        /// <param name="policyIndex"></param>
        /// <param name="parentPolicyValueIndex"></param>
        /// <param name="policyRange"></param>
        /// <param name="policyValue"></param>
        public void InsertGroupPolicyRowsForNewPolicy(int enterpriseIndex, int? groupIndex, PolicyIndex policyIndex, int? parentPolicyValueIndex, string policyRange, string policyValue)
        {
            //build the HMAC
            var policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(primaryDatabase);
            // A null groupIndex both feeds the HMAC and is written as the row's GroupIndex, which
            // makes the row the enterprise-level value.
            byte[] hmac = policyIntegrityDataProcessor.GetPolicyValueHmac(policyValue, (int)policyIndex, enterpriseIndex, groupIndex);

            //insert
            var dbParameters = new List<DbParameter>();
            dbParameters.Add(primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupIndex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@ParentValueIndex", MAParameterDataType.Int, parentPolicyValueIndex));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.String, policyValue));
            dbParameters.Add(primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.String, policyRange));
            dbParameters.Add(primaryDatabase.GetDbParameter("@Hmac", MAParameterDataType.Binary, hmac));

            // Unlike the bulk inserts, this writes EnterpriseIndex and uses '1' as
            // PolicyCreatorID. ArrayIndex is always 1.
            primaryDatabase.ExecuteCommand(@"INSERT INTO GroupPolicy (EnterpriseIndex, GroupIndex, PolicyIndex, ArrayIndex, ComplexParentIndex, PolicyValue, PolicyRange, PolicyActivated, PolicyUserType, PolicyCopiedFromParent, PolicyCreatorID, PolicyValueHmac, ModTimestamp)
									VALUES(@EnterpriseIndex, @GroupIndex, @PolicyIndex, 1, @ParentValueIndex, @PolicyValue, @PolicyRange, 1, 1, 1, '1', @Hmac, GetUTCDate())"
                                           , dbParameters);

            // Logged only after the insert succeeds, so a failing insert leaves no entry here.
            Logging.Debug(string.Format("Insert a row into GroupPolicy with entIndex={0}, groupIndex={1}, poliyIndex={2}, parentIndex={3}",
                enterpriseIndex, groupIndex, policyIndex, parentPolicyValueIndex));
        }
    }
}
