/*
 * Converts legacy policy data into typed values in passes that share one instance. The Policy pass
 * rewrites each policy's data type, enforcer, range and default in place. The GroupPolicy pass
 * folds array rows into one XML list per policy and group, rewriting rows in place. The
 * EnterprisePolicy pass inserts its rows into GroupPolicy as new rows and records old-to-new
 * ValueIndex pairs in _policyValueMap. The file pass reads that map to copy attached files, so it
 * must run after the enterprise pass on the same instance. The helper region turns legacy text
 * such as yes/no words, comma lists and enum names into typed values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.Common;
using CydaNia.Data;
using CydaNia.Data.DataProcessor.Policy;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Diagnostics;

namespace CydaNia.PS.Database.Upgrade._3_1_3
{
    class PolicyDataTypeRangeMigrator
    {
        private readonly IDatabaseClass _primaryDatabase;

        private readonly SerializationHelper _serializationHelper = new SerializationHelper();
        /// <summary>
        /// Key is an old EnterprisePolicy ValueIndex and value is the ValueIndex of the GroupPolicy
        /// row inserted for it. MigrateEnterprisePolicies fills it and also reads it to resolve
        /// complex parents. MigrateEnterpriseFilePolicies finds nothing in it unless the enterprise
        /// pass ran first.
        /// </summary>
        private readonly Dictionary<int, int> _policyValueMap = new Dictionary<int, int>();

        public PolicyDataTypeRangeMigrator(IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        /// <summary>
        /// Every Policy row is converted and updated in place. A failure on any row is logged with
        /// its PolicyIndex and rethrown, which stops the pass.
        /// </summary>
        public void MigratePolicies()
        {
            Logging.Debug("Migrating Policies");

            DataSet ds = _primaryDatabase.SelectQuery("Select * from Policy");

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                try
                {
                    // ToString on a DBNull column gives an empty string, so a missing range or
                    // default enters the conversions as "".
                    string range = row["PolicyRange"].ToString();
                    string defaultValue = row["PolicyDefaultValue"].ToString();
                    string policyName = row["PolicyName"].ToString();
                    PolicyEnforcer policyEnforcer = ConvertPolicyEnforcer(row["PolicyEnforcer"].ToString());

                    // The returned data type decides the list handling below. The default value
                    // and range are rewritten through the ref parameters by the same rules used
                    // for group and enterprise values.
                    PolicyDataType policyDataType = ConvertChangedFields(row["PolicyDataTypeTemp"].ToString(), row["PolicySubType"].ToString(), ref defaultValue, ref range);

                    //policies with multiple checkboxes need to be converted to a list of strings
                    if (((bool)row["PolicyMultipleValue"] == true) && (policyDataType == PolicyDataType.String))
                    {
                        var list = new List<string>();

                        //list needs to be declared specially for supported devices info
                        if ((int)row["PolicyIndex"] == 4302)
                        {
                            list = new List<string>();
                            // For this policy an empty default becomes an empty list. Every other
                            // policy gets a one-item list even when its default is empty, so ""
                            // serializes as a list holding one empty string.
                            if (!string.IsNullOrEmpty(defaultValue))
                            {
                                list.Add(defaultValue);
                            }
                        }
                        else
                        {
                            list = new List<string>() { defaultValue };
                        }

                        defaultValue = _serializationHelper.SerializeToXml(list);
                    }

                    UpdatePolicy((int)row["PolicyIndex"], policyDataType, policyEnforcer, range, defaultValue, policyName);
                }
                catch (Exception e)
                {
                    Logging.Debug(TraceCategory.Program, "Error Migrating Policy Index =" + row["PolicyIndex"], e);
                    throw;
                }
            }            
        }

        public void MigrateGroupPolicies()
        {
            Logging.Debug("Migrating Group Policies");

            // Sorting by group, policy and ArrayIndex keeps all array rows of one policy in one
            // group together and in order, which the run detection in UpdateGroupPolicy depends
            // on.
            DataSet ds = _primaryDatabase.SelectQuery(@"SELECT gp.ValueIndex, g.EnterpriseIndex, g.GroupIndex, gp.PolicyValue, gp.PolicyRange, p.PolicyIndex, p.PolicyDataTypeTemp, 
																p.PolicySubType, gp.arrayIndex, p.PolicyMultipleValue, p.PolicyRange as DefaultRange, gp.ComplexParentIndex, gp.ValueIndex
																FROM GroupPolicy gp INNER JOIN CydaNiaGroup g on gp.GroupIndex = g.GroupIndex
																INNER JOIN Policy p on gp.PolicyIndex = p.PolicyIndex
																ORDER BY g.GroupIndex, p.PolicyIndex, gp.ArrayIndex");

            // These hold the previous row's values: each row first flushes its predecessor through
            // UpdateGroupPolicy, then overwrites them with its own. The -1 and false starting
            // values make the first flush do nothing.
            int lastGroupIndex = -1;
            int lastPolicyIndex = -1;
            int enterpriseIndex = -1;
            int valueIndex = -1;
            int? complexParentIndex = -1;
            int groupIndex = -1;
            int policyIndex = -1;
            bool isMultipleValue = false;
            string policyDataType = string.Empty;
            string policyValue = string.Empty;
            string policyRange = string.Empty;

            PolicyIntegrityDataProcessor policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(_primaryDatabase);
            // One list collects an array run's values; UpdateGroupPolicy adds to it and empties it
            // after each save.
            List<string> arrayValues = new List<string>();

            foreach(DataRow row in ds.Tables[0].Rows)
            {
                try
                {
                    // Only the current group and policy are read before the flush, so
                    // UpdateGroupPolicy can compare them with the previous row to see whether a
                    // run ended.
                    groupIndex = (int)row["GroupIndex"];
                    policyIndex = (int)row["PolicyIndex"];

                    //array policy value found
                    UpdateGroupPolicy(isMultipleValue, policyDataType, arrayValues, policyValue, groupIndex, lastGroupIndex,
                                        policyIndex, lastPolicyIndex, valueIndex, policyIntegrityDataProcessor, enterpriseIndex, policyRange, complexParentIndex);

                    lastGroupIndex = groupIndex;
                    lastPolicyIndex = policyIndex;

                    isMultipleValue = (bool)row["PolicyMultipleValue"];
                    policyRange = row["PolicyRange"].ToString();
                    // The cast throws if the column is DBNull, and the catch below logs and
                    // rethrows. A stored -1 is passed on as a null parent.
                    complexParentIndex = (int)row["ComplexParentIndex"];

                    if(complexParentIndex == -1)
                    {
                        complexParentIndex = null;
                    }

                    // A group row with no range of its own takes the Policy table's range,
                    // selected as DefaultRange.
                    if (string.IsNullOrEmpty(policyRange))
                    {
                        policyRange = row["DefaultRange"].ToString();
                    }

                    policyValue = row["PolicyValue"].ToString();
                    valueIndex = (int)row["ValueIndex"];
                    enterpriseIndex = (int)row["EnterpriseIndex"];
                    policyDataType = row["PolicyDataTypeTemp"].ToString();

                    // Only the converted value and range are used here. The data type later
                    // compared with "String" stays the raw PolicyDataTypeTemp text.
                    ConvertChangedFields(policyDataType, row["PolicySubType"].ToString(), ref policyValue, ref policyRange);
                }
                catch (Exception e)
                {
                    Logging.Debug(TraceCategory.Program, "Error Migrating Group Policy Value =" + row["ValueIndex"], e);
                    throw;
                }
            }

            // Setting -1 makes the final flush see a new group and policy, so an array run still
            // open at the end is saved rather than deleted.
            groupIndex = -1;
            policyIndex = -1;
            //last policy
            UpdateGroupPolicy(isMultipleValue, policyDataType, arrayValues, policyValue, groupIndex, lastGroupIndex,
                                policyIndex, lastPolicyIndex, valueIndex, policyIntegrityDataProcessor, enterpriseIndex, policyRange, complexParentIndex);
            
        }

        /// <summary>
        /// Saves or discards the previous row: the value arguments describe that row, while
        /// groupIndex and policyIndex belong to the current one. Example with rows v10 "x" and v11
        /// "y" of one array policy, then v12 of another policy. v10's turn deletes row v10 because
        /// v11 continues the run. v11's turn sees the policy change and writes the list "x","y"
        /// into v11. The final call writes v12 alone.
        /// </summary>
        private void UpdateGroupPolicy(bool isMultipleValue, string policyDataType, List<string> arrayValues, string policyValue, int groupIndex, int lastGroupIndex,
                                        int policyIndex, int lastPolicyIndex, int valueIndex, PolicyIntegrityDataProcessor policyIntegrityDataProcessor, int enterpriseIndex,
                                        string policyRange, int? complexParentIndex)
        {
            //array policy value and found a new policy/value
            if (isMultipleValue && policyDataType == "String")
            {
                arrayValues.Add(policyValue);

                if (groupIndex != lastGroupIndex || policyIndex != lastPolicyIndex)
                {
                    // The whole run goes into the run's last row. The HMAC uses the last indexes
                    // because the current ones already belong to the next row.
                    policyValue = _serializationHelper.SerializeToXml(arrayValues);
                    Logging.Debug("Saving array value for policy " + lastPolicyIndex + " of: " + policyValue + "for value of " + valueIndex);
                    byte[] policyValueHmac = policyIntegrityDataProcessor.GetPolicyValueHmac(policyValue, lastPolicyIndex, enterpriseIndex, lastGroupIndex);
                    Logging.Debug("Updating array policy with x values:" + arrayValues.Count);
                    UpdateGroupPolicy(enterpriseIndex, valueIndex, policyRange, policyValue, policyValueHmac, complexParentIndex);

                    arrayValues.Clear();
                }
                else
                {
                    Logging.Debug("Found another array policy value not updating just yet: " + policyIndex + " groupIndex = " + groupIndex);
                    // just delete the now spare row
                    List<DbParameter> parameters = new List<DbParameter>();
                    parameters.Add(_primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, valueIndex));
                    // This row's value is already held in arrayValues, so the row is removed and
                    // only the run's last row remains.
                    _primaryDatabase.ExecuteCommand("Delete from grouppolicy where valueindex = @ValueIndex", parameters);
                }
            }
            else
            {
                // valueIndex is -1 only before any row has been read, so the first call writes
                // nothing.
                if (valueIndex != -1)
                {
                    byte[] policyValueHmac = policyIntegrityDataProcessor.GetPolicyValueHmac(policyValue, lastPolicyIndex, enterpriseIndex, lastGroupIndex);
                    UpdateGroupPolicy(enterpriseIndex, valueIndex, policyRange, policyValue, policyValueHmac, complexParentIndex);
                    arrayValues.Clear();
                }
            }
        }

        public void MigrateEnterprisePolicies()
        {
            Logging.Debug("Migrating Enterprise Policies");
            // Ascending ComplexParentIndex puts rows with a lower parent index, such as -1, ahead
            // of higher ones. Each flush also runs before the current row's parent lookup, so a
            // parent saved by that flush is already in _policyValueMap when its child looks it up.
            DataSet ds = _primaryDatabase.SelectQuery(@"SELECT ep.EnterpriseIndex, ep.PolicyIndex, ep.ArrayIndex, ep.PolicyValue, ep.PolicyRange, p.PolicyDataTypeTemp, 
																p.PolicySubType, p.PolicyMultipleValue, p.PolicyRange as DefaultRange, ep.ComplexParentIndex, ep.ValueIndex
																FROM EnterprisePolicy ep INNER JOIN Policy P on ep.PolicyIndex = p.PolicyIndex
																ORDER BY ep.complexparentindex, ep.EnterpriseIndex, p.PolicyIndex, ep.ArrayIndex");

            PolicyIntegrityDataProcessor policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor(_primaryDatabase);

            int lastEnterpriseIndex = -1;
            int lastPolicyIndex = -1;
            int enterpriseIndex = -1;
            // Holds the new ValueIndex of the previous row's complex parent, or null when that
            // parent has no map entry. It becomes the inserted row's ComplexParentIndex.
            int? valueIndex = null;
            int policyIndex = -1;
            int oldValueIndex = -1;
            bool isMultipleValue = false;
            string policyDataType = string.Empty;
            string policyValue = string.Empty;
            string policyRange = string.Empty;
            List<string> arrayValues = new List<string>();
            int arrayIndex = -1;
            int complexParentIndex = -1;
            int lastComplexParentIndex = -1;

            
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                try
                {
                    enterpriseIndex = (int)row["EnterpriseIndex"];
                    policyIndex = (int)row["PolicyIndex"];
                    // The parent is compared with the previous row's parent, so a change of parent
                    // also ends an array run even when enterprise and policy stay the same.
                    complexParentIndex = (int)row["ComplexParentIndex"];

                    //array policy value and found a new policy/value
                    UpdateEnterprisePolicy(isMultipleValue, policyDataType, arrayValues, policyValue, enterpriseIndex, lastEnterpriseIndex,
                                        policyIndex, lastPolicyIndex, policyIntegrityDataProcessor, arrayIndex, policyRange,
                                        valueIndex, oldValueIndex, complexParentIndex != lastComplexParentIndex);
                    
                    lastEnterpriseIndex = enterpriseIndex;
                    lastPolicyIndex = policyIndex;
                    lastComplexParentIndex = complexParentIndex;
                    isMultipleValue = (bool)row["PolicyMultipleValue"];
                    int oldComplexParentIndex = (int)row["ComplexParentIndex"];
                    // Kept as the key under which this row's new ValueIndex is mapped once the row
                    // is flushed.
                    oldValueIndex = (int)row["ValueIndex"];

                    //this allows us to look up the new complex parent index for parents being assigned policies
                    if (_policyValueMap.ContainsKey(oldComplexParentIndex))
                    {
                        // A parent is in the map only after it has been inserted and only under
                        // the old ValueIndex of a run's last row. Any other parent leaves the
                        // child with a null parent.
                        valueIndex = _policyValueMap[oldComplexParentIndex];
                    }
                    else
                    {
                        valueIndex = null;
                    }                    
                                           
                    policyRange = row["PolicyRange"].ToString();

                    if (String.IsNullOrEmpty(policyRange))
                    {
                        policyRange = row["DefaultRange"].ToString();
                    }

                    policyValue = row["PolicyValue"].ToString();
                    arrayIndex = (int)row["ArrayIndex"];
                    policyDataType = row["PolicyDataTypeTemp"].ToString();

                    ConvertChangedFields(row["PolicyDataTypeTemp"].ToString(), row["PolicySubType"].ToString(), ref policyValue, ref policyRange);
                }
                catch (Exception e)
                {
                    Logging.Debug(TraceCategory.Program, "Error Migrating Enterprise Policy Index =" + row["PolicyIndex"], e);
                    throw;
                }
            }

            // The same forced final flush as in the group pass; passing true for
            // complexParentChanged also closes any open array run.
            enterpriseIndex = -1;
            policyIndex = -1;
            //last policy
            UpdateEnterprisePolicy(isMultipleValue, policyDataType, arrayValues, policyValue, enterpriseIndex, lastEnterpriseIndex,
                                policyIndex, lastPolicyIndex, policyIntegrityDataProcessor, arrayIndex, policyRange,
                                valueIndex, oldValueIndex, true);
           
        }

        /// <summary>
        /// Inserts the previous row, or a finished array run, as a new GroupPolicy row carrying
        /// lastEnterpriseIndex and lastPolicyIndex, then records the old-to-new ValueIndex pair.
        /// Unlike the group pass, earlier rows of an array run are neither inserted nor deleted,
        /// and only the run's last old ValueIndex is mapped.
        /// </summary>
        private void UpdateEnterprisePolicy(bool isMultipleValue, string policyDataType, List<string> arrayValues, string policyValue, int enterpriseIndex, int lastEnterpriseIndex,
                                            int policyIndex, int lastPolicyIndex, PolicyIntegrityDataProcessor policyIntegrityDataProcessor, int arrayIndex,
                                            string policyRange, int? valueIndex, int oldValueIndex, bool complexParentChanged)
        {
            //array policy value and found a new policy/value
            if (isMultipleValue && policyDataType == "String")
            {
                arrayValues.Add(policyValue);

                if (enterpriseIndex != lastEnterpriseIndex || policyIndex != lastPolicyIndex || complexParentChanged)
                {
                    policyValue = _serializationHelper.SerializeToXml(arrayValues);
                    Logging.Debug("inserting array policy with x values:" + arrayValues.Count);
                    // This HMAC overload takes no group index, matching the insert, which sets no
                    // GroupIndex.
                    byte[] policyValueHmac = policyIntegrityDataProcessor.GetPolicyValueHmac(policyValue, lastPolicyIndex, lastEnterpriseIndex);
                    int newValueIndex = InsertGroupPolicy(lastEnterpriseIndex, lastPolicyIndex, arrayIndex, policyRange, policyValue, policyValueHmac, valueIndex);

                    //key is old value index, value is the new value index
                    if (!_policyValueMap.ContainsKey(oldValueIndex))
                    {
                        // Dictionary.Add throws on a duplicate key, so the check keeps the first
                        // mapping recorded for an old ValueIndex.
                        _policyValueMap.Add(oldValueIndex, newValueIndex);
                    }

                    arrayValues.Clear();
                }
                else
                {
                    Logging.Debug("Found another array policy value not inserting just yet: " + policyIndex);
                }
            }
            else
            {
                // lastEnterpriseIndex is -1 only on the first call, before any row has been read.
                if (lastEnterpriseIndex != -1)
                {
                    byte[] policyValueHmac = policyIntegrityDataProcessor.GetPolicyValueHmac(policyValue, lastPolicyIndex, lastEnterpriseIndex);
                    int newValueIndex = InsertGroupPolicy(lastEnterpriseIndex, lastPolicyIndex, arrayIndex, policyRange, policyValue, policyValueHmac, valueIndex);

                    if (!_policyValueMap.ContainsKey(oldValueIndex))
                    {
                        _policyValueMap.Add(oldValueIndex, newValueIndex);
                    }

                    arrayValues.Clear();
                }
            }
        }


        #region policy helpers
        /// <summary>
        /// Maps the legacy type name to PolicyDataType and converts value and range in place
        /// through the ref parameters; an unlisted name is treated as String. For "Boolean", the
        /// value " Yes " becomes "True" and the range "Yes,No" becomes an XML list of true and
        /// false. Number keeps its value text and turns its range into an XML int list. File and
        /// the default case reduce the range to one number through ConvertPolicyValueRangeToMax.
        /// </summary>
        private PolicyDataType ConvertChangedFields(string policyDataTypeString, string policySubType, ref string policyValue, ref string policyRange)
        {
            PolicyDataType policyDataType;

            switch (policyDataTypeString)
            {
                case "Complex":
                    policyDataType = PolicyDataType.Complex; 
                    policyValue = ConvertPolicyValueToBoolean(policyValue).ToString();
                    policyRange = _serializationHelper.SerializeToXml(ConvertPolicyValueRangeToBool(policyRange));
                    break;
                case "Boolean":
                    policyDataType = PolicyDataType.Boolean;
                    policyValue = ConvertPolicyValueToBoolean(policyValue).ToString();
                    policyRange = _serializationHelper.SerializeToXml(ConvertPolicyValueRangeToBool(policyRange));
                    break;
                case "Number":
                    policyDataType = PolicyDataType.Number;
                    policyRange = _serializationHelper.SerializeToXml(ConvertPolicyValueRangeToInt(policyRange));
                    break;
                case "IPAddress":
                    policyDataType = PolicyDataType.IPAddress;
                    policyRange = "15"; //!!!WARNING: policy range MUST be 15.  This is as defined in the policy master list file!!!
                    break;
                case "MultipleChoice":
                    policyDataType = PolicyDataType.MultipleChoice;
                    // The value is stored as the enum's integer text; an unknown name yields the
                    // integer of PolicyValueEnum.NULL.
                    policyValue = ((int)ConvertPolicyValueToEnum(policyValue)).ToString();
                    policyRange = _serializationHelper.SerializeToXml(ConvertPolicyValueRangeToEnum(policyRange));
                    break;
                case "MultipleSelect":
                    policyDataType = PolicyDataType.MultipleSelect;
                    // A MultipleSelect value is itself a comma list, so it is converted the same
                    // way as the range.
                    policyValue = _serializationHelper.SerializeToXml(ConvertPolicyValueRangeToEnum(policyValue));
                    policyRange = _serializationHelper.SerializeToXml(ConvertPolicyValueRangeToEnum(policyRange));
                    break;
                case "File":
                    if(!string.IsNullOrEmpty(policySubType))
                    {
                        policyDataType = PolicyDataType.File;
                    }
                    else
                    {
                        policyDataType = PolicyDataType.Folder;
                    }
                    policyRange = ConvertPolicyValueRangeToMax(policyRange);
                    break;
                default:
                    policyDataType = PolicyDataType.String;
                    policyRange = ConvertPolicyValueRangeToMax(policyRange);
                    break;
            }

            return policyDataType;
        }

        /// <summary>
        /// Writes the converted fields back to one Policy row by PolicyIndex and copies the row's
        /// PolicyName into LegacyPolicyName.
        /// </summary>
        private void UpdatePolicy(int policyIndex, PolicyDataType policyDataType, PolicyEnforcer policyEnforcer,
                                    string policyRange, string policyDefaultValue, string policyName)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyDataType", MAParameterDataType.Int, policyDataType));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyEnforcer", MAParameterDataType.Int, policyEnforcer));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.NVarChar, policyRange));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyDefaultValue", MAParameterDataType.NVarChar, policyDefaultValue));
            parameters.Add(_primaryDatabase.GetDbParameter("@LegacyPolicyName", MAParameterDataType.NVarChar, policyName));

            _primaryDatabase.ExecuteCommand( @"UPDATE Policy SET PolicyDataType = @PolicyDataType, PolicyEnforcer = @PolicyEnforcer, PolicyRange = @PolicyRange, PolicyDefaultValue = @PolicyDefaultValue, LegacyPolicyName = @LegacyPolicyName
							WHERE PolicyIndex = @PolicyIndex", parameters);
        }

        /// <summary>
        /// Rewrites an existing GroupPolicy row in place by ValueIndex, also setting its
        /// EnterpriseIndex and ComplexParentIndex.
        /// </summary>
        private void UpdateGroupPolicy(int enterpriseIndex, int ValueIndex, string policyRange, string policyValue, byte[] policyValueHmac, int? complexParentIndex)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@ValueIndex", MAParameterDataType.Int, ValueIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.NVarChar, policyRange));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.NVarChar, policyValue));
            parameters.Add(_primaryDatabase.GetDbParameter("@ComplexParentIndex", MAParameterDataType.Int, complexParentIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyValueHmac", MAParameterDataType.VarBinary, policyValueHmac));

            _primaryDatabase.ExecuteCommand( @"UPDATE GroupPolicy SET EnterpriseIndex = @EnterpriseIndex, PolicyRange = @PolicyRange, PolicyValue = @PolicyValue, PolicyValueHmac = @PolicyValueHmac, 
									ComplexParentIndex = @ComplexParentIndex, ModTimeStamp = GetUtcDate()
									WHERE ValueIndex = @ValueIndex", parameters);
        }

        /// <summary>
        /// The INSERT and SELECT Scope_Identity() run as one batch, so the identity returned is the
        /// one generated by this insert. It is parsed from text, and callers use it as the new
        /// row's ValueIndex.
        /// </summary>
        private int InsertGroupPolicy(int enterpriseIndex, int policyIndex, int arrayIndex, string policyRange, string policyValue, byte[] policyValueHmac, int? complexParentIndex)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@ArrayIndex", MAParameterDataType.Int, arrayIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyRange", MAParameterDataType.NVarChar, policyRange));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyValue", MAParameterDataType.NVarChar, policyValue));
            parameters.Add(_primaryDatabase.GetDbParameter("@PolicyValueHmac", MAParameterDataType.VarBinary, policyValueHmac));
            parameters.Add(_primaryDatabase.GetDbParameter("@ComplexParentIndex", MAParameterDataType.Int, complexParentIndex));

            return int.Parse(_primaryDatabase.SelectValue(@"INSERT INTO GroupPolicy (EnterpriseIndex, PolicyIndex, ArrayIndex, PolicyRange, PolicyValue, PolicyValueHmac, ComplexParentIndex, ModTimeStamp)
									VALUES(@EnterpriseIndex, @PolicyIndex, @ArrayIndex, @PolicyRange, @PolicyValue, @PolicyValueHmac, @ComplexParentIndex, GetUtcDate());
									SELECT Scope_Identity()", parameters).ToString());        
        }

        private bool ConvertPolicyValueToBoolean(string policyValue)
        {
            // Only "yes", ignoring case and surrounding spaces, gives true; anything else,
            // including "true" and an empty string, gives false.
            return policyValue.Trim().ToLower() == "yes";
        }

        private PolicyValueEnum ConvertPolicyValueToEnum(string policyValue)
        {
            try
            {
                // Any exception from the legacy lookup is logged as a warning and becomes
                // PolicyValueEnum.NULL, so an unknown name does not stop the migration.
                return PolicyValueEnumLegacyHelper.GetEnumValue(policyValue.Trim());
            }
            catch(Exception)
            {
                Logging.Post(Diagnostics.TraceCategory.Program, Diagnostics.ActivityLogLevel.Warning, Diagnostics.TraceMessage.MigrationUnrecognizedPolicyValue, policyValue);
                return PolicyValueEnum.NULL;
            }
        }

        private List<PolicyValueEnum> ConvertPolicyValueRangeToEnum(string policyRange)
        {
            List<PolicyValueEnum> valueEnumList = new List<PolicyValueEnum>();

            // Pieces are not trimmed here, because ConvertPolicyValueToEnum trims each one. An
            // empty range splits into one empty piece, so the list has at least one item.
            foreach(string value in policyRange.Split(','))
            {
                valueEnumList.Add(ConvertPolicyValueToEnum(value));
            }

            return valueEnumList;
        }

        private List<int> ConvertPolicyValueRangeToInt(string policyRange)
        {
            List<int> valueList = new List<int>();

            // A comma list is parsed strictly: int.Parse throws on a non-numeric or empty piece,
            // as in "1,", and the migration loop rethrows. A single value is parsed leniently: ""
            // or "abc" gives 0 and "255" gives 255.
            if (policyRange.Contains(","))
            {
                foreach (string value in policyRange.Split(','))
                {
                    valueList.Add(int.Parse(value));
                }
            }
            else
            {
                int intValue = 0;
                int.TryParse(policyRange, out intValue);
                valueList.Add(intValue);
            }

            return valueList;
        }

        private List<bool> ConvertPolicyValueRangeToBool(string policyRange)
        {
            List<bool> valueList = new List<bool>();

            // Each piece follows the same yes rule as ConvertPolicyValueToBoolean, so "Yes,
            // no,maybe" gives true, false, false.
            foreach (string value in policyRange.Split(','))
            {
                if (value.Trim().ToLower() == "yes")
                {
                    valueList.Add(true);
                }
                else
                {
                    valueList.Add(false);
                }
            }

            return valueList;
        }

        public string ConvertPolicyValueRangeToMax(string policyRange)
        {
            // The parsed list has at least one entry. A single entry is returned as is, so "255"
            // gives "255". With two or more entries the second is returned, so "1,64" and
            // "1,64,128" both give "64".
            List<int> intValues = ConvertPolicyValueRangeToInt(policyRange);

            if (intValues.Count == 1)
            {
                //group by limits
                return intValues[0].ToString();
            }
            else if (intValues.Count <= 1)
            {
                //security defaults
                return "0";
            }

            //retained (I.E. others)
            return intValues[1].ToString();
        }

        private PolicyEnforcer ConvertPolicyEnforcer(string enforcer)
        {
            try
            {
                // Enum.Parse matches member names case-sensitively and also accepts numeric text.
                // An empty or unknown value is logged as a warning and falls back to
                // PolicyEnforcer.EndPoint.
                return (PolicyEnforcer)Enum.Parse(typeof(PolicyEnforcer), enforcer);
            }
            catch (Exception)
            {
                Logging.Post(Diagnostics.TraceCategory.Program, Diagnostics.ActivityLogLevel.Warning, Diagnostics.TraceMessage.MigrationUnrecognizedPolicyEnforcer, enforcer);
                return PolicyEnforcer.EndPoint;
            }      
        }
         
        #endregion


        /// <summary>
        /// Copies each EnterprisePolicy file into GroupPolicyFile under the new ValueIndex from
        /// _policyValueMap. A file whose old ValueIndex has no entry, such as one on a non-final
        /// row of an array run, is skipped without a log entry.
        /// </summary>
        public void MigrateEnterpriseFilePolicies()
        {
            //get old values 
            DataSet oldData = _primaryDatabase.SelectQuery(@"SELECT FileIndex, ValueIndex FROM EnterprisePolicyFile");

            foreach (DataRow row in oldData.Tables[0].Rows)
            {
                int oldValueIndex = (int)row["ValueIndex"];

                if (_policyValueMap.ContainsKey(oldValueIndex))
                {
                    InsertEnterprisePolicyFileIntoGroupPolicyFile((int)row["FileIndex"], _policyValueMap[oldValueIndex]);
                }
            }
        }

        /// <summary>
        /// The copy runs wholly in SQL as INSERT ... SELECT, so the file block, its HMAC and the
        /// original ModTimestamp carry over unchanged and only ValueIndex is replaced.
        /// </summary>
        private void InsertEnterprisePolicyFileIntoGroupPolicyFile(int fileIndex, int newValueIndex)
        {
            //insert into new group policy file table
            List<DbParameter> parameters = new List<DbParameter>();
            parameters.Add(_primaryDatabase.GetDbParameter("@FileIndex", MAParameterDataType.Int, fileIndex));
            parameters.Add(_primaryDatabase.GetDbParameter("@NewValueIndex", MAParameterDataType.Int, newValueIndex));            

            _primaryDatabase.ExecuteCommand(@"INSERT INTO GroupPolicyFile (ValueIndex, FileName, Status, FileSize, FileBlock, FileBlockHmac, ModTimestamp) 
									SELECT @NewValueIndex, FileName, Status, FileSize, FileBlock, FileBlockHmac, ModTimestamp FROM EnterprisePolicyFile WHERE FileIndex = @FileIndex", parameters);
        }
    }
}
