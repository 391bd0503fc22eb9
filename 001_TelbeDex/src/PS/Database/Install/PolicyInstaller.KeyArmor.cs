/*
 * Seeds the KeyArmor policy definitions by calling InsertPolicy once per policy, in a fixed order,
 * with every entry tagged CydaNiaApplication.KeyArmor. The policies form five groups. Each group
 * opens with a Boolean entry inserted with a null parent, followed by entries that pass that
 * entry's index as their parent. Allowed-value lists go through the shared _serializationHelper
 * into XML strings before being passed. String-typed entries put a plain length-like number in
 * that slot instead. Defaults are passed as text, so booleans and enum members arrive as their
 * ToString() output.
 */
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.ClientTypes;
using System.Collections.Generic;

namespace CydaNia.PS.Database.Install
{
    public partial class PolicyInstaller
    {
        /// <summary>
        /// Each call passes arguments in this order: index, stored name, application, data type,
        /// enforcer, restriction text, default text, parent index, and a final flag. Within every
        /// group the parent is inserted before any entry that names it.
        /// </summary>
        private void InsertKeyArmorPolicies()
        {
            PolicyIndex antivirusIndex = PolicyIndex.AvScanAlertPolicy;
            string antivirusStr = "AntiVirus";
            CydaNiaApplication keyarmorApp = CydaNiaApplication.KeyArmor;
            PolicyDataType booleanPolicy = PolicyDataType.Boolean;
            PolicyEnforcer userplusadminPolicy = PolicyEnforcer.UserPlusAdmin;
            // Top-level Boolean switches get a one-element list holding only true, while their
            // BooleanAttribute children get both true and false.
            string antivirusRestriction = _serializationHelper.SerializeToXml(
                new List<bool>
                {
                    true
                });
            // true.ToString() yields "True" with a capital T, so the default is stored in .NET's
            // boolean text form rather than lowercase.
            InsertPolicy(antivirusIndex, antivirusStr, keyarmorApp, booleanPolicy, userplusadminPolicy, antivirusRestriction, true.ToString(), null, false);

            PolicyIndex infectedfileactionIndex = PolicyIndex.InfectedFileAction;
            string infectedfileactionStr = "InfectedFileAction";
            PolicyDataType listEnumPolicy = PolicyDataType.List;
            PolicyEnforcer userPlusAdminPolicy = PolicyEnforcer.UserPlusAdmin;
            // The two listed enum members are the only choices offered, and the default passed
            // below must be one of them.
            string infectedrestriction = _serializationHelper.SerializeToXml(
                new List<PolicyValueEnum>
                {
                    PolicyValueEnum.Delete,
                    PolicyValueEnum.Quarantine
                });
            // PolicyValueEnum.Delete.ToString() gives the member name "Delete", which matches the
            // first entry of the serialized list. The parent AvScanAlertPolicy places this under
            // the antivirus switch inserted just above.
            InsertPolicy(infectedfileactionIndex, infectedfileactionStr, keyarmorApp, listEnumPolicy, userPlusAdminPolicy, infectedrestriction, PolicyValueEnum.Delete.ToString(),
                        PolicyIndex.AvScanAlertPolicy, false);

            PolicyIndex sepAlwaysRepairInfectedFirstIndex = PolicyIndex.SepAlwaysRepairInfectedFirst;
            string alwaysRepairInfectedFirstStr = "RepairInfectedFileFirst";
            // BooleanAttribute is used for child toggles that need both values allowed, unlike the
            // Boolean type used for the group switches.
            PolicyDataType booleanAttributePolicy = PolicyDataType.BooleanAttribute;
            PolicyEnforcer userPlusAdminEnforcer = PolicyEnforcer.UserPlusAdmin;
            string repairInfectedRestriction = _serializationHelper.SerializeToXml(
                new List<bool>
                {
                    true,
                    false
                });
            InsertPolicy(sepAlwaysRepairInfectedFirstIndex, alwaysRepairInfectedFirstStr, keyarmorApp, booleanAttributePolicy, userPlusAdminEnforcer, repairInfectedRestriction, true.ToString(),
                        PolicyIndex.AvScanAlertPolicy, false);

            // The integer restriction is a two-element list. The default "1" lies between the
            // listed values 0 and 9999, and the other integer entries keep the same pattern, e.g.
            // "15" within 1 and 999.
            InsertPolicy(PolicyIndex.AVUpdateFrequency, "UpdateFrequency", keyarmorApp, PolicyDataType.Integer, PolicyEnforcer.UserPlusAdmin,
                        _serializationHelper.SerializeToXml(new List<int> { 0, 9999 }), "1",
                        PolicyIndex.AvScanAlertPolicy, false);

            // Here the restriction slot carries the plain text "255" and the default slot carries
            // a serialized empty string list. This is one of only two calls in the method that
            // pass true as the final argument.
            InsertPolicy(PolicyIndex.AVUpdateSource, "UpdateSource", keyarmorApp, PolicyDataType.String, PolicyEnforcer.UserPlusAdmin, "255",
            _serializationHelper.SerializeToXml(new List<string>()),
                PolicyIndex.AvScanAlertPolicy, true);

            PolicyIndex keyarmorIndex = PolicyIndex.KeyArmorPolicy;
            string keyarmorStr = "KeyArmor";
            PolicyDataType booleanPolicyType = PolicyDataType.Boolean;

            // Despite its name, this variable holds PolicyEnforcer.UserPlusAdmin, the same value
            // used by nearly every call here.
            PolicyEnforcer userOrAdminPolicy = PolicyEnforcer.UserPlusAdmin;
            string enabledRestriction = _serializationHelper.SerializeToXml(
                new List<bool>
            {
                true
            });
            // This opens the second group. The KeyArmorPolicy index inserted here is passed as the
            // parent by the two calls that follow.
            InsertPolicy(keyarmorIndex, keyarmorStr, keyarmorApp, booleanPolicyType, userOrAdminPolicy, enabledRestriction, true.ToString(), null, false);

            InsertPolicy(PolicyIndex.KeyArmorInactivityTimeoutPolicy, "InactivityTimeout", keyarmorApp, PolicyDataType.Integer, PolicyEnforcer.UserPlusAdmin,
                        _serializationHelper.SerializeToXml(new List<int> { 1, 999 }), "15",
                        PolicyIndex.KeyArmorPolicy, false);
            // Both the DeadManSwitch default and the IfFound and SupportInfo defaults further down
            // are the empty string "", not serialized XML.
            InsertPolicy(PolicyIndex.KeyArmorDeadManSwitch, "DeadManSwitch", keyarmorApp, PolicyDataType.String, PolicyEnforcer.UserPlusAdmin, "255", "",
                        PolicyIndex.KeyArmorPolicy, false);

            PolicyIndex loginIndex = PolicyIndex.LoginPolicy;
            string loginStr = "Login";
            string loginEnabledRestriction = _serializationHelper.SerializeToXml(
                new List<bool>
                {
                    true
                });
            // The Login group reuses booleanPolicyType and userOrAdminPolicy from the KeyArmor
            // block rather than declaring its own.
            InsertPolicy(loginIndex, loginStr, keyarmorApp, booleanPolicyType, userOrAdminPolicy, loginEnabledRestriction, true.ToString(), null, false);

            // Default "5" sits between the listed 0 and 100. The lockout entry that follows uses
            // the much wider pair 0 and 999999 with default "1".
            InsertPolicy(PolicyIndex.LoginFailedEntryAllowed, "FailedAttemptsAllowed", keyarmorApp, PolicyDataType.Integer, PolicyEnforcer.UserPlusAdmin,
                        _serializationHelper.SerializeToXml(new List<int> { 0, 100 }), "5",
                        PolicyIndex.LoginPolicy, false);
            InsertPolicy(PolicyIndex.LoginFailedEntryTimeDelayForLockout, "LockDeviceTimeDelay", keyarmorApp, PolicyDataType.Integer, PolicyEnforcer.UserPlusAdmin,
                        _serializationHelper.SerializeToXml(new List<int> { 0, 999999 }), "1",
                        PolicyIndex.LoginPolicy, false);

            PolicyIndex loginLockoutActionIndex = PolicyIndex.LoginLockoutAction;
            string lockoutactionStr = "DeviceLockoutAction";
            string lockoutactionRestriction = _serializationHelper.SerializeToXml(
                new List<PolicyValueEnum>
                {
                    PolicyValueEnum.Message,
                    PolicyValueEnum.SecurityEvent,
                    PolicyValueEnum.Logoff
                });
            // Logoff, the last of the three listed actions, is chosen as the default.
            // listEnumPolicy is the PolicyDataType.List value declared in the antivirus block.
            InsertPolicy(loginLockoutActionIndex, lockoutactionStr, keyarmorApp, listEnumPolicy, userOrAdminPolicy, lockoutactionRestriction, PolicyValueEnum.Logoff.ToString(),
                        PolicyIndex.LoginPolicy, false);

            PolicyIndex loginForceAuthenticationwViaLogonGUIIndex = PolicyIndex.LoginAuthenticationMethods;
            string forceAuthenticationStr = "AuthenticationMethods";
            // Flags differs from List in how its default is supplied: below, the default is a
            // serialized list holding only UserPasswordLogin rather than a single member name. Any
            // subset of the five listed methods is expressed the same way.
            PolicyDataType flagPolicy = PolicyDataType.Flags;
            string forceAuthRestriction = _serializationHelper.SerializeToXml(
                new List<PolicyValueEnum>
                {
                    PolicyValueEnum.UserPasswordLogin,
                    PolicyValueEnum.TPMDeviceBased,
                    PolicyValueEnum.PreBootAuthentication,
                    PolicyValueEnum.SmartCardLogin,
                    PolicyValueEnum.Fingerprint
                });
            // Unlike the List entries, whose defaults come from PolicyValueEnum.ToString(), this
            // default goes through SerializeToXml. A maintainer changing the default must keep it
            // in list form.
            InsertPolicy(loginForceAuthenticationwViaLogonGUIIndex, forceAuthenticationStr, keyarmorApp, flagPolicy, userOrAdminPolicy,
                         forceAuthRestriction,
                         _serializationHelper.SerializeToXml(
                            new List<PolicyValueEnum>
                            {
                                PolicyValueEnum.UserPasswordLogin
                            }),
                        PolicyIndex.LoginPolicy, false);

            // The stored name "AllowOneUserPerDevice" does not match the index name
            // LoginAllowMultipleUsersWithSameLogon. Both are passed exactly as written, so
            // renaming either one changes what gets stored.
            PolicyIndex loginAllowMultipleUsersWithSameLogonPolicyIndex = PolicyIndex.LoginAllowMultipleUsersWithSameLogon;
            string loginAllowMultipleUsersWithSameLogonStr = "AllowOneUserPerDevice";
            // PolicyEnforcer.User is used only by this call and the PasswordSharing call after it.
            // Every other policy in the method uses UserPlusAdmin.
            PolicyEnforcer userOnlyPolicy = PolicyEnforcer.User;

            string loginAllowMultipleUsersWithSameLogonRestriction = _serializationHelper.SerializeToXml(
                new List<bool>
                {
                    true,
                    false
                });
            // Both user-enforced entries default to false.ToString(), giving "False".
            InsertPolicy(loginAllowMultipleUsersWithSameLogonPolicyIndex, loginAllowMultipleUsersWithSameLogonStr, keyarmorApp, booleanAttributePolicy, userOnlyPolicy,
                         loginAllowMultipleUsersWithSameLogonRestriction, false.ToString(),
                         PolicyIndex.LoginPolicy, false);

            PolicyIndex loginPasswordAlreadyUsedPolicyIndex = PolicyIndex.LoginPasswordSharing;
            string loginPasswordAlreadyUsedStr = "PasswordSharing";

            string loginPasswordAlreadyUsedRestriction = _serializationHelper.SerializeToXml(
                new List<bool>
                {
                    true,
                    false
                });
            InsertPolicy(loginPasswordAlreadyUsedPolicyIndex, loginPasswordAlreadyUsedStr, keyarmorApp, booleanAttributePolicy, userOnlyPolicy,
                         loginPasswordAlreadyUsedRestriction, false.ToString(),
                         PolicyIndex.LoginPolicy, false);

            PolicyIndex preBootAuthenticationIndex = PolicyIndex.PreBootAuthentication;
            // The PreBootAuthentication index is stored under the name "NoticeMessages". The four
            // notice entries that follow name this index as their parent.
            string prebootauthenticationStr = "NoticeMessages";
            string prebootauthenticationFlagRestriction = _serializationHelper.SerializeToXml(
                new List<bool>
                {
                    true
                });
            InsertPolicy(preBootAuthenticationIndex, prebootauthenticationStr, keyarmorApp, booleanPolicy, userOrAdminPolicy,
                         prebootauthenticationFlagRestriction, true.ToString(), null, false);

            PolicyIndex showLegalNoticeOnInsertion = PolicyIndex.PreBootAuthenticationShowLegalNotice;
            string showLegalNoticeOnInsertionStr = "ShowLegalNoticeOnInsertion";
            string showLegalNoticeOnInsertionRestriction = _serializationHelper.SerializeToXml(
                new List<bool>
                {
                    true,
                    false
                });
            // ShowLegalNoticeOnInsertion defaults to "False", so the notice text defined below is
            // off unless this value is changed.
            InsertPolicy(showLegalNoticeOnInsertion, showLegalNoticeOnInsertionStr, keyarmorApp, booleanAttributePolicy, userOrAdminPolicy, showLegalNoticeOnInsertionRestriction,
                         false.ToString(), PolicyIndex.PreBootAuthentication, false);

            // The IfFound and SupportInfo text entries pass "4096" in the restriction slot, while
            // LegalNotice passes "255".
            InsertPolicy(PolicyIndex.PreBootAuthenticationIfFound, "IfFound", keyarmorApp, PolicyDataType.String, PolicyEnforcer.UserPlusAdmin, "4096", "",
            PolicyIndex.PreBootAuthentication, false);

            InsertPolicy(PolicyIndex.PreBootAuthenticationSupportInfo, "SupportInfo", keyarmorApp, PolicyDataType.String, PolicyEnforcer.UserPlusAdmin, "4096", "",
            PolicyIndex.PreBootAuthentication, false);

            // LegalNotice is the only MultiLineString entry and the second call here with a final
            // argument of true. Its default is string.Empty, the same value as the "" used by the
            // other text entries.
            InsertPolicy(PolicyIndex.PreBootAuthenticationLegalNotice, "LegalNotice", keyarmorApp, PolicyDataType.MultiLineString, PolicyEnforcer.UserPlusAdmin, "255", string.Empty,
            PolicyIndex.PreBootAuthentication, true);

            PolicyIndex policyServerConnection = PolicyIndex.PolicyServerConnection;
            string policyserverStr = "PolicyServerConnection";
            string policyConnectionRestriction = _serializationHelper.SerializeToXml(
                new List<bool>
                {
                    true
                });
            // This opens the last group. Every server-communication entry below passes
            // PolicyServerConnection as its parent.
            InsertPolicy(policyServerConnection, policyserverStr, keyarmorApp, booleanPolicy, userOrAdminPolicy, policyConnectionRestriction, true.ToString(), null, false);

            PolicyIndex serverCommsConnectionRequired = PolicyIndex.ServerCommsConnectionRequired;
            string serverCommsConnectionRequiredStr = "MustBeConnectToPolicyServer";
            string serverCommsConnectionRequiredRestriction = _serializationHelper.SerializeToXml(
                new List<bool>
                {
                    true,
                    false
                });
            // Defaults to "False", so by default a connection to the policy server is not
            // required.
            InsertPolicy(serverCommsConnectionRequired, serverCommsConnectionRequiredStr, keyarmorApp, booleanAttributePolicy, userOrAdminPolicy,
                         serverCommsConnectionRequiredRestriction,
                         false.ToString(), PolicyIndex.PolicyServerConnection, false);

            PolicyIndex serverCommsCheckInInterval = PolicyIndex.ServerCommsCheckInInterval;
            string serverCommsCheckInIntervalStr = "OfflineTimeBeforeForcedConnection";
            PolicyDataType integerPolicy = PolicyDataType.Integer;
            string serverCommsCheckInIntervalRestriction = _serializationHelper.SerializeToXml(
                new List<int>
                {
                    0, 999
                });
            // The default 360 falls between the listed 0 and 999, like the other integer entries.
            // integerPolicy is declared here and is reused only by the next call.
            InsertPolicy(serverCommsCheckInInterval, serverCommsCheckInIntervalStr, keyarmorApp, integerPolicy, userOrAdminPolicy,
                         serverCommsCheckInIntervalRestriction,
                         360.ToString(), PolicyIndex.PolicyServerConnection, false);

            PolicyIndex secondaryServerCommsConnectionActionDelay = PolicyIndex.SecondaryServerCommsConnectionActionDelay;
            string secondaryServerCommsConnectionActionDelayStr = "SecondaryActionPeriod";
            string secondaryServerCommsConnectionActionDelayRestriction = _serializationHelper.SerializeToXml(
                new List<int>
                {
                    0, 999
                });
            // The secondary delay defaults to 0, which equals the lower of its two listed values.
            InsertPolicy(secondaryServerCommsConnectionActionDelay, secondaryServerCommsConnectionActionDelayStr, keyarmorApp, integerPolicy, userOrAdminPolicy,
                         secondaryServerCommsConnectionActionDelayRestriction,
                         0.ToString(), PolicyIndex.PolicyServerConnection, false);

            PolicyIndex ServerCommsLockoutActionForCheckInIntervalPassed = PolicyIndex.ServerCommsLockoutActionForCheckInIntervalPassed;
            string serverCommsActionDueToNoContactStr = "ActionDueToNoContact";
            // The primary no-contact actions are SecurityEvent, Logoff and Disabled, and the
            // default is Logoff.
            string serverCommsLockoutActionForCheckInIntervalPassedRestriction = _serializationHelper.SerializeToXml(
                new List<PolicyValueEnum>
                {
                    PolicyValueEnum.SecurityEvent,
                    PolicyValueEnum.Logoff,
                    PolicyValueEnum.Disabled
                });
            InsertPolicy(ServerCommsLockoutActionForCheckInIntervalPassed, serverCommsActionDueToNoContactStr, keyarmorApp, listEnumPolicy, userOrAdminPolicy,
                         serverCommsLockoutActionForCheckInIntervalPassedRestriction, PolicyValueEnum.Logoff.ToString(), PolicyIndex.PolicyServerConnection, false);

            PolicyIndex serverCommsSecondaryLockoutActionForSecondaryCheckInIntervalPassed = PolicyIndex.ServerCommsSecondaryLockoutActionForSecondaryCheckInIntervalPassed;
            string serverCommsSecondaryLockoutActionForSecondaryCheckInIntervalStr = "SecondaryActionDueToNoContact";
            // The secondary list swaps SecurityEvent for None and defaults to None, so by default
            // only the primary action is taken when contact lapses.
            string serverCommsSecondaryLockoutActionForSecondaryCheckInIntervalRestriction = _serializationHelper.SerializeToXml(
                new List<PolicyValueEnum>
                {
                    PolicyValueEnum.None,
                    PolicyValueEnum.Logoff,
                    PolicyValueEnum.Disabled
                });
            InsertPolicy(serverCommsSecondaryLockoutActionForSecondaryCheckInIntervalPassed, serverCommsSecondaryLockoutActionForSecondaryCheckInIntervalStr, keyarmorApp,
                         listEnumPolicy, userOrAdminPolicy,
                         serverCommsSecondaryLockoutActionForSecondaryCheckInIntervalRestriction, PolicyValueEnum.None.ToString(), PolicyIndex.PolicyServerConnection, false);
        }
    }
}
