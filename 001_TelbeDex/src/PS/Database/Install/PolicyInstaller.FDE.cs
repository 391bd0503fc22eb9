/*
 * Seeds the disk-encryption policy catalogue by making one InsertPolicy call per policy, each with
 * the same nine arguments: index, legacy name, application, data type, enforcer, allowed values,
 * default, parent index and a multiple-value flag. The entries form a tree through the parent
 * index. Four roots have a null parent, and every parent in this method is inserted before any
 * policy that names it. Allowed values are encoded by data type: booleans, two-number spans and
 * enum choice lists go through _serializationHelper.SerializeToXml, while bit-field, blob and
 * image entries carry a plain decimal string. Defaults are strings too, built either with ToString
 * or as serialized lists.
 */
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
            // The nine locals are shared by every block and never reset between them, so each
            // block assigns all nine before its InsertPolicy call. A new block that skipped one
            // would silently pass the value left over from the block above it.
            PolicyIndex policyIndex;
            string legacyPolicyName;
            CydaNiaApplication application;
            PolicyDataType type;
            PolicyEnforcer enforcer;
            string values;
            string defaultValue;
            // Nullable so root entries can pass null as their parent. Every other entry passes an
            // index that is inserted earlier in this same method.
            PolicyIndex? parentPolicyIndex;
            bool multipleValue;

            // First root entry, with a null parent. Type entries that act as groups use a one-item
            // list holding true as their allowed values and True as their default.
            // AllowUserToUninstall, AllowUserRecovery, Theme, AllowChangeWifiSettings and
            // Section_Wifi all name this index as their parent.
            policyIndex = PolicyIndex.EncryptionMode;
            legacyPolicyName = "Client";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DesEnforcer;
            // The list is passed to SerializeToXml whole, so the stored allowed values are the XML
            // form of a List<bool>, not the text True.
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            // bool.ToString yields the capitalized text True or False, so boolean defaults here
            // are stored in that form rather than as 1, 0 or lower case.
            defaultValue = true.ToString();
            parentPolicyIndex = null;
            multipleValue = false;
            // Arguments go in the same order in every block and are matched by position. Swapping
            // two string arguments, such as values and defaultValue, would still compile and would
            // store each in the other's place.
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Boolean entries list both true and false as allowed values, and the default, False
            // here, is one of them. Its parent is EncryptionMode, inserted by the block above.
            policyIndex = PolicyIndex.AllowUserToUninstall;
            legacyPolicyName = "AllowUserToUninstall";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.EncryptionMode;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Second root entry. Most of the login policies that follow name this index as their
            // parent, as do TokenAuthentication, AllowChangeBGColor and AllowChangeLoginBanner
            // further down, and this block comes before all of them.
            policyIndex = PolicyIndex.Section_Login;
            legacyPolicyName = "Login";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = null;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Each Numeric entry in this method passes a two-element int list, smaller number
            // first, and a default that falls between the two. Here the list holds 0 and 999 and
            // the default is 360.
            policyIndex = PolicyIndex.AccountLockoutPeriod;
            legacyPolicyName = "AccountLockoutPeriod";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DesEnforcer;
            // The stored allowed values are the XML of a List<int>, not the two numbers joined as
            // plain text.
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 999 });
            defaultValue = 360.ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // BitField entries skip serialization. 0xFF.ToString() produces the decimal text 255,
            // not a hex form, and the default is an empty string rather than a serialized empty
            // list.
            policyIndex = PolicyIndex.DeadManSwitch;
            legacyPolicyName = "DeadManSwitch";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = 0xFF.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // ULong entries list their choices as PolicyValueEnum members serialized to XML, but
            // the default is a single member written as decimal text, so the two fields use
            // different encodings. Here ShutDown is both one of the three allowed choices and the
            // default.
            policyIndex = PolicyIndex.DeviceLockedAction;
            legacyPolicyName = "DeviceLockedAction";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.ShutDown, PolicyValueEnum.DisableLogin, PolicyValueEnum.LockAccount });
            // Casting to int before ToString writes the member's number. Calling ToString on the
            // enum value itself would write the member name instead.
            defaultValue = ((int)PolicyValueEnum.ShutDown).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Uses the same two-number pattern as AccountLockoutPeriod, with 0 and 100 in the list
            // and a default of 5.
            policyIndex = PolicyIndex.FailedAttemptsAllowed;
            legacyPolicyName = "FailedAttemptsAllowed";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 100 });
            defaultValue = (5).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Uses the same 255 value string as DeadManSwitch, but its default is the XML of an
            // empty List<string> rather than an empty string, and multipleValue is true.
            // SupportInfo below repeats this exact shape.
            policyIndex = PolicyIndex.IFFound;
            legacyPolicyName = "IFFound";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = 0xFF.ToString();
            // An empty list still serializes to list XML. That text differs from the empty string
            // that DeadManSwitch uses as its default.
            defaultValue = _serializationHelper.SerializeToXml(new List<string>());
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = true;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Widest numeric span in the method, 0 to 999999, with a default of 1. Both bounds and
            // the default are plain ints, so the list is serialized without conversion.
            policyIndex = PolicyIndex.LockDeviceTimeDelay;
            legacyPolicyName = "LockDeviceTimeDelay";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 999999 });
            defaultValue = (1).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Matches IFFound field for field except for the index and legacy name. That includes
            // the serialized empty string list as default and multipleValue set to true.
            policyIndex = PolicyIndex.SupportInfo;
            legacyPolicyName = "SupportInfo";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = 0xFF.ToString();
            defaultValue = _serializationHelper.SerializeToXml(new List<string>());
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = true;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Although the index has the Section_ prefix, this entry is a ULong choice list, not a
            // Type group, and its legacy name AccountLockoutAction drops the prefix. The allowed
            // choices are DisableLogin and LockAccount, and the default is LockAccount written as
            // decimal text.
            policyIndex = PolicyIndex.Section_AccountLockoutAction;
            legacyPolicyName = "AccountLockoutAction";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.DisableLogin, PolicyValueEnum.LockAccount });
            defaultValue = ((int)PolicyValueEnum.LockAccount).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // The index name and legacy name differ, PreBootBypassEnabled versus PrebootBypass.
            // The legacy string is passed exactly as written and is not derived from the index.
            policyIndex = PolicyIndex.PreBootBypassEnabled;
            legacyPolicyName = "PrebootBypass";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // A Type group that is itself a child of Section_Login and has multipleValue set.
            // LegalNoticeDisplayTime and LegalNoticeText below point to it, and this block comes
            // before both.
            policyIndex = PolicyIndex.LegalNotice;
            legacyPolicyName = "LegalNotice";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = true;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Flag entries differ from ULong entries in their default. Here it is a serialized
            // List<PolicyValueEnum> holding UntilClick, so the default uses the same XML encoding
            // as the allowed TimeOut and UntilClick list.
            policyIndex = PolicyIndex.LegalNoticeDisplayTime;
            legacyPolicyName = "LegalNoticeDisplayTime";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Flag;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.TimeOut, PolicyValueEnum.UntilClick });
            // Even a single default choice is wrapped in a one-item list before serializing,
            // keeping the default in list form like the allowed values.
            defaultValue = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.UntilClick });
            parentPolicyIndex = PolicyIndex.LegalNotice;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Blob entry whose allowed values are the decimal text 1024 and whose default is an
            // empty string. The Image entries further down use the same value string.
            policyIndex = PolicyIndex.LegalNoticeText;
            legacyPolicyName = "LegalNoticeText";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Blob;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.LegalNotice;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // From here on most entries use DescriptionOfrEnforcer instead of DesEnforcer. The
            // enforcer is set inside each block, so moving a block does not change which enforcer
            // it gets.
            policyIndex = PolicyIndex.AllowUserRecovery;
            legacyPolicyName = "AllowUserRecovery";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.EncryptionMode;            
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);
            
            // Image entry under EncryptionMode, encoded like LegalNoticeText: 1024 as text with an
            // empty default.
            policyIndex = PolicyIndex.Theme;
            legacyPolicyName = "Theme";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Image;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.EncryptionMode;            
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Defaults to True, unlike AllowUserToUninstall and AllowUserRecovery, the other
            // Boolean children of EncryptionMode, which default to False.
            policyIndex = PolicyIndex.AllowChangeWifiSettings;
            legacyPolicyName = "AllowUserToChangeWiFi";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = (true).ToString();
            parentPolicyIndex = PolicyIndex.EncryptionMode;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Third root entry. EncryptDevice, EncryptionKeySize and EncryptionOnlyUsedSpace name
            // it as their parent and follow directly.
            policyIndex = PolicyIndex.Section_Encryption;
            legacyPolicyName = "Encryption";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = null;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // A Boolean whose allowed list holds only true, so False is not among its allowed
            // values. The default True is the single choice.
            policyIndex = PolicyIndex.EncryptDevice;
            legacyPolicyName = "EncryptDevice";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = PolicyIndex.Section_Encryption;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // The allowed list offers KeySizeAes128 and KeySizeAes256, and the default is
            // KeySizeAes256's int value written as decimal text.
            policyIndex = PolicyIndex.EncryptionKeySize;
            legacyPolicyName = "EncryptionKeySize";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.KeySizeAes128, PolicyValueEnum.KeySizeAes256 });
            defaultValue = ((int)PolicyValueEnum.KeySizeAes256).ToString();
            parentPolicyIndex = PolicyIndex.Section_Encryption;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Boolean pair under Section_Encryption with a default of False.
            policyIndex = PolicyIndex.EncryptionOnlyUsedSpace;
            legacyPolicyName = "EncryptionOnlyUsedSpace";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.Section_Encryption;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Declared as Type but, unlike the group roots, it allows both true and false and
            // defaults to False. TokenPassthruLogin and OCSPValidation are its children, giving
            // the chain Section_Login, TokenAuthentication, OCSPValidation, with the OCSP settings
            // one level further down.
            policyIndex = PolicyIndex.TokenAuthentication;
            legacyPolicyName = "TokenAuthentication";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Legacy name TokenPassthru differs from the index name TokenPassthruLogin.
            policyIndex = PolicyIndex.TokenPassthruLogin;
            legacyPolicyName = "TokenPassthru";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.TokenAuthentication;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Another Type entry with a true-and-false list and a default of False. Every OCSP
            // entry below, including Section_OCSPResponders, names this index or one of its
            // children as parent.
            policyIndex = PolicyIndex.OCSPValidation;
            legacyPolicyName = "OCSPValidation";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = false.ToString();
            parentPolicyIndex = PolicyIndex.TokenAuthentication;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Numeric span 0 to 365 with a default of 7. The legacy name OCSPGrace is shorter than
            // the index name.
            policyIndex = PolicyIndex.OCSPGracePeriod;
            legacyPolicyName = "OCSPGrace";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 365 });
            defaultValue = 7.ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // The only Image entry with multipleValue set to true. Its value string 1024 and empty
            // default match the other Image entries.
            policyIndex = PolicyIndex.OCSPCertificateAuthorityCertificates;
            legacyPolicyName = "OCSPCACertificates";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Image;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            multipleValue = true;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Boolean under OCSPValidation with a default of True.
            policyIndex = PolicyIndex.OCSPShowSuccess;
            legacyPolicyName = "OCSPShowSuccess";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Boolean;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = (true).ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // The three OCSP status-action entries, for expired, revoked and unknown status, share
            // the same five-choice list (Prompt, DisableLogin, Failure, Warn, Ignore) and the same
            // default, Warn. Each block builds its own list, so changing one does not change the
            // other two.
            policyIndex = PolicyIndex.OCSPExpiredCertificateStatusAction;
            legacyPolicyName = "OCSPExpiredCertificateStatusAction";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.Prompt, PolicyValueEnum.DisableLogin, PolicyValueEnum.Failure, PolicyValueEnum.Warn, PolicyValueEnum.Ignore });
            defaultValue = ((int)PolicyValueEnum.Warn).ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Identical to the expired-status entry apart from its index and legacy name.
            policyIndex = PolicyIndex.OCSPRevokedCertificateStatusAction;
            legacyPolicyName = "OCSPRevokedCertificateStatusAction";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.Prompt, PolicyValueEnum.DisableLogin, PolicyValueEnum.Failure, PolicyValueEnum.Warn, PolicyValueEnum.Ignore });
            defaultValue = ((int)PolicyValueEnum.Warn).ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Third copy of the same choice list and Warn default, for unknown status.
            policyIndex = PolicyIndex.OCSPUnknownCertificateStatusAction;
            legacyPolicyName = "OCSPUnknownCertificateStatusAction";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.Prompt, PolicyValueEnum.DisableLogin, PolicyValueEnum.Failure, PolicyValueEnum.Warn, PolicyValueEnum.Ignore });
            defaultValue = ((int)PolicyValueEnum.Warn).ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Type group under OCSPValidation with multipleValue set to true. OCSPResponderURL and
            // OCSPResponderCertificate are its children and follow it directly.
            policyIndex = PolicyIndex.Section_OCSPResponders;
            legacyPolicyName = "OCSPResponders";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = (true).ToString();
            parentPolicyIndex = PolicyIndex.OCSPValidation;
            multipleValue = true;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Unlike the other BitField entries, which pass 255, this one passes the decimal text
            // 1024, the same string the Blob and Image entries use.
            policyIndex = PolicyIndex.OCSPResponderURL;
            legacyPolicyName = "OCSPResponderURL";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_OCSPResponders;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Image entry under Section_OCSPResponders with 1024 as its value string and an empty
            // default.
            policyIndex = PolicyIndex.OCSPResponderCertificate;
            legacyPolicyName = "OCSPResponderCertificate";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Image;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_OCSPResponders;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // A Type switch under Section_Login that allows true and false and defaults to False.
            // The three color entries that follow are its children.
            policyIndex = PolicyIndex.AllowChangeBGColor;
            legacyPolicyName = "EnableToChangeBGColor";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = (false).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // The three color channels share the span 0 to 255 and differ only in index, legacy
            // name and default: 57 for red, 59 for green and 63 for blue.
            policyIndex = PolicyIndex.BGColorR;
            legacyPolicyName = "SetBGColorRed";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 255 });
            defaultValue = 57.ToString();
            parentPolicyIndex = PolicyIndex.AllowChangeBGColor;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Green channel, same span as red, with a default of 59.
            policyIndex = PolicyIndex.BGColorG;
            legacyPolicyName = "SetBGColorGreen";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 255 });
            defaultValue = 59.ToString();
            parentPolicyIndex = PolicyIndex.AllowChangeBGColor;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Blue channel, same span, with a default of 63.
            policyIndex = PolicyIndex.BGColorB;
            legacyPolicyName = "SetBGColorBlue";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 255 });
            defaultValue = 63.ToString();
            parentPolicyIndex = PolicyIndex.AllowChangeBGColor;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Follows the AllowChangeBGColor pattern: a Type switch under Section_Login that
            // defaults to False, with LoginBanner as its child.
            policyIndex = PolicyIndex.AllowChangeLoginBanner;
            legacyPolicyName = "EnableToChangeBanner";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true, false });
            defaultValue = (false).ToString();
            parentPolicyIndex = PolicyIndex.Section_Login;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Image entry with 1024 as its value string and an empty default, placed under
            // AllowChangeLoginBanner.
            policyIndex = PolicyIndex.LoginBanner;
            legacyPolicyName = "LoginBanner";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Image;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 1024.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.AllowChangeLoginBanner;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Fourth and last root. Its legacy name is Password, the same string used by the Wifi
            // Password entry at the end, so the legacy name alone does not distinguish the two;
            // only the index does.
            policyIndex = PolicyIndex.EncryptionAuthenticationMethod;
            legacyPolicyName = "Password";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = null;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Flag entry with four allowed methods and a serialized default list that holds only
            // Password, so the default is a one-member list rather than a single int.
            policyIndex = PolicyIndex.AllowedAuthenticationMethods;
            legacyPolicyName = "AllowedAuthenticationMethods";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Flag;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.Password, PolicyValueEnum.PasswordPin, PolicyValueEnum.Token, PolicyValueEnum.TokenPin });
            defaultValue = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.Password });
            parentPolicyIndex = PolicyIndex.EncryptionAuthenticationMethod;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Wifi group under EncryptionMode with multipleValue set to true. The five entries
            // after it are its children and close the method.
            policyIndex = PolicyIndex.Section_Wifi;
            legacyPolicyName = "Wifi";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Type;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<bool> { true });
            defaultValue = true.ToString();
            parentPolicyIndex = PolicyIndex.EncryptionMode;
            multipleValue = true;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // The only Wifi child that uses DesEnforcer. Its span is 0 to 16 with a default of 1.
            policyIndex = PolicyIndex.Priority;
            legacyPolicyName = "Priority";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.Numeric;
            enforcer = PolicyEnforcer.DesEnforcer;
            values = _serializationHelper.SerializeToXml(new List<int> { 0, 16 });
            defaultValue = (1).ToString();
            parentPolicyIndex = PolicyIndex.Section_Wifi;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // 255.ToString() gives the same text as 0xFF.ToString(), so SSID, UserName and
            // Password share the value string 255 with DeadManSwitch, IFFound and SupportInfo.
            policyIndex = PolicyIndex.SSID;
            legacyPolicyName = "SSID";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 255.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_Wifi;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Eight allowed security types. The default None is cast to int, so the stored default
            // is its numeric value as decimal text, in line with the other ULong defaults.
            policyIndex = PolicyIndex.SecurityType;
            legacyPolicyName = "SecurityType";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.ULong;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = _serializationHelper.SerializeToXml(new List<PolicyValueEnum> { PolicyValueEnum.None, PolicyValueEnum.WEP_Open, PolicyValueEnum.WEP_Shared, PolicyValueEnum.WPA, PolicyValueEnum.WPA_PSK, PolicyValueEnum.WPA2, PolicyValueEnum.WPA2_PSK, PolicyValueEnum.IEEE8021x });
            defaultValue = ((int)PolicyValueEnum.None).ToString();
            parentPolicyIndex = PolicyIndex.Section_Wifi;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // BitField entry under Section_Wifi with the value string 255 and an empty default.
            policyIndex = PolicyIndex.UserName;
            legacyPolicyName = "UserName";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 255.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_Wifi;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);

            // Last entry; the method returns after this call. The index is the Wifi Password,
            // distinct from EncryptionAuthenticationMethod even though both use the legacy name
            // Password.
            policyIndex = PolicyIndex.Password;
            legacyPolicyName = "Password";
            application = CydaNiaApplication.Client;
            type = PolicyDataType.BitField;
            enforcer = PolicyEnforcer.DescriptionOfrEnforcer;
            values = 255.ToString();
            defaultValue = "";
            parentPolicyIndex = PolicyIndex.Section_Wifi;
            multipleValue = false;
            InsertPolicy(policyIndex, legacyPolicyName, application, type, enforcer, values, defaultValue, parentPolicyIndex, multipleValue);
        }
    }
}
