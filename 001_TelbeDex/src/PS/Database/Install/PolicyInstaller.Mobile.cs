/*
 * Registers default policy definitions for two groups of mobile settings with one InsertPolicy
 * call per setting. Each call passes an index, display name, application, data type, enforcer,
 * allowed-values text and default-value text. Most calls also pass a trailing PolicyIndex that
 * names an entry inserted earlier in the same method, so the entries chain back to root entries
 * that pass none. Keeping the call order means no call names an entry that has not been inserted
 * yet. Allowed values are XML from _serializationHelper.SerializeToXml over small lists, except
 * for string and path entries, which pass a bare number as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using CydaNia.Security.Cryptography;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;

namespace CydaNia.PS.Database.Install
{
    /// <summary>
    /// This installer installs default policies.
    /// </summary>
    public partial class PolicyInstaller
    {

        /// <summary>
        /// Inserts the mobile firewall root first, since each of the eight later calls names either
        /// it or MobileFirewallPortFilterGroupPort as its trailing index.
        /// </summary>
        private void InsertMobileFirewallPolicies()
        {
            //************************ Mobile Firewall Policies *******************************************************

            InsertPolicy(PolicyIndex.MobileFirewall, "PPC", CydaNiaApplication.MobileFirewall, PolicyDataType.Boolean, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString());

            // Char entries here take the two-item boolean list {true, false} as allowed values,
            // and the default true.ToString() produces "True".
            InsertPolicy(PolicyIndex.MobileFirewallReportIntrusions, "Block DoS Attacks", CydaNiaApplication.MobileFirewall, PolicyDataType.Char, PolicyEnforcer.WindowsClient,
               _serializationHelper.SerializeToXml(new List<bool>() { true, false }), true.ToString(), PolicyIndex.MobileFirewall);

            InsertPolicy(PolicyIndex.MobileFirewallSoundAlarm, "Sound Alarm On Intrusion", CydaNiaApplication.MobileFirewall, PolicyDataType.Char, PolicyEnforcer.WindowsClient,
               _serializationHelper.SerializeToXml(new List<bool>() { true, false }), true.ToString(), PolicyIndex.MobileFirewall);

            // Integer entries pass a two-item list whose items bracket the default, here 1 and
            // 65535 around "5".
            InsertPolicy(PolicyIndex.MobileFirewallPerPortThreshold, "DoS Threshold per port", CydaNiaApplication.MobileFirewall, PolicyDataType.Integer, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<int>() { 1, 65535 }), "5", PolicyIndex.MobileFirewall);

            // Enumerator defaults are stored as the member's integer value through the int cast,
            // not its name. The default is always one of the two listed members.
            InsertPolicy(PolicyIndex.MobileFirewallIDSAction, "DoS Action", CydaNiaApplication.MobileFirewall, PolicyDataType.Enumerator, PolicyEnforcer.WindowsClient,
                 _serializationHelper.SerializeToXml(new List<PolicyValueEnum>() { PolicyValueEnum.MF_ActionBlockTraffic, PolicyValueEnum.MF_ActionBlockTrafficApplication }), ((int)PolicyValueEnum.MF_ActionBlockTraffic).ToString(), PolicyIndex.MobileFirewall);

            // Passes an extra trailing true that the calls before it do not pass. The next three
            // calls name this entry as their trailing index.
            InsertPolicy(PolicyIndex.MobileFirewallPortFilterGroupPort, "Port To Monitor", CydaNiaApplication.MobileFirewall, PolicyDataType.Boolean, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString(), PolicyIndex.MobileFirewall, true);

            // String entries skip XML serialization, pass "255" as bare text and default to an
            // empty string.
            InsertPolicy(PolicyIndex.MobileFirewallServicename, "Service Name", CydaNiaApplication.MobileFirewall, PolicyDataType.String, PolicyEnforcer.WindowsClient,
                "255", "", PolicyIndex.MobileFirewallPortFilterGroupPort);

            // The default here is the second listed member, MF_PortStatusBlockedPort, not the
            // first.
            InsertPolicy(PolicyIndex.MobileFirewallPorftStatus, "Port Status", CydaNiaApplication.MobileFirewall, PolicyDataType.Enumerator, PolicyEnforcer.WindowsClient,
                 _serializationHelper.SerializeToXml(new List<PolicyValueEnum>(){ PolicyValueEnum.MF_PortStatusTrustedPort, PolicyValueEnum.MF_PortStatusBlockedPort}), ((int)PolicyValueEnum.MF_PortStatusBlockedPort).ToString(), PolicyIndex.MobileFirewallPortFilterGroupPort);

            // Uses the same 1 to 65535 list as the per-port threshold but defaults to "1", the low
            // end.
            InsertPolicy(PolicyIndex.MobileFirewallMuiltpleGroupsPortNumber, "Port Number", CydaNiaApplication.MobileFirewall, PolicyDataType.Integer, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<int>() { 1, 65535 }), "1",
                PolicyIndex.MobileFirewallPortFilterGroupPort);

        }

        /// <summary>
        /// Builds two roots, MSCommon and MSPPC, which pass no trailing index; every other entry
        /// chains back to one of them. Both roots use application MSCommon. Only the first four
        /// calls pass PolicyEnforcer.MacClient, and every call after them passes WindowsClient.
        /// </summary>
        private void InsertMobileSentinalPolicies()
        {
            //************************ Mobile Sentinal Policies *******************************************************

            InsertPolicy(PolicyIndex.MSCommon, "Common", CydaNiaApplication.MSCommon, PolicyDataType.Boolean, PolicyEnforcer.MacClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString());

            // Sits under the MSCommon root and is itself named by the synchronization timeout
            // entry below, giving a three-level chain.
            InsertPolicy(PolicyIndex.MSCompliance, "Compliance", CydaNiaApplication.MSCommon, PolicyDataType.Boolean, PolicyEnforcer.MacClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString(), PolicyIndex.MSCommon);

            // The list starts at 0 rather than 1, and the default "1" sits near the low end.
            InsertPolicy(PolicyIndex.MSSynchronizationTimeout, "SynchronizationTimeout", CydaNiaApplication.MSCommon, PolicyDataType.Integer, PolicyEnforcer.MacClient,
                _serializationHelper.SerializeToXml(new List<int>() { 0, 65535 }), "1", PolicyIndex.MSCompliance);

            InsertPolicy(PolicyIndex.MSNetworkCompliance, "NetworkCompliance", CydaNiaApplication.MSCommon, PolicyDataType.Boolean, PolicyEnforcer.MacClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString(), PolicyIndex.MSCommon);

            // The three network compliance string entries share the "255" text and the empty
            // default, and all of them name MSNetworkCompliance.
            InsertPolicy(PolicyIndex.MSNCNetworkAddress, "ComplianceNetworkAddress", CydaNiaApplication.MSCommon, PolicyDataType.String, PolicyEnforcer.WindowsClient,
                "255", "", PolicyIndex.MSNetworkCompliance);

            InsertPolicy(PolicyIndex.MSNCNetworkMask, "ComplianceNetworkMask", CydaNiaApplication.MSCommon, PolicyDataType.String, PolicyEnforcer.WindowsClient,
                "255", "", PolicyIndex.MSNetworkCompliance);

            InsertPolicy(PolicyIndex.MSNCServerAddress, "ComplianceServerAddress", CydaNiaApplication.MSCommon, PolicyDataType.String, PolicyEnforcer.WindowsClient,
                "255", "", PolicyIndex.MSNetworkCompliance);

            // This second root reuses the display name "PPC" from the firewall root, but under
            // index MSPPC and application MSCommon.
            InsertPolicy(PolicyIndex.MSPPC, "PPC", CydaNiaApplication.MSCommon, PolicyDataType.Boolean, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString());

            InsertPolicy(PolicyIndex.MSPPCCompliance, "Compliance", CydaNiaApplication.MSCommon, PolicyDataType.Boolean, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString(), PolicyIndex.MSPPC);

            // Like MobileFirewallPortFilterGroupPort, this entry passes the extra trailing true,
            // and six later entries name it as their index.
            InsertPolicy(PolicyIndex.MSPPCComplianceObjectList, "PPCComplianceObjectList", CydaNiaApplication.MSCommon, PolicyDataType.Boolean, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString(), PolicyIndex.MSPPCCompliance, true);

            InsertPolicy(PolicyIndex.MSPPCComplianceNetworkRestriction, "PPCComplianceNetworkRestriction", CydaNiaApplication.MSCommon, PolicyDataType.Char, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true, false }), true.ToString(), PolicyIndex.MSPPCComplianceObjectList);

            // This entry is a child of the object list and is also the index named by the path and
            // run-flag entries that follow.
            InsertPolicy(PolicyIndex.MSPPCObjectAutoRestore, "PPCObjectAutoRestore", CydaNiaApplication.MSCommon, PolicyDataType.Boolean, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString(), PolicyIndex.MSPPCComplianceObjectList);

            // Combines File and Directory with a bitwise OR into one data-type value, and passes
            // "1024" instead of the "255" used by plain string entries.
            InsertPolicy(PolicyIndex.MSPPCObjectAutoRestorePath, "PPCAutoRestoreObject", CydaNiaApplication.MSCommon, PolicyDataType.File | PolicyDataType.Directory, PolicyEnforcer.WindowsClient,
                "1024", "", PolicyIndex.MSPPCObjectAutoRestore);

            // The default is the first listed member, stored as its integer value.
            InsertPolicy(PolicyIndex.MSPPCObjectAutoRestoreRunFlag, "PPCAutoRestoreObjectRunFlag", CydaNiaApplication.MSCommon, PolicyDataType.Enumerator, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<PolicyValueEnum>() { PolicyValueEnum.MS_PPCAutoRestoreRunFlagOnLoad, PolicyValueEnum.MS_PPCAutoRestoreRunFlagOnLogonAfterLogin }), ((int)PolicyValueEnum.MS_PPCAutoRestoreRunFlagOnLoad).ToString(), PolicyIndex.MSPPCObjectAutoRestore);

            InsertPolicy(PolicyIndex.MSPPCObjectComplianceInfo, "PPCObjectComplianceInfo", CydaNiaApplication.MSCommon, PolicyDataType.String, PolicyEnforcer.WindowsClient,
                "255", "", PolicyIndex.MSPPCComplianceObjectList);

            InsertPolicy(PolicyIndex.MSPPCObjectName, "PPCObjectName", CydaNiaApplication.MSCommon, PolicyDataType.String, PolicyEnforcer.WindowsClient,
                "255", "", PolicyIndex.MSPPCComplianceObjectList);

            InsertPolicy(PolicyIndex.MSPPCObjectVersion, "PPCObjectVersion", CydaNiaApplication.MSCommon, PolicyDataType.String, PolicyEnforcer.WindowsClient,
                "255", "", PolicyIndex.MSPPCComplianceObjectList);

            InsertPolicy(PolicyIndex.MSPPCRemediationURL, "PPCRemediationURL", CydaNiaApplication.MSCommon, PolicyDataType.String, PolicyEnforcer.WindowsClient,
                "255", "", PolicyIndex.MSPPCComplianceObjectList);

            // These four Char entries default to false.ToString(), which is "False". The other
            // Char entries in this document default to "True".
            InsertPolicy(PolicyIndex.MSPPCDisableBluetooth, "PPCDisableBluetooth", CydaNiaApplication.MSCommon, PolicyDataType.Char, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true, false }), false.ToString(), PolicyIndex.MSPPC);

            InsertPolicy(PolicyIndex.MSPPCDisableCamera, "PPCDisableCamera", CydaNiaApplication.MSCommon, PolicyDataType.Char, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true, false }), false.ToString(), PolicyIndex.MSPPC);

            InsertPolicy(PolicyIndex.MSPPCDisableOBEX, "PPCDisableOBEX", CydaNiaApplication.MSCommon, PolicyDataType.Char, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true, false }), false.ToString(), PolicyIndex.MSPPC);

            InsertPolicy(PolicyIndex.MSPPCDisableNewApps, "PPCDisableNewApps", CydaNiaApplication.MSCommon, PolicyDataType.Char, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true, false }), false.ToString(), PolicyIndex.MSPPC);

            // Hangs directly under the MSPPC root beside the Disable entries, and is the parent of
            // the two interval entries that follow.
            InsertPolicy(PolicyIndex.MSDeviceManagement, "DeviceManagement", CydaNiaApplication.MSCommon, PolicyDataType.Boolean, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString(), PolicyIndex.MSPPC);

            // Both interval entries share the list {0, 365}, with defaults "30" and "7" inside it.
            InsertPolicy(PolicyIndex.MSCollectDeviceAttributesInterval, "CollectDeviceAttributesInterval", CydaNiaApplication.MSCommon, PolicyDataType.Integer, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<int>() { 0, 365 }), "30", PolicyIndex.MSDeviceManagement);

            InsertPolicy(PolicyIndex.MSCollectDirectoryInfoInterval, "CollectDirectoryInfoInterval", CydaNiaApplication.MSCommon, PolicyDataType.Integer, PolicyEnforcer.WindowsClient,
                _serializationHelper.SerializeToXml(new List<int>() { 0, 365 }), "7", PolicyIndex.MSDeviceManagement);
        }
    }
}
