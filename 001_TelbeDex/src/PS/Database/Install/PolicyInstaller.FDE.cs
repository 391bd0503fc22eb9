using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Diagnostics;

namespace CydaNia.PS.Database.Install
{
    /// <summary>
    /// Provides functionality for inserting policies into the database on installation.
    /// </summary>
    public partial class PolicyInstaller
    {
    /// <summary>
        /// Installs the Full disk encryption policies into the database.
        /// </summary>
        private void InsertFDEPolicies()
        {
            PolicyIndex policyIndex;
            string policyDescription;
            CydaNiaApplication application;
            PolicyDataType type;
            PolicyEnforcer enforcer;
            string values;
            string defaultValue;
            PolicyIndex? parentPolicyIndex;
            bool changeAllowed;

            policyIndex = PolicyIndex.EncryptionMode;
            policyDescription = "Client";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = null;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.AllowUserToUninstall;
            policyDescription = "AllowUserToUninstall";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.EncryptionMode;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.Section_Login;
            policyDescription = "Login";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = null;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.AccountLockoutPeriod;
            policyDescription = "AccountLockoutPeriod";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 999 });
            defaultValue = 360.ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.DeadManSwitch;
            policyDescription = "DeadManSwitch";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = 0xFF.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.DeviceLockedAction;
            policyDescription = "DeviceLockedAction";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.ShutDown, PolicyValueEnum.DisableLogin, PolicyValueEnum.LockAccount });
            defaultValue = ((int)PolicyValueEnum.ShutDown).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.FailedAttemptsAllowed;
            policyDescription = "FailedAttemptsAllowed";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 100 });
            defaultValue = (5).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.IFFound;
            policyDescription = "IFFound";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = 0xFF.ToString();
            defaultValue = _serializationHelper.SerializeToXml(new List<string>());
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = true;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.LockDeviceTimeDelay;
            policyDescription = "LockDeviceTimeDelay";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 999999 });
            defaultValue = (1).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.SupportInfo;
            policyDescription = "SupportInfo";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = 0xFF.ToString();
            defaultValue = _serializationHelper.SerializeToXml(new List<string>());
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = true;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.Section_AccountLockoutAction;
            policyDescription = "AccountLockoutAction";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.DisableLogin, PolicyValueEnum.LockAccount });
            defaultValue = ((int)PolicyValueEnum.LockAccount).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.PreBootBypassEnabled;
            policyDescription = "PrebootBypass";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.LegalNotice;
            policyDescription = "LegalNotice";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = true;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.LegalNoticeDisplayTime;
            policyDescription = "LegalNoticeDisplayTime";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Flag;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.TimeOut, PolicyValueEnum.UntilClick });
            defaultValue = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.UntilClick });
            parentPolicyIndex = PolicyIndex.LegalNotice;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.LegalNoticeText;
            policyDescription = "LegalNoticeText";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Blob;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.LegalNotice;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.AllowUserRecovery;
            policyDescription = "AllowUserRecovery";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.EncryptionMode;            
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);
            
            policyIndex = PolicyIndex.Theme;
            policyDescription = "Theme";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Image;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.EncryptionMode;            
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.AllowChangeWifiSettings;
            policyDescription = "AllowUserToChangeWiFi";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = (true).ToString();
            parentPolicyIndex = PolicyIndex.EncryptionMode;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.Section_Encryption;
            policyDescription = "Encryption";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = null;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.EncryptDevice;
            policyDescription = "EncryptDevice";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = PolicyIndex.Section_Encryption;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.EncryptionKeySize;
            policyDescription = "EncryptionKeySize";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.KeySizeAes128, PolicyValueEnum.KeySizeAes256 });
            defaultValue = 131.ToString();
            parentPolicyIndex = PolicyIndex.Section_Encryption;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.EncryptionOnlyUsedSpace;
            policyDescription = "EncryptionOnlyUsedSpace";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.Section_Encryption;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.TokenAuthentication;
            policyDescription = "TokenAuthentication";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.TokenPassthruLogin;
            policyDescription = "TokenPassthru";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.TokenAuthentication;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.OCSPValidation;
            policyDescription = "OCSPValidation";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.TokenAuthentication;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.OCSPGracePeriod;
            policyDescription = "OCSPGrace";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 365 });
            defaultValue = 7.ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.OCSPCertificateAuthorityCertificates;
            policyDescription = "OCSPCACertificates";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Image;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            changeAllowed = true;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.OCSPShowSuccess;
            policyDescription = "OCSPShowSuccess";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = (true).ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.OCSPExpiredCertificateStatusAction;
            policyDescription = "OCSPExpiredCertificateStatusAction";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.Prompt, PolicyValueEnum.DisableLogin, PolicyValueEnum.Failure, PolicyValueEnum.Warn, PolicyValueEnum.Ignore });
            defaultValue = ((int)PolicyValueEnum.Warn).ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.OCSPRevokedCertificateStatusAction;
            policyDescription = "OCSPRevokedCertificateStatusAction";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.Prompt, PolicyValueEnum.DisableLogin, PolicyValueEnum.Failure, PolicyValueEnum.Warn, PolicyValueEnum.Ignore });
            defaultValue = ((int)PolicyValueEnum.Warn).ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.OCSPUnknownCertificateStatusAction;
            policyDescription = "OCSPUnknownCertificateStatusAction";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.Prompt, PolicyValueEnum.DisableLogin, PolicyValueEnum.Failure, PolicyValueEnum.Warn, PolicyValueEnum.Ignore });
            defaultValue = ((int)PolicyValueEnum.Warn).ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.Section_OCSPResponders;
            policyDescription = "OCSPResponders";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = (true).ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            changeAllowed = true;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.OCSPResponderURL;
            policyDescription = "OCSPResponderURL";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_OCSPResponders;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.OCSPResponderCertificate;
            policyDescription = "OCSPResponderCertificate";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Image;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_OCSPResponders;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.AllowChangeBGColor;
            policyDescription = "EnableToChangeBGColor";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = (false).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.BGColorR;
            policyDescription = "SetBGColorRed";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 255 });
            defaultValue = 57.ToString();
            parentPolicyIndex = PolicyIndex.AllowChangeBGColor;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.BGColorG;
            policyDescription = "SetBGColorGreen";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 255 });
            defaultValue = 59.ToString();
            parentPolicyIndex = PolicyIndex.AllowChangeBGColor;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.BGColorB;
            policyDescription = "SetBGColorBlue";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 255 });
            defaultValue = 63.ToString();
            parentPolicyIndex = PolicyIndex.AllowChangeBGColor;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.AllowChangeLoginBanner;
            policyDescription = "EnableToChangeBanner";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = (false).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.LoginBanner;
            policyDescription = "LoginBanner";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Image;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.AllowChangeLoginBanner;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.EncryptionAuthenticationMethod;
            policyDescription = "Password";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = null;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.AllowedAuthenticationMethods;
            policyDescription = "AllowedAuthenticationMethods";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Flag;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.Password, PolicyValueEnum.PasswordPin, PolicyValueEnum.Token, PolicyValueEnum.TokenPin });
            defaultValue = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.Password });
            parentPolicyIndex = PolicyIndex.EncryptionAuthenticationMethod;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.Section_Wifi;
            policyDescription = "Wifi";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = PolicyIndex.EncryptionMode;
            changeAllowed = true;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.Priority;
            policyDescription = "Priority";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 16 });
            defaultValue = (1).ToString();
            parentPolicyIndex = PolicyIndex.Section_Wifi;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.SSID;
            policyDescription = "SSID";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 255.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_Wifi;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.SecurityType;
            policyDescription = "SecurityType";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.None, PolicyValueEnum.WEP_Open, PolicyValueEnum.WEP_Shared, PolicyValueEnum.WPA, PolicyValueEnum.WPA_PSK, PolicyValueEnum.WPA2, PolicyValueEnum.WPA2_PSK, PolicyValueEnum.IEEE8021x });
            defaultValue = ((int)PolicyValueEnum.None).ToString();
            parentPolicyIndex = PolicyIndex.Section_Wifi;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.UserName;
            policyDescription = "UserName";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 255.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_Wifi;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);

            policyIndex = PolicyIndex.Password;
            policyDescription = "Password";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 255.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_Wifi;
            changeAllowed = false;
            InsertPolicy(policyIndex, policyDescription, application, type, enforcer, values, defaultValue, parentPolicyIndex, changeAllowed);
        }
    }
}
