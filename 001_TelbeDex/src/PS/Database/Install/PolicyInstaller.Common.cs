/*
 * Seeds the policy definitions shared by the client service manager. It does this with one
 * `InsertPolicy` call per setting, passing each setting's index, name, data type, enforcer,
 * allowed values, default and parent index. The parent indexes link the settings into two trees.
 * One is rooted at user authentication, with local login, password rules, self help, networking,
 * domain authentication and Active Directory sync beneath it. The other is rooted at the agent,
 * with the sync interval beneath it. In the order shown, each parent policy is inserted before any
 * policy that names it as parent, and new entries should keep that ordering.
 */
using CydaNia.Data.ClientTypes.Policy;
using System.Collections.Generic;
using CydaNia.Data.ClientTypes;

namespace CydaNia.PS.Database.Install
{
    public partial class PolicyInstaller
    {
        /// <summary>
        /// Allowed values follow the data type. Boolean and List settings pass a serialized list of
        /// `true`, or of `true` and `false`, with a default from `bool.ToString()`, which gives
        /// "True" or "False". Integer settings pass two numbers bracketing the default, for example
        /// 0 and 255 around a minimum length of "6", or 0 and 65535 for a port. String settings
        /// pass a bare number such as "255" or "512" instead of XML. Enum defaults are the integer
        /// cast of the enum value. The final argument is true only for the two String settings
        /// whose default is a serialized empty string list.
        /// </summary>
        private void InsertCommonPolicies()
        {
            // ************ User Authentication ************
            // User Authentication Policy
            InsertPolicy(PolicyIndex.UserAuthentication, "Authentication", CydaNiaApplication.ClientServiceManager, PolicyDataType.Boolean, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), null, false);

            // Remember user
            InsertPolicy(PolicyIndex.RememberUser, "RememberUserBetweenLogins", CydaNiaApplication.ClientServiceManager, PolicyDataType.List, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true, false }), true.ToString(), PolicyIndex.UserAuthentication, false);

            // Allow Offline Password Change
            InsertPolicy(PolicyIndex.AllowOfflinePasswordChange, "AllowOfflinePasswordChange", CydaNiaApplication.ClientServiceManager, PolicyDataType.List, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true, false }), false.ToString(), PolicyIndex.UserAuthentication, false);

            // Local Login
            InsertPolicy(PolicyIndex.LocalLogin, "LocalLogin", CydaNiaApplication.ClientServiceManager, PolicyDataType.Boolean, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), PolicyIndex.UserAuthentication, false);

            // * Admin Password Policy *
            // Admin Password
            InsertPolicy(PolicyIndex.AdministratorPasswordPolicy, "Admin Password", CydaNiaApplication.ClientServiceManager, PolicyDataType.Boolean, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), PolicyIndex.LocalLogin, false);

            // Administrator Allowed Character Types
            InsertPolicy(PolicyIndex.AdministratorAllowedCharacterTypes, "AllowedCharacterTypes", CydaNiaApplication.ClientServiceManager, PolicyDataType.CharTypeFlags, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.CharUpper, PolicyValueEnum.CharLower, PolicyValueEnum.CharDigit }), _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.CharUpper, PolicyValueEnum.CharLower, PolicyValueEnum.CharDigit }), PolicyIndex.AdministratorPasswordPolicy, false);

            // Administrator Can Contain User ID
            InsertPolicy(PolicyIndex.AdministratorCanContainUserId, "CanContainUserID", CydaNiaApplication.ClientServiceManager, PolicyDataType.List, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true, false }), true.ToString(), PolicyIndex.AdministratorPasswordPolicy, false);

            // Administrator Consecutive Characters Allowed
            InsertPolicy(PolicyIndex.AdministratorConsecutiveCharsAllowed, "ConsecutiveCharsAllowed", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "3", PolicyIndex.AdministratorPasswordPolicy, false);

            // Administrator Minimum Character Length
            InsertPolicy(PolicyIndex.AdministratorMinimumLength, "MinimumLength", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "6", PolicyIndex.AdministratorPasswordPolicy, false);

            // Administrator Password History Retention
            InsertPolicy(PolicyIndex.AdminPasswordPolicyPasswordHistoryRetention, "PasswordHistoryRetention", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.AdministratorPasswordPolicy, false);

            // Administrator Require How Many Chars
            InsertPolicy(PolicyIndex.AdministratorRequireHowManyChars, "RequireHowManyChars", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.AdministratorPasswordPolicy, false);

            // Administrator Require How Many Numbers
            InsertPolicy(PolicyIndex.AdministratorRequireHowManyNumbers, "RequireHowManyNumbers", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.AdministratorPasswordPolicy, false);

            // Administrator Require How Many Spacials
            InsertPolicy(PolicyIndex.AdministratorRequireHowManySpecials, "RequireHowManySpecials", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.AdministratorPasswordPolicy, false);

            // Administrator Require How Many Lowers
            InsertPolicy(PolicyIndex.AdministratorRequireHowManyLowers, "RequireHowManyLowers", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.AdministratorPasswordPolicy, false);

            // Administrator Require How Many Uppers
            InsertPolicy(PolicyIndex.AdministratorRequireHowManyUppers, "RequireHowManyUppers", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.AdministratorPasswordPolicy, false);

            // * User Password Policy *
            // User Password
            InsertPolicy(PolicyIndex.UserPasswordPolicy, "User Password", CydaNiaApplication.ClientServiceManager, PolicyDataType.Boolean, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), PolicyIndex.LocalLogin, false);

            // User Allowed Character Types
            InsertPolicy(PolicyIndex.UserAllowedCharacterTypes, "AllowedCharacterTupes", CydaNiaApplication.ClientServiceManager, PolicyDataType.CharTypeFlags, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.CharUpper, PolicyValueEnum.CharLower, PolicyValueEnum.CharDigit }), _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.CharUpper, PolicyValueEnum.CharLower, PolicyValueEnum.CharDigit }), PolicyIndex.UserPasswordPolicy, false);

            // User Can Contain User ID
            InsertPolicy(PolicyIndex.UserPasswordCanContainUserId, "CanContainUserID", CydaNiaApplication.ClientServiceManager, PolicyDataType.List, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true, false }), true.ToString(), PolicyIndex.UserPasswordPolicy, false);

            // User Change Password Every
            InsertPolicy(PolicyIndex.UserPasswordChangePasswordEvery, "ChangePasswordEvery", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 1, 1000000 }), "60", PolicyIndex.UserPasswordPolicy, false);

            // User Consecutive Characters Allowed
            InsertPolicy(PolicyIndex.UserPasswordConsecutiveCharsAllowed, "ConsecutiveCharsAllowed", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "3", PolicyIndex.UserPasswordPolicy, false);

            // User Minimum Character Length
            InsertPolicy(PolicyIndex.UserPasswordMinimumLength, "MinimumLength", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "6", PolicyIndex.UserPasswordPolicy, false);

            // User Password History Retention
            InsertPolicy(PolicyIndex.UserPasswordPolicyPasswordHistoryRetention, "PasswordHistoryRetention", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.UserPasswordPolicy, false);

            // User Require How Many Chars
            InsertPolicy(PolicyIndex.UserPasswordRequireHowManyChars, "RequireHowManyChars", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.UserPasswordPolicy, false);

            // User Require How Many Numbers
            InsertPolicy(PolicyIndex.UserPasswordRequireHowManyNumbers, "RequireHowManyNumbers", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.UserPasswordPolicy, false);

            // User Require How Many Spacials
            InsertPolicy(PolicyIndex.UserPasswordRequireHowManySpecials, "RequireHowManySpecials", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.UserPasswordPolicy, false);

            // User Require How Many Lowers
            InsertPolicy(PolicyIndex.UserPasswordRequireHowManyLowers, "RequireHowManyLowers", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.UserPasswordPolicy, false);

            // User Require How Many Uppers
            InsertPolicy(PolicyIndex.UserPasswordRequireHowManyUppers, "RequireHowManyUppers", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 0, 255 }), "0", PolicyIndex.UserPasswordPolicy, false);

            // User Name Case Senstitive
            InsertPolicy(PolicyIndex.UserPasswordUserNameCaseSensitive, "UserNameCaseSensitive", CydaNiaApplication.ClientServiceManager, PolicyDataType.List, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true, false }), false.ToString(), PolicyIndex.UserPasswordPolicy, false);

            // ************ Self Help ************
            // Self Help
            InsertPolicy(PolicyIndex.SelfHelpRecoveryEnabled, "SelfHelp", CydaNiaApplication.ClientServiceManager, PolicyDataType.Boolean, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), PolicyIndex.LocalLogin, false);

            // Number Questions That Each User is Required to Enter
            InsertPolicy(PolicyIndex.SelfHelpQuestionRequirement, "NumberOfQuestions", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<int> { 1, 6 }), "1", PolicyIndex.SelfHelpRecoveryEnabled, false);

            // Personal Challenge Response
            InsertPolicy(PolicyIndex.PersonalChallengeResponse, "@PersonalChallenge", CydaNiaApplication.ClientServiceManager, PolicyDataType.String, PolicyEnforcer.ByUser, "512", _serializationHelper.SerializeToXml(new List<string>()), PolicyIndex.SelfHelpRecoveryEnabled, true);

            // ************ Networking ************
            // Networking
            InsertPolicy(PolicyIndex.Networking, "NetworkLogin", CydaNiaApplication.ClientServiceManager, PolicyDataType.Boolean, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), PolicyIndex.UserAuthentication, false);

            // Domain Authentication
            InsertPolicy(PolicyIndex.DomainAuthentication, "DomainAuthentication", CydaNiaApplication.ClientServiceManager, PolicyDataType.Boolean, PolicyEnforcer.ByGroup, _serializationHelper.SerializeToXml(new List<bool> { true, false }), false.ToString(), PolicyIndex.Networking, false);

            // Host Name
            InsertPolicy(PolicyIndex.DomainAuthenticationHostName, "HostName", CydaNiaApplication.ClientServiceManager, PolicyDataType.String, PolicyEnforcer.ByGroup, "255", "", PolicyIndex.DomainAuthentication, false);

            // Domain Name
            InsertPolicy(PolicyIndex.DomainAuthenticationDomainName, "DomainName", CydaNiaApplication.ClientServiceManager, PolicyDataType.String, PolicyEnforcer.ByGroup, "255", "", PolicyIndex.DomainAuthentication, false);

            // Port Number
            InsertPolicy(PolicyIndex.DomainAuthenticationHostPortNumber, "PortNumber", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.ByGroup, _serializationHelper.SerializeToXml(new List<int> { 0, 65535 }), "0", PolicyIndex.DomainAuthentication, false);

            // Server Type
            InsertPolicy(PolicyIndex.DomainAuthenticationServerType, "ServerType", CydaNiaApplication.ClientServiceManager, PolicyDataType.Enum, PolicyEnforcer.ByGroup, _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.ActiveDirectoryServer, PolicyValueEnum.WindowsNTServer }), ((int)PolicyValueEnum.ActiveDirectoryServer).ToString(), PolicyIndex.DomainAuthentication, false);

            // ************ Active Directory Sync ************
            // Active Directory Sync
            InsertPolicy(PolicyIndex.ActiveDirectorySync, "ActiveDirectorySync", CydaNiaApplication.ClientServiceManager, PolicyDataType.Boolean, PolicyEnforcer.ByGroup, _serializationHelper.SerializeToXml(new List<bool> { true, false }), false.ToString(), PolicyIndex.DomainAuthentication, false);

            // Distinguished Name
            InsertPolicy(PolicyIndex.ActiveDirectorySyncDistinguishedName, "DistinguishedName", CydaNiaApplication.ClientServiceManager, PolicyDataType.String, PolicyEnforcer.ByGroup, "255", _serializationHelper.SerializeToXml(new List<string>()), PolicyIndex.ActiveDirectorySync, true);

            // User Name
            InsertPolicy(PolicyIndex.ActiveDirectorySyncUserName, "ADUserName", CydaNiaApplication.ClientServiceManager, PolicyDataType.String, PolicyEnforcer.ByGroup, "255", "", PolicyIndex.ActiveDirectorySync, false);

            // User Password
            InsertPolicy(PolicyIndex.ActiveDirectorySyncUserPassword, "ADUserPassword", CydaNiaApplication.ClientServiceManager, PolicyDataType.String, PolicyEnforcer.ByGroup, "255", "", PolicyIndex.ActiveDirectorySync, false);

            // ************ Agent ************
            // Agent
            InsertPolicy(PolicyIndex.Agent, "Agent", CydaNiaApplication.ClientServiceManager, PolicyDataType.Boolean, PolicyEnforcer.ByUser, _serializationHelper.SerializeToXml(new List<bool> { true }), true.ToString(), null, false);

            // Sync Interval
            InsertPolicy(PolicyIndex.SyncInterval, "SyncInterval", CydaNiaApplication.ClientServiceManager, PolicyDataType.Integer, PolicyEnforcer.BySystem, _serializationHelper.SerializeToXml(new List<int> { 1, 1440 }), "30", PolicyIndex.Agent, false);
        }
    }
}
