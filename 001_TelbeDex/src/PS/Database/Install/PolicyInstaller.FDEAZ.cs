/*
 * Registers the agent policies for the FDEAZ feature by forwarding each definition, unchanged, to
 * _policyUtil. Each definition sets an index, a legacy name, the owning application, a data type,
 * an enforcer, an XML-serialized range, a default and optionally a parent policy.
 */
using System.Collections.Generic;


using CydaNia.Diagnostics;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.ClientTypes.Policy;

using CydaNia.PS.Database.Upgrade;
using CydaNia.PS.Database;


namespace CydaNia.PS.Database.Install
{
    public partial class PolicyInstaller
    {

        private void InsertFDEAZPolicies()
        {
            Logging.Debug("InsertFDEAZPolicies");
            // AgentFDEAZEnable is the parent of both sync-interval policies and is inserted first;
            // it is the only one here enforced by the server and not by FDEFwDriver.
            InsertPolicy(PolicyIndex.AgentFDEAZEnable, "Agent", CydaNiaApplication.Agent, PolicyDataType.UPT_Boolean, PolicyEnforcer.Server, _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), null, false);
            // User sync allows 1 to 7 with default "1"; master sync allows 0 to 30 with default
            // "15".
            InsertPolicy(PolicyIndex.AgentSyncUserPeriod, "SyncInterval", CydaNiaApplication.Agent, PolicyDataType.UPT_Number, PolicyEnforcer.FDEFwDriver, _serializationHelper.SerializeToXml(new List<int> { 1, 7 }), "1", PolicyIndex.AgentFDEAZEnable, false);
            InsertPolicy(PolicyIndex.AgentSyncMasterPeriod, "SyncInterval", CydaNiaApplication.Agent, PolicyDataType.UPT_Number, PolicyEnforcer.FDEFwDriver, _serializationHelper.SerializeToXml(new List<int> { 0, 30 }), "15", PolicyIndex.AgentFDEAZEnable, false);

            // AgentFdeHxEnable is the parent of the three encryption settings that follow.
            InsertPolicy(PolicyIndex.AgentFdeHxEnable, "Encryption", CydaNiaApplication.Agent, PolicyDataType.UPT_Boolean, PolicyEnforcer.FDEFwDriver, _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), null, false);
            InsertPolicy(PolicyIndex.AgentFdeHxEncryptionScope, "EncryptionOnlyUsedSpace", CydaNiaApplication.Agent, PolicyDataType.UPT_Checkbox, PolicyEnforcer.FDEFwDriver, _serializationHelper.SerializeToXml(new List<bool> { true, false }), true.ToString(), PolicyIndex.AgentFdeHxEnable, false);
            // The default is written as the integer value of the AES256 member as text, while the
            // range lists the enum members themselves.
            InsertPolicy(PolicyIndex.AgentFdeHxEncryptionMode, "EncryptionKeySize", CydaNiaApplication.Agent, PolicyDataType.UPT_Enumeration, PolicyEnforcer.FDEFwDriver, _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.Hx_EncryptionMode_AES128, PolicyValueEnum.Hx_EncryptionMode_AES256 }), ((int)PolicyValueEnum.Hx_EncryptionMode_AES256).ToString(), PolicyIndex.AgentFdeHxEnable, false);
            InsertPolicy(PolicyIndex.AgentFdeHxEncryptionMedia, "EncryptDevice", CydaNiaApplication.Agent, PolicyDataType.UPT_Checkbox, PolicyEnforcer.FDEFwDriver, _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), PolicyIndex.AgentFdeHxEnable, false);
        }

        /// <summary>
        /// Keeps the call sites short; a missing parent defaults to null and multiple values to
        /// false, and both are passed on as given.
        /// </summary>
        private void InsertPolicy(PolicyIndex policyIndex, string legacyPolicyName, CydaNiaApplication application, PolicyDataType policyDataType, PolicyEnforcer policyEnforcer, string policyRange, string policyDefaultValue, PolicyIndex? policyParentId = null, bool policyMultipleValue = false)
        {
            _policyUtil.InsertPolicy(policyIndex, legacyPolicyName, application, policyDataType, policyEnforcer, policyRange, policyDefaultValue, policyParentId, policyMultipleValue);
        }
    }
}
