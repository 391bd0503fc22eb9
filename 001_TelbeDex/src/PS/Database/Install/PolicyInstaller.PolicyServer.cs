using System.Collections.Generic;

using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.ClientTypes.Policy;

namespace CydaNia.PS.Database.Install
{
    public partial class PolicyInstaller
    {

        private void InsertPolicyServerPolicies()
        {
            // Required - Default policies
            PolicyIndex accessControlPolicyIndex = PolicyIndex.AccessControl;
            string accessControlPolicyName = "Administrator";
            CydaNiaApplication accessControlPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType accessControlPolicySubTypeDataType = PolicyDataType.Boolean;
            PolicyEnforcer accessControlPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string accessControlDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true });
            InsertPolicy(accessControlPolicyIndex, accessControlPolicyName, accessControlPolicyApplication, accessControlPolicySubTypeDataType, accessControlPolicyEnforcer, accessControlDefaultValue, true.ToString());

            PolicyIndex addDevicesPolicyIndex = PolicyIndex.AccessControlAddDevices;
            string addDevicesPolicyName = "AddDevices";
            CydaNiaApplication addDevicesPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType addDevicesPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer addDevicesPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string addDevicesDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(addDevicesPolicyIndex, addDevicesPolicyName, addDevicesPolicyApplication, addDevicesPolicySubTypeDataType, addDevicesPolicyEnforcer, addDevicesDefaultValue, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex addModifyGroupsPolicyIndex = PolicyIndex.AccessControlAddModifyGroups;
            string addModifyGroupsPolicyName = "AddModifyGroups";
            CydaNiaApplication addModifyGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType addModifyGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer addModifyGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string addModifyGroupsDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(addModifyGroupsPolicyIndex, addModifyGroupsPolicyName, addModifyGroupsPolicyApplication, addModifyGroupsPolicySubTypeDataType, addModifyGroupsPolicyEnforcer, addModifyGroupsDefaultValue, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex addUsersPolicyIndex = PolicyIndex.AccessControlAddUsers;
            string addUsersPolicyName = "AddUsers";
            CydaNiaApplication addUsersPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType addUsersPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer addUsersPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string addUsersDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(addUsersPolicyIndex, addUsersPolicyName, addUsersPolicyApplication, addUsersPolicySubTypeDataType, addUsersPolicyEnforcer, addUsersDefaultValue, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex changePoliciesPolicyIndex = PolicyIndex.AccessControlChangePolicies;
            string changePoliciesPolicyName = "ChangePolicies";
            CydaNiaApplication changePoliciesPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType changePoliciesPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer changePoliciesPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string changePoliciesDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(changePoliciesPolicyIndex, changePoliciesPolicyName, changePoliciesPolicyApplication, changePoliciesPolicySubTypeDataType, changePoliciesPolicyEnforcer, changePoliciesDefaultValue, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex copyPasteGroupsPolicyIndex = PolicyIndex.AccessControlCopyPasteGroups;
            string copyPasteGroupsPolicyName = "CopyPasteGroups";
            CydaNiaApplication copyPasteGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType copyPasteGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer copyPasteGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string copyPasteGroupsDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(copyPasteGroupsPolicyIndex, copyPasteGroupsPolicyName, copyPasteGroupsPolicyApplication, copyPasteGroupsPolicySubTypeDataType, copyPasteGroupsPolicyEnforcer, copyPasteGroupsDefaultValue, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex removeDevicesPolicyIndex = PolicyIndex.AccessControlRemoveDevices;
            string removeDevicesPolicyName = "RemoveDevices";
            CydaNiaApplication removeDevicesPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType removeDevicesPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer removeDevicesPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string removeDevicesDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(removeDevicesPolicyIndex, removeDevicesPolicyName, removeDevicesPolicyApplication, removeDevicesPolicySubTypeDataType, removeDevicesPolicyEnforcer, removeDevicesDefaultValue, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex removeGroupsPolicyIndex = PolicyIndex.AccessControlRemoveGroups;
            string removeGroupsPolicyName = "RemoveGroups";
            CydaNiaApplication removeGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType removeGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer removeGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string removeGroupsDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(removeGroupsPolicyIndex, removeGroupsPolicyName, removeGroupsPolicyApplication, removeGroupsPolicySubTypeDataType, removeGroupsPolicyEnforcer, removeGroupsDefaultValue, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex removeUsersPolicyIndex = PolicyIndex.AccessControlRemoveUsers;
            string removeUsersPolicyName = "RemoveUsers";
            CydaNiaApplication removeUsersPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType removeUsersPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer removeUsersPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string removeUsersDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(removeUsersPolicyIndex, removeUsersPolicyName, removeUsersPolicyApplication, removeUsersPolicySubTypeDataType, removeUsersPolicyEnforcer, removeUsersDefaultValue, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex addUsersToEnterprisePolicyIndex = PolicyIndex.AccessControlAddUsersEnterprise;
            string addUsersToEnterprisePolicyName = "AddUsersToEnterprise";
            CydaNiaApplication addUsersToEnterprisePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType addUsersToEnterprisePolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer addUsersToEnterprisePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string addUsersToEnterpriseDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(addUsersToEnterprisePolicyIndex, addUsersToEnterprisePolicyName, addUsersToEnterprisePolicyApplication, addUsersToEnterprisePolicySubTypeDataType, addUsersToEnterprisePolicyEnforcer, addUsersToEnterpriseDefaultValue, false.ToString(), PolicyIndex.AccessControl);

            PolicyIndex removeUsersFromEnterprisePolicyIndex = PolicyIndex.AccessControlRemoveUsersEnterprise;
            string removeUsersFromEnterprisePolicyName = "RemoveUsersFromEnterprise";
            CydaNiaApplication removeUsersFromEnterprisePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType removeUsersFromEnterprisePolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer removeUsersFromEnterprisePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string removeUsersFromEnterpriseDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(removeUsersFromEnterprisePolicyIndex, removeUsersFromEnterprisePolicyName, removeUsersFromEnterprisePolicyApplication, removeUsersFromEnterprisePolicySubTypeDataType, removeUsersFromEnterprisePolicyEnforcer, removeUsersFromEnterpriseDefaultValue, false.ToString(), PolicyIndex.AccessControl);

            PolicyIndex authenticatorPolicyIndex = PolicyIndex.AccessControlAuthenicator;
            string authenticatorPolicyName = "Authenticator";
            CydaNiaApplication authenticatorPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorPolicySubTypeDataType = PolicyDataType.Boolean;
            PolicyEnforcer authenticatorPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true });
            InsertPolicy(authenticatorPolicyIndex, authenticatorPolicyName, authenticatorPolicyApplication, authenticatorPolicySubTypeDataType, authenticatorPolicyEnforcer, authenticatorDefaultValue, true.ToString());

            PolicyIndex authenticatorAddDevicesPolicyIndex = PolicyIndex.AccessControlAuthenicatorAddDevices;
            string authenticatorAddDevicesPolicyName = "AddDevices";
            CydaNiaApplication authenticatorAddDevicesPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorAddDevicesPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorAddDevicesPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorAddDevicesDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorAddDevicesPolicyIndex, authenticatorAddDevicesPolicyName, authenticatorAddDevicesPolicyApplication, authenticatorAddDevicesPolicySubTypeDataType, authenticatorAddDevicesPolicyEnforcer, authenticatorAddDevicesDefaultValue, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorAddModifyGroupsPolicyIndex = PolicyIndex.AccessControlAuthenicatorAddModifyGroups;
            string authenticatorAddModifyGroupsPolicyName = "AddModifyGroups";
            CydaNiaApplication authenticatorAddModifyGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorAddModifyGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorAddModifyGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorAddModifyGroupsDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorAddModifyGroupsPolicyIndex, authenticatorAddModifyGroupsPolicyName, authenticatorAddModifyGroupsPolicyApplication, authenticatorAddModifyGroupsPolicySubTypeDataType, authenticatorAddModifyGroupsPolicyEnforcer, authenticatorAddModifyGroupsDefaultValue, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorAddUsersPolicyIndex = PolicyIndex.AccessControlAuthenicatorAddUsers;
            string authenticatorAddUsersPolicyName = "AddUsers";
            CydaNiaApplication authenticatorAddUsersPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorAddUsersPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorAddUsersPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorAddUsersDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorAddUsersPolicyIndex, authenticatorAddUsersPolicyName, authenticatorAddUsersPolicyApplication, authenticatorAddUsersPolicySubTypeDataType, authenticatorAddUsersPolicyEnforcer, authenticatorAddUsersDefaultValue, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorCopyPasteGroupsPolicyIndex = PolicyIndex.AccessControlAuthenicatorCopyPasteGroups;
            string authenticatorCopyPasteGroupsPolicyName = "CopyPasteGroups";
            CydaNiaApplication authenticatorCopyPasteGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorCopyPasteGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorCopyPasteGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorCopyPasteGroupsDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorCopyPasteGroupsPolicyIndex, authenticatorCopyPasteGroupsPolicyName, authenticatorCopyPasteGroupsPolicyApplication, authenticatorCopyPasteGroupsPolicySubTypeDataType, authenticatorCopyPasteGroupsPolicyEnforcer, authenticatorCopyPasteGroupsDefaultValue, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorRemoveDevicesPolicyIndex = PolicyIndex.AccessControlAuthenicatorRemoveDevices;
            string authenticatorRemoveDevicesPolicyName = "RemoveDevices";
            CydaNiaApplication authenticatorRemoveDevicesPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorRemoveDevicesPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorRemoveDevicesPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorRemoveDevicesDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorRemoveDevicesPolicyIndex, authenticatorRemoveDevicesPolicyName, authenticatorRemoveDevicesPolicyApplication, authenticatorRemoveDevicesPolicySubTypeDataType, authenticatorRemoveDevicesPolicyEnforcer, authenticatorRemoveDevicesDefaultValue, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorRemoveGroupsPolicyIndex = PolicyIndex.AccessControlAuthenicatorRemoveGroups;
            string authenticatorRemoveGroupsPolicyName = "RemoveGroups";
            CydaNiaApplication authenticatorRemoveGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorRemoveGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorRemoveGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorRemoveGroupsDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorRemoveGroupsPolicyIndex, authenticatorRemoveGroupsPolicyName, authenticatorRemoveGroupsPolicyApplication, authenticatorRemoveGroupsPolicySubTypeDataType, authenticatorRemoveGroupsPolicyEnforcer, authenticatorRemoveGroupsDefaultValue, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorRemoveUsersPolicyIndex = PolicyIndex.AccessControlAuthenicatorRemoveUsers;
            string authenticatorRemoveUsersPolicyName = "RemoveUsers";
            CydaNiaApplication authenticatorRemoveUsersPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorRemoveUsersPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorRemoveUsersPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorRemoveUsersDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorRemoveUsersPolicyIndex, authenticatorRemoveUsersPolicyName, authenticatorRemoveUsersPolicyApplication, authenticatorRemoveUsersPolicySubTypeDataType, authenticatorRemoveUsersPolicyEnforcer, authenticatorRemoveUsersDefaultValue, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorAddUsersToEnterprisePolicyIndex = PolicyIndex.AccessControlAuthenicatorAddUsersEnterprise;
            string authenticatorAddUsersToEnterprisePolicyName = "AddUsersToEnterprise";
            CydaNiaApplication authenticatorAddUsersToEnterprisePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorAddUsersToEnterprisePolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorAddUsersToEnterprisePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorAddUsersToEnterpriseDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorAddUsersToEnterprisePolicyIndex, authenticatorAddUsersToEnterprisePolicyName, authenticatorAddUsersToEnterprisePolicyApplication, authenticatorAddUsersToEnterprisePolicySubTypeDataType, authenticatorAddUsersToEnterprisePolicyEnforcer, authenticatorAddUsersToEnterpriseDefaultValue, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorRemoveUsersFromEnterprisePolicyIndex = PolicyIndex.AccessControlAuthenicatorRemoveUsersEnterprise;
            string authenticatorRemoveUsersFromEnterprisePolicyName = "RemoveUsersFromEnterprise";
            CydaNiaApplication authenticatorRemoveUsersFromEnterprisePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorRemoveUsersFromEnterprisePolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorRemoveUsersFromEnterprisePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorRemoveUsersFromEnterpriseDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorRemoveUsersFromEnterprisePolicyIndex, authenticatorRemoveUsersFromEnterprisePolicyName, authenticatorRemoveUsersFromEnterprisePolicyApplication, authenticatorRemoveUsersFromEnterprisePolicySubTypeDataType, authenticatorRemoveUsersFromEnterprisePolicyEnforcer, authenticatorRemoveUsersFromEnterpriseDefaultValue, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex welcomeMessagePolicyIndex = PolicyIndex.WelcomeMessage;
            string welcomeMessagePolicyName = "WelcomeMessage";
            CydaNiaApplication welcomeMessagePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType welcomeMessagePolicySubTypeDataType = PolicyDataType.Boolean;
            PolicyEnforcer welcomeMessagePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string welcomeMessageDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true });
            InsertPolicy(welcomeMessagePolicyIndex, welcomeMessagePolicyName, welcomeMessagePolicyApplication, welcomeMessagePolicySubTypeDataType, welcomeMessagePolicyEnforcer, welcomeMessageDefaultValue, true.ToString());

            InsertPolicy(PolicyIndex.WelcomeMessageSMTPServerName, "SMTPServerName", CydaNiaApplication.Installer, PolicyDataType.UnicodeString, PolicyEnforcer.PolicyServer, "255", string.Empty, PolicyIndex.WelcomeMessage);
            InsertPolicy(PolicyIndex.WelcomeMessageSourceEmail, "SourceEmail", CydaNiaApplication.Installer, PolicyDataType.UnicodeString, PolicyEnforcer.PolicyServer, "255", string.Empty, PolicyIndex.WelcomeMessage);
            InsertPolicy(PolicyIndex.WelcomeMessageMessage, "Message", CydaNiaApplication.Installer, PolicyDataType.UnicodeText, PolicyEnforcer.PolicyServer, "1024", string.Empty, PolicyIndex.WelcomeMessage);
            InsertPolicy(PolicyIndex.WelcomeMessageSubject, "Subject", CydaNiaApplication.Installer, PolicyDataType.UnicodeString, PolicyEnforcer.PolicyServer, "255", string.Empty, PolicyIndex.WelcomeMessage);

            PolicyIndex adminConsolePolicyIndex = PolicyIndex.AdminConsole;
            string adminConsolePolicyName = "Admin Console";
            CydaNiaApplication adminConsolePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType adminConsolePolicySubTypeDataType = PolicyDataType.Boolean;
            PolicyEnforcer adminConsolePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string adminConsoleDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true });
            InsertPolicy(adminConsolePolicyIndex, adminConsolePolicyName, adminConsolePolicyApplication, adminConsolePolicySubTypeDataType, adminConsolePolicyEnforcer, adminConsoleDefaultValue, true.ToString());

            InsertPolicy(PolicyIndex.AdminConsoleLegalNotice, "LegalNotice", CydaNiaApplication.Installer, PolicyDataType.UnicodeText, PolicyEnforcer.PolicyServer, "1024", string.Empty, PolicyIndex.AdminConsole);
            InsertPolicy(PolicyIndex.AdminConsoleTimeout, "ConsoleTimeout", CydaNiaApplication.Installer, PolicyDataType.Integer, PolicyEnforcer.PolicyServer, _serializationHelper.SerializeToXml(new List<int> { 1, 60 }), "20", PolicyIndex.AdminConsole);
            InsertPolicy(PolicyIndex.AdminConsoleFailedLoginLockoutCount, "FailedLoginLockoutCount", CydaNiaApplication.Installer, PolicyDataType.Integer, PolicyEnforcer.PolicyServer, _serializationHelper.SerializeToXml(new List<int> { 0, 100 }), "0", PolicyIndex.AdminConsole);

            PolicyIndex logAlertsPolicyIndex = PolicyIndex.LogAlerts;
            string logAlertsPolicyName = "LogAlerts";
            CydaNiaApplication logAlertsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType logAlertsPolicySubTypeDataType = PolicyDataType.Boolean;
            PolicyEnforcer logAlertsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string logAlertsPolicyDefaultValue = _serializationHelper.SerializeToXml(new List<bool> { true });
            InsertPolicy(logAlertsPolicyIndex, logAlertsPolicyName, logAlertsPolicyApplication, logAlertsPolicySubTypeDataType, logAlertsPolicyEnforcer, logAlertsPolicyDefaultValue, true.ToString());

            InsertPolicy(PolicyIndex.LogAlertsSMTPServerName, "SMTPServerName", CydaNiaApplication.Installer, PolicyDataType.UnicodeString, PolicyEnforcer.PolicyServer, "255", string.Empty, PolicyIndex.LogAlerts);
            InsertPolicy(PolicyIndex.LogAlertsSourceEmail, "FromEmailAddress", CydaNiaApplication.Installer, PolicyDataType.UnicodeString, PolicyEnforcer.PolicyServer, "255", string.Empty, PolicyIndex.LogAlerts);
        }
    }
}
