/*
 * Fills the policy store with the policy server's built-in policy tree during installation by
 * calling InsertPolicy once per policy, in a fixed sequence. Each call passes an index, a display
 * name, the Installer application, a data type, the PolicyServer enforcer, an allowed range and a
 * default value as text. Every entry below a top-level one also passes its parent's index. Boolean
 * and Integer ranges go through the shared _serializationHelper as XML lists, while string and
 * text entries pass a bare number as their range. Five parents are written, each directly ahead of
 * its own children: Administrator, Authenticator, WelcomeMessage, AdminConsole and LogAlerts.
 */
using System.Collections.Generic;

using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Data.ClientTypes.Policy;

namespace CydaNia.PS.Database.Install
{
    public partial class PolicyInstaller
    {

        /// <summary>
        /// Returns nothing and keeps no state of its own; the only shared member it touches is
        /// _serializationHelper, and every row it produces is handed to InsertPolicy. It makes 33
        /// InsertPolicy calls in total: Administrator with ten children, Authenticator with nine,
        /// WelcomeMessage with four, AdminConsole with three and LogAlerts with two. Each parent is
        /// inserted before any child that passes its index as the last argument, and that ordering
        /// holds throughout the method.
        /// </summary>
        private void InsertPolicyServerPolicies()
        {
            // Required - Default policies
            PolicyIndex accessControlPolicyIndex = PolicyIndex.AccessControl;
            // The name is a label only: several children below reuse the same names under
            // different parents, such as AddDevices under both Administrator and Authenticator.
            // Within these calls, the index and the parent argument are what tell such rows apart.
            string accessControlPolicyName = "Administrator";
            // Every entry in this method uses Installer as its application and PolicyServer as its
            // enforcer. Only the index, name, data type, range, default and parent differ from row
            // to row.
            CydaNiaApplication accessControlPolicyApplication = CydaNiaApplication.Installer;
            // Top-level switches use Boolean, while their access-control children use
            // MultiBoolean. The parent's range lists only true, whereas each child's range lists
            // both true and false.
            PolicyDataType accessControlPolicySubTypeDataType = PolicyDataType.Boolean;
            PolicyEnforcer accessControlPolicyEnforcer = PolicyEnforcer.PolicyServer;
            // SerializeToXml turns the one-item list into the XML text stored as the range, so
            // this parent's range names true as its single listed value.
            string accessControlPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true });
            // The call leaves out the parent argument, unlike the children below, which all pass
            // PolicyIndex.AccessControl. The default is the text bool.ToString produces, "True",
            // capitalised, so anything reading stored defaults sees that exact casing.
            InsertPolicy(accessControlPolicyIndex, accessControlPolicyName, accessControlPolicyApplication, accessControlPolicySubTypeDataType, accessControlPolicyEnforcer, accessControlPolicyRange, true.ToString());

            PolicyIndex addDevicesPolicyIndex = PolicyIndex.AccessControlAddDevices;
            string addDevicesPolicyName = "AddDevices";
            CydaNiaApplication addDevicesPolicyApplication = CydaNiaApplication.Installer;
            // MultiBoolean pairs with the two-value range built on the next line, giving each
            // per-action child both true and false as listed choices.
            PolicyDataType addDevicesPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer addDevicesPolicyEnforcer = PolicyEnforcer.PolicyServer;
            // The list holds true then false, so the serialized range carries two entries, against
            // one for the Boolean parent above.
            string addDevicesPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            // The final argument, PolicyIndex.AccessControl, hangs this entry under Administrator.
            // Its default starts as True, the same as the parent's.
            InsertPolicy(addDevicesPolicyIndex, addDevicesPolicyName, addDevicesPolicyApplication, addDevicesPolicySubTypeDataType, addDevicesPolicyEnforcer, addDevicesPolicyRange, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex addModifyGroupsPolicyIndex = PolicyIndex.AccessControlAddModifyGroups;
            string addModifyGroupsPolicyName = "AddModifyGroups";
            CydaNiaApplication addModifyGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType addModifyGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer addModifyGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string addModifyGroupsPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            // This child follows the same pattern as AddDevices: same type, same two-value range,
            // True default and Administrator as parent. Only the index and name change.
            InsertPolicy(addModifyGroupsPolicyIndex, addModifyGroupsPolicyName, addModifyGroupsPolicyApplication, addModifyGroupsPolicySubTypeDataType, addModifyGroupsPolicyEnforcer, addModifyGroupsPolicyRange, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex addUsersPolicyIndex = PolicyIndex.AccessControlAddUsers;
            string addUsersPolicyName = "AddUsers";
            CydaNiaApplication addUsersPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType addUsersPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer addUsersPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string addUsersPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(addUsersPolicyIndex, addUsersPolicyName, addUsersPolicyApplication, addUsersPolicySubTypeDataType, addUsersPolicyEnforcer, addUsersPolicyRange, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex changePoliciesPolicyIndex = PolicyIndex.AccessControlChangePolicies;
            string changePoliciesPolicyName = "ChangePolicies";
            CydaNiaApplication changePoliciesPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType changePoliciesPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer changePoliciesPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string changePoliciesPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            // ChangePolicies exists only under Administrator. The Authenticator branch below has
            // no matching child, which leaves it with nine permissions against ten here.
            InsertPolicy(changePoliciesPolicyIndex, changePoliciesPolicyName, changePoliciesPolicyApplication, changePoliciesPolicySubTypeDataType, changePoliciesPolicyEnforcer, changePoliciesPolicyRange, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex copyPasteGroupsPolicyIndex = PolicyIndex.AccessControlCopyPasteGroups;
            string copyPasteGroupsPolicyName = "CopyPasteGroups";
            CydaNiaApplication copyPasteGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType copyPasteGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer copyPasteGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string copyPasteGroupsPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(copyPasteGroupsPolicyIndex, copyPasteGroupsPolicyName, copyPasteGroupsPolicyApplication, copyPasteGroupsPolicySubTypeDataType, copyPasteGroupsPolicyEnforcer, copyPasteGroupsPolicyRange, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex removeDevicesPolicyIndex = PolicyIndex.AccessControlRemoveDevices;
            string removeDevicesPolicyName = "RemoveDevices";
            CydaNiaApplication removeDevicesPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType removeDevicesPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer removeDevicesPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string removeDevicesPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(removeDevicesPolicyIndex, removeDevicesPolicyName, removeDevicesPolicyApplication, removeDevicesPolicySubTypeDataType, removeDevicesPolicyEnforcer, removeDevicesPolicyRange, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex removeGroupsPolicyIndex = PolicyIndex.AccessControlRemoveGroups;
            string removeGroupsPolicyName = "RemoveGroups";
            CydaNiaApplication removeGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType removeGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer removeGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string removeGroupsPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(removeGroupsPolicyIndex, removeGroupsPolicyName, removeGroupsPolicyApplication, removeGroupsPolicySubTypeDataType, removeGroupsPolicyEnforcer, removeGroupsPolicyRange, true.ToString(), PolicyIndex.AccessControl);

            PolicyIndex removeUsersPolicyIndex = PolicyIndex.AccessControlRemoveUsers;
            string removeUsersPolicyName = "RemoveUsers";
            CydaNiaApplication removeUsersPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType removeUsersPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer removeUsersPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string removeUsersPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(removeUsersPolicyIndex, removeUsersPolicyName, removeUsersPolicyApplication, removeUsersPolicySubTypeDataType, removeUsersPolicyEnforcer, removeUsersPolicyRange, true.ToString(), PolicyIndex.AccessControl);

            // The index uses the shorter AddUsersEnterprise form, while the stored name spells out
            // AddUsersToEnterprise. The two do not have to match for the call to take them.
            PolicyIndex addUsersToEnterprisePolicyIndex = PolicyIndex.AccessControlAddUsersEnterprise;
            string addUsersToEnterprisePolicyName = "AddUsersToEnterprise";
            CydaNiaApplication addUsersToEnterprisePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType addUsersToEnterprisePolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer addUsersToEnterprisePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string addUsersToEnterprisePolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            // The two enterprise membership permissions are the only Administrator children whose
            // default is False. Every other Administrator child starts as True.
            InsertPolicy(addUsersToEnterprisePolicyIndex, addUsersToEnterprisePolicyName, addUsersToEnterprisePolicyApplication, addUsersToEnterprisePolicySubTypeDataType, addUsersToEnterprisePolicyEnforcer, addUsersToEnterprisePolicyRange, false.ToString(), PolicyIndex.AccessControl);

            PolicyIndex removeUsersFromEnterprisePolicyIndex = PolicyIndex.AccessControlRemoveUsersEnterprise;
            string removeUsersFromEnterprisePolicyName = "RemoveUsersFromEnterprise";
            CydaNiaApplication removeUsersFromEnterprisePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType removeUsersFromEnterprisePolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer removeUsersFromEnterprisePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string removeUsersFromEnterprisePolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            // This is the last Administrator child. From the next block on, access-control
            // children pass PolicyIndex.AccessControlAuthenicator as their parent instead.
            InsertPolicy(removeUsersFromEnterprisePolicyIndex, removeUsersFromEnterprisePolicyName, removeUsersFromEnterprisePolicyApplication, removeUsersFromEnterprisePolicySubTypeDataType, removeUsersFromEnterprisePolicyEnforcer, removeUsersFromEnterprisePolicyRange, false.ToString(), PolicyIndex.AccessControl);

            // This is the second top-level access-control entry. It is built exactly like
            // Administrator: Boolean type, a range listing only true, a True default and no parent
            // argument.
            PolicyIndex authenticatorPolicyIndex = PolicyIndex.AccessControlAuthenicator;
            string authenticatorPolicyName = "Authenticator";
            CydaNiaApplication authenticatorPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorPolicySubTypeDataType = PolicyDataType.Boolean;
            PolicyEnforcer authenticatorPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true });
            // Like Administrator, this parent starts as True. The difference between the two
            // branches lies only in their children's defaults and in which children exist.
            InsertPolicy(authenticatorPolicyIndex, authenticatorPolicyName, authenticatorPolicyApplication, authenticatorPolicySubTypeDataType, authenticatorPolicyEnforcer, authenticatorPolicyRange, true.ToString());

            PolicyIndex authenticatorAddDevicesPolicyIndex = PolicyIndex.AccessControlAuthenicatorAddDevices;
            // This shares the name AddDevices with the Administrator child. Only the index
            // AccessControlAuthenicatorAddDevices and the parent passed below set the two apart.
            string authenticatorAddDevicesPolicyName = "AddDevices";
            CydaNiaApplication authenticatorAddDevicesPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorAddDevicesPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorAddDevicesPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorAddDevicesPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            // Every Authenticator child passes false.ToString(), the text "False", as its default.
            // Compare the Administrator branch, where eight of ten children start as True.
            InsertPolicy(authenticatorAddDevicesPolicyIndex, authenticatorAddDevicesPolicyName, authenticatorAddDevicesPolicyApplication, authenticatorAddDevicesPolicySubTypeDataType, authenticatorAddDevicesPolicyEnforcer, authenticatorAddDevicesPolicyRange, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorAddModifyGroupsPolicyIndex = PolicyIndex.AccessControlAuthenicatorAddModifyGroups;
            string authenticatorAddModifyGroupsPolicyName = "AddModifyGroups";
            CydaNiaApplication authenticatorAddModifyGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorAddModifyGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorAddModifyGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorAddModifyGroupsPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            // This mirrors the Administrator AddModifyGroups row field for field, except for its
            // index, its parent and its False default.
            InsertPolicy(authenticatorAddModifyGroupsPolicyIndex, authenticatorAddModifyGroupsPolicyName, authenticatorAddModifyGroupsPolicyApplication, authenticatorAddModifyGroupsPolicySubTypeDataType, authenticatorAddModifyGroupsPolicyEnforcer, authenticatorAddModifyGroupsPolicyRange, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorAddUsersPolicyIndex = PolicyIndex.AccessControlAuthenicatorAddUsers;
            string authenticatorAddUsersPolicyName = "AddUsers";
            CydaNiaApplication authenticatorAddUsersPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorAddUsersPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorAddUsersPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorAddUsersPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorAddUsersPolicyIndex, authenticatorAddUsersPolicyName, authenticatorAddUsersPolicyApplication, authenticatorAddUsersPolicySubTypeDataType, authenticatorAddUsersPolicyEnforcer, authenticatorAddUsersPolicyRange, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorCopyPasteGroupsPolicyIndex = PolicyIndex.AccessControlAuthenicatorCopyPasteGroups;
            string authenticatorCopyPasteGroupsPolicyName = "CopyPasteGroups";
            CydaNiaApplication authenticatorCopyPasteGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorCopyPasteGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorCopyPasteGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorCopyPasteGroupsPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            // The CopyPasteGroups name also repeats from the Administrator branch. As with the
            // other repeats, the index keeps the rows distinct.
            InsertPolicy(authenticatorCopyPasteGroupsPolicyIndex, authenticatorCopyPasteGroupsPolicyName, authenticatorCopyPasteGroupsPolicyApplication, authenticatorCopyPasteGroupsPolicySubTypeDataType, authenticatorCopyPasteGroupsPolicyEnforcer, authenticatorCopyPasteGroupsPolicyRange, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorRemoveDevicesPolicyIndex = PolicyIndex.AccessControlAuthenicatorRemoveDevices;
            string authenticatorRemoveDevicesPolicyName = "RemoveDevices";
            CydaNiaApplication authenticatorRemoveDevicesPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorRemoveDevicesPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorRemoveDevicesPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorRemoveDevicesPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorRemoveDevicesPolicyIndex, authenticatorRemoveDevicesPolicyName, authenticatorRemoveDevicesPolicyApplication, authenticatorRemoveDevicesPolicySubTypeDataType, authenticatorRemoveDevicesPolicyEnforcer, authenticatorRemoveDevicesPolicyRange, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorRemoveGroupsPolicyIndex = PolicyIndex.AccessControlAuthenicatorRemoveGroups;
            string authenticatorRemoveGroupsPolicyName = "RemoveGroups";
            CydaNiaApplication authenticatorRemoveGroupsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorRemoveGroupsPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorRemoveGroupsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorRemoveGroupsPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorRemoveGroupsPolicyIndex, authenticatorRemoveGroupsPolicyName, authenticatorRemoveGroupsPolicyApplication, authenticatorRemoveGroupsPolicySubTypeDataType, authenticatorRemoveGroupsPolicyEnforcer, authenticatorRemoveGroupsPolicyRange, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorRemoveUsersPolicyIndex = PolicyIndex.AccessControlAuthenicatorRemoveUsers;
            string authenticatorRemoveUsersPolicyName = "RemoveUsers";
            CydaNiaApplication authenticatorRemoveUsersPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorRemoveUsersPolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorRemoveUsersPolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorRemoveUsersPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            InsertPolicy(authenticatorRemoveUsersPolicyIndex, authenticatorRemoveUsersPolicyName, authenticatorRemoveUsersPolicyApplication, authenticatorRemoveUsersPolicySubTypeDataType, authenticatorRemoveUsersPolicyEnforcer, authenticatorRemoveUsersPolicyRange, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorAddUsersToEnterprisePolicyIndex = PolicyIndex.AccessControlAuthenicatorAddUsersEnterprise;
            string authenticatorAddUsersToEnterprisePolicyName = "AddUsersToEnterprise";
            CydaNiaApplication authenticatorAddUsersToEnterprisePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorAddUsersToEnterprisePolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorAddUsersToEnterprisePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorAddUsersToEnterprisePolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            // Both enterprise rows appear in this branch too, with the same False default they
            // have under Administrator, so here they match their siblings rather than stand out.
            InsertPolicy(authenticatorAddUsersToEnterprisePolicyIndex, authenticatorAddUsersToEnterprisePolicyName, authenticatorAddUsersToEnterprisePolicyApplication, authenticatorAddUsersToEnterprisePolicySubTypeDataType, authenticatorAddUsersToEnterprisePolicyEnforcer, authenticatorAddUsersToEnterprisePolicyRange, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            PolicyIndex authenticatorRemoveUsersFromEnterprisePolicyIndex = PolicyIndex.AccessControlAuthenicatorRemoveUsersEnterprise;
            string authenticatorRemoveUsersFromEnterprisePolicyName = "RemoveUsersFromEnterprise";
            CydaNiaApplication authenticatorRemoveUsersFromEnterprisePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType authenticatorRemoveUsersFromEnterprisePolicySubTypeDataType = PolicyDataType.MultiBoolean;
            PolicyEnforcer authenticatorRemoveUsersFromEnterprisePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string authenticatorRemoveUsersFromEnterprisePolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            // This is the last access-control row. Everything after it belongs to the
            // WelcomeMessage, AdminConsole or LogAlerts branches.
            InsertPolicy(authenticatorRemoveUsersFromEnterprisePolicyIndex, authenticatorRemoveUsersFromEnterprisePolicyName, authenticatorRemoveUsersFromEnterprisePolicyApplication, authenticatorRemoveUsersFromEnterprisePolicySubTypeDataType, authenticatorRemoveUsersFromEnterprisePolicyEnforcer, authenticatorRemoveUsersFromEnterprisePolicyRange, false.ToString(), PolicyIndex.AccessControlAuthenicator);

            // WelcomeMessage is a top-level Boolean entry built like the access-control parents.
            // Its four children below are text settings rather than permissions.
            PolicyIndex welcomeMessagePolicyIndex = PolicyIndex.WelcomeMessage;
            string welcomeMessagePolicyName = "WelcomeMessage";
            CydaNiaApplication welcomeMessagePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType welcomeMessagePolicySubTypeDataType = PolicyDataType.Boolean;
            PolicyEnforcer welcomeMessagePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string welcomeMessagePolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true });
            // Its default is True and its range lists only true, matching the other Boolean
            // parents. No parent argument is passed.
            InsertPolicy(welcomeMessagePolicyIndex, welcomeMessagePolicyName, welcomeMessagePolicyApplication, welcomeMessagePolicySubTypeDataType, welcomeMessagePolicyEnforcer, welcomeMessagePolicyRange, true.ToString());

            // Unlike the Boolean and Integer entries, the UnicodeString and UnicodeText children
            // give their range as plain digits, "255" here, with no serialization. They start with
            // an empty default. These four rows hang under WelcomeMessage through the last
            // argument.
            InsertPolicy(PolicyIndex.WelcomeMessageSMTPServerName, "SMTPServerName", CydaNiaApplication.Installer, PolicyDataType.UnicodeString, PolicyEnforcer.PolicyServer, "255", string.Empty, PolicyIndex.WelcomeMessage);
            // This has the same type, range and empty default as the server name row above. Only
            // its index and name differ.
            InsertPolicy(PolicyIndex.WelcomeMessageSourceEmail, "SourceEmail", CydaNiaApplication.Installer, PolicyDataType.UnicodeString, PolicyEnforcer.PolicyServer, "255", string.Empty, PolicyIndex.WelcomeMessage);
            // Message is the one UnicodeText child in this branch, with range "1024" against "255"
            // for its UnicodeString siblings. The same pairing of UnicodeText with "1024" appears
            // for LegalNotice below.
            InsertPolicy(PolicyIndex.WelcomeMessageMessage, "Message", CydaNiaApplication.Installer, PolicyDataType.UnicodeText, PolicyEnforcer.PolicyServer, "1024", string.Empty, PolicyIndex.WelcomeMessage);
            InsertPolicy(PolicyIndex.WelcomeMessageSubject, "Subject", CydaNiaApplication.Installer, PolicyDataType.UnicodeString, PolicyEnforcer.PolicyServer, "255", string.Empty, PolicyIndex.WelcomeMessage);

            // AdminConsole is the fourth top-level entry. It is built the same way as
            // WelcomeMessage and precedes its three children.
            PolicyIndex adminConsolePolicyIndex = PolicyIndex.AdminConsole;
            // This is the only name passed in this method that contains a space. The other names
            // are written as single run-together words.
            string adminConsolePolicyName = "Admin Console";
            CydaNiaApplication adminConsolePolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType adminConsolePolicySubTypeDataType = PolicyDataType.Boolean;
            PolicyEnforcer adminConsolePolicyEnforcer = PolicyEnforcer.PolicyServer;
            string adminConsolePolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true });
            InsertPolicy(adminConsolePolicyIndex, adminConsolePolicyName, adminConsolePolicyApplication, adminConsolePolicySubTypeDataType, adminConsolePolicyEnforcer, adminConsolePolicyRange, true.ToString());

            // LegalNotice is a UnicodeText child under AdminConsole. It has a plain "1024" range
            // and an empty default, like the welcome Message row.
            InsertPolicy(PolicyIndex.AdminConsoleLegalNotice, "LegalNotice", CydaNiaApplication.Installer, PolicyDataType.UnicodeText, PolicyEnforcer.PolicyServer, "1024", string.Empty, PolicyIndex.AdminConsole);
            // Integer ranges are serialized two-number lists. Here the list is 1 and 60, and the
            // default "20" falls between them. The default is still passed as text, like every
            // other default in this method.
            InsertPolicy(PolicyIndex.AdminConsoleTimeout, "ConsoleTimeout", CydaNiaApplication.Installer, PolicyDataType.Integer, PolicyEnforcer.PolicyServer, _serializationHelper.SerializeToXml(new List<int> { 1, 60 }), "20", PolicyIndex.AdminConsole);
            // The list is 0 and 100 with a default of "0". This makes it the only Integer entry
            // here whose default equals one of its listed numbers; the timeout above starts at 20,
            // which matches neither 1 nor 60.
            InsertPolicy(PolicyIndex.AdminConsoleFailedLoginLockoutCount, "FailedLoginLockoutCount", CydaNiaApplication.Installer, PolicyDataType.Integer, PolicyEnforcer.PolicyServer, _serializationHelper.SerializeToXml(new List<int> { 0, 100 }), "0", PolicyIndex.AdminConsole);

            // LogAlerts is the last top-level entry. Its two children are plain string settings
            // under it.
            PolicyIndex logAlertsPolicyIndex = PolicyIndex.LogAlerts;
            string logAlertsPolicyName = "LogAlerts";
            CydaNiaApplication logAlertsPolicyApplication = CydaNiaApplication.Installer;
            PolicyDataType logAlertsPolicySubTypeDataType = PolicyDataType.Boolean;
            PolicyEnforcer logAlertsPolicyEnforcer = PolicyEnforcer.PolicyServer;
            // This uses the same one-item true list as every other Boolean parent in this method,
            // so all five parents carry identical range text.
            string logAlertsPolicyPolicyRange = _serializationHelper.SerializeToXml(new List<bool> { true });
            InsertPolicy(logAlertsPolicyIndex, logAlertsPolicyName, logAlertsPolicyApplication, logAlertsPolicySubTypeDataType, logAlertsPolicyEnforcer, logAlertsPolicyPolicyRange, true.ToString());

            // This reuses the name SMTPServerName from the WelcomeMessage branch. The parent
            // LogAlerts and the index LogAlertsSMTPServerName are what distinguish the two rows.
            InsertPolicy(PolicyIndex.LogAlertsSMTPServerName, "SMTPServerName", CydaNiaApplication.Installer, PolicyDataType.UnicodeString, PolicyEnforcer.PolicyServer, "255", string.Empty, PolicyIndex.LogAlerts);
            // This row is named FromEmailAddress, while its WelcomeMessage counterpart is named
            // SourceEmail, yet both use the same type, range "255" and empty default. It is the
            // last row the method inserts.
            InsertPolicy(PolicyIndex.LogAlertsSourceEmail, "FromEmailAddress", CydaNiaApplication.Installer, PolicyDataType.UnicodeString, PolicyEnforcer.PolicyServer, "255", string.Empty, PolicyIndex.LogAlerts);
        }
    }
}
