/*
 * Registers the File Armor policy definitions, calling InsertPolicy once per policy and scoping
 * every one to CydaNiaApplication.FileArmorOnly. Each call passes the policy index, its tier 2
 * name, a value type, an enforcer, the allowed values (mostly XML from _serializationHelper), a
 * default value as a string, an optional parent index and a final flag. The six NODE policies form
 * a tree: FileArmor, Encryption, Login and Password have a null parent, while RemovableMedia and
 * LoginLegalNotice are nested. Each parent is inserted earlier than any policy that names it as
 * parent. Defaults are always strings: bool.ToString gives "True" or "False", enum defaults are
 * the integer value, and list defaults are serialized XML.
 */
using System.Collections.Generic;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;

namespace CydaNia.PS.Database.Install
{
    public partial class PolicyInstaller
    {

        /// <summary>
        /// Inserts the File Armor policies into the data base
        /// </summary>
        private void InsertFileArmorPolicies()
        {
            // A root NODE entry, with null as its parent. Its allowed values are a one-item list
            // holding true, and its default is "True". The other NODE entries use the same pair.
            InsertPolicy(PolicyIndex.FileArmor,
                "Computer", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.NODE,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<bool> { true }),
                true.ToString(),
                null,
                false);

            // A BOOL policy lists both true and false as allowed values. Its default is "True", so
            // uninstalling is allowed unless it is changed. Its parent is the FileArmor node
            // inserted just above.
            InsertPolicy(PolicyIndex.FileArmorAllowUserToUninstall,
                "AllowUserToUninstall", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.BOOL,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<bool> { true, false }),
                true.ToString(),
                PolicyIndex.FileArmor,
                false);

            // Encryption is the second root node. It is inserted before the seven calls that
            // follow, all of which name PolicyIndex.Encryption as their parent.
            InsertPolicy(PolicyIndex.Encryption,
                "Encryption", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.NODE,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<bool> { true }),
                true.ToString(),
                null,
                false);

            // For this LIST policy, the allowed values and the default are the same four-item
            // list, so all four methods are enabled by default. The two lists are built
            // separately, so a change to one has to be repeated in the other.
            InsertPolicy(PolicyIndex.EncryptionAllowedEncryptionMethod, // Policy index
                "AllowedEncryptionMethod", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.LIST,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(
                    new List<PolicyValueEnum>
                    {
                        PolicyValueEnum.Blowfish448,
                        PolicyValueEnum.Cast128,
                        PolicyValueEnum.TripleDes,
                        PolicyValueEnum.Aes256
                    }), // Data type and index of possible values
                _serializationHelper.SerializeToXml(
                    new List<PolicyValueEnum>
                    {
                        PolicyValueEnum.Blowfish448,
                        PolicyValueEnum.Cast128,
                        PolicyValueEnum.TripleDes,
                        PolicyValueEnum.Aes256
                    }),
                PolicyIndex.Encryption,
                false);

            // The default for this ENUM policy is the integer value of PolicyValueEnum.UserKey
            // turned into a string, not the enum name. UserKey is also the first of the three
            // allowed keys listed.
            InsertPolicy(PolicyIndex.EncryptionEncryptionKeyUsed,
                "EncryptionKeyUsed", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.ENUM,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(
                    new List<PolicyValueEnum>
                    {
                        PolicyValueEnum.UserKey,
                        PolicyValueEnum.PolicyKey,
                        PolicyValueEnum.GroupKey,
                    }),
                ((int)PolicyValueEnum.UserKey).ToString(),
                PolicyIndex.Encryption,
                false);

            // PATH policies put a bare number string, "255", in the slot where other types pass a
            // serialized list. The default is a serialized one-item string list, and the path
            // keeps the %DESKTOP% token unexpanded. The final flag is true, unlike most calls
            // here.
            InsertPolicy(PolicyIndex.EncryptionSpecifyFoldersToEncrypt, // Policy index
                "SpecifyFoldersToEncrypt", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.PATH,
                PolicyEnforcer.LWW,
                "255",
                _serializationHelper.SerializeToXml(
                    new List<string> { @"%DESKTOP%\Encrypted Files" }),
                PolicyIndex.Encryption,
                true
            );

            // This BOOL policy defaults to "False", so the optical drive stays enabled unless the
            // policy is changed.
            InsertPolicy(PolicyIndex.EncryptionDisableOpticalDrive,
                "DisableOpticalDrive", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.BOOL,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<bool> { true, false }),
                false.ToString(),
                PolicyIndex.Encryption,
                false);

            // This BOOL policy defaults to "True", which allows secure delete by default under the
            // Encryption node.
            InsertPolicy(PolicyIndex.EncryptionAllowSecureDelete,
                "AllowSecureDelete", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.BOOL,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<bool> { true, false }),
                true.ToString(),
                PolicyIndex.Encryption,
                false);

            // RemovableMedia is a NODE, but unlike the four root nodes it has Encryption as its
            // parent. That makes it a second-level node, which the four calls after it use as
            // their parent.
            InsertPolicy(PolicyIndex.RemovableMedia,
                "RemovableMedia", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.NODE,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<bool> { true }),
                true.ToString(),
                PolicyIndex.Encryption,
                false);

            // This BOOL policy defaults to "False", so by default removable media is not fully
            // encrypted.
            InsertPolicy(PolicyIndex.RemovableMediaFullyEncryptDevice,
                "FullyEncryptDevice", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.BOOL,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<bool> { true, false }),
                false.ToString(),
                PolicyIndex.RemovableMedia,
                false);

            // This is the second PATH policy. Like the first, it takes "255" in the allowed-values
            // slot and true as the final flag. Here, though, the default is a serialized empty
            // list, so no folders are chosen by default.
            InsertPolicy(PolicyIndex.RemovableMediaFoldersToEncryptOnRemovableMedia,
                "FoldersToEncryptOnRemovableMedia", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.PATH,
                PolicyEnforcer.LWW,
                "255",
                _serializationHelper.SerializeToXml(new List<string> { }),
                PolicyIndex.RemovableMedia,
                true
            );

            // The ENUM default is the integer for ReadOnly, the middle of its three options, so by
            // default USB drives are limited rather than left unmanaged or hidden.
            InsertPolicy(PolicyIndex.RemovableMediaDisableUSBDrive,
                "DisableUSBDrive", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.ENUM,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(
                    new List<PolicyValueEnum>
                    {
                                PolicyValueEnum.DoNotManage,
                                PolicyValueEnum.ReadOnly,
                                PolicyValueEnum.Hide
                    }),
                ((int)PolicyValueEnum.ReadOnly).ToString(),
                PolicyIndex.RemovableMedia,
                false);

            // This ENUM policy offers two options and defaults to the integer value of
            // PolicyValueEnum.All.
            InsertPolicy(PolicyIndex.RemovableMediaAllowedUSBDevices,
                "AllowedUSBDevices", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.ENUM,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml( // Data type and index of possible values
                    new List<PolicyValueEnum>
                    {
                                PolicyValueEnum.All,
                                PolicyValueEnum.ExcludeAudioHIDVideo
                    }),
                ((int)PolicyValueEnum.All).ToString(),
                PolicyIndex.RemovableMedia,
                false);

            // Login is the third root node. It is the parent of the next four policies and of the
            // LegalNotice node that comes later.
            InsertPolicy(PolicyIndex.Login,
                "Login", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.NODE,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<bool> { true }),
                true.ToString(),
                null,
                false);

            // This ENUM policy defaults to the integer for TimeDelay. That option fits
            // LoginLockDeviceTimeDelay, which is inserted two calls below.
            InsertPolicy(PolicyIndex.LoginDeviceLockedAction,
                "DeviceLockedAction", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.ENUM,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(
                    new List<PolicyValueEnum>
                    {
                                PolicyValueEnum.TimeDelay,
                                PolicyValueEnum.RemoteAuthentication
                    }),
                ((int)PolicyValueEnum.TimeDelay).ToString(),
                PolicyIndex.Login,
                false);

            // RANGE policies pass their bounds as a two-item int list [min, max]. Here that is 0
            // to 100, and the default of "5" lies inside the range.
            InsertPolicy(PolicyIndex.LoginFailedAttemptsAllowed,
                "FailedAttemptsAllowed", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.RANGE,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<int> { 0, 100 }),
                "5",
                PolicyIndex.Login,
                false);

            // The range runs from 0 to 999999, and the default of "1" is near the bottom of it.
            InsertPolicy(PolicyIndex.LoginLockDeviceTimeDelay,
                "LockDeviceTimeDelay", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.RANGE,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<int> { 0, 999999 }),
                "1",
                PolicyIndex.Login,
                false);

            // This is the only policy in this method that uses PolicyEnforcer.LWWI; every other
            // call uses LWW. Its default is a one-item subset of the four allowed methods, holding
            // FixedPassword.
            InsertPolicy(PolicyIndex.LoginAuthenticationMethods,
                "AuthenticationMethods", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.LIST,
                PolicyEnforcer.LWWI,
                _serializationHelper.SerializeToXml( // Data type and index of possible values
                    new List<PolicyValueEnum>
                    {
                                PolicyValueEnum.FixedPassword,
                                PolicyValueEnum.ColorCode,
                                PolicyValueEnum.Pin,
                                PolicyValueEnum.SmartCard
                    }),
                _serializationHelper.SerializeToXml(
                    new List<PolicyValueEnum>
                    {
                                PolicyValueEnum.FixedPassword
                    }),
                PolicyIndex.Login,
                false);

            // Password is the fourth root node, and the parent of the next two policies.
            InsertPolicy(PolicyIndex.Password,
                "Password", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.NODE,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<bool> { true }),
                true.ToString(),
                null,
                false);

            // This BOOL policy defaults to "False", so by default no physical token is required.
            InsertPolicy(PolicyIndex.PasswordPhysicalTokenRequired,
                "PhysicalTokenRequired", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.BOOL,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<bool> { true, false }),
                false.ToString(),
                PolicyIndex.Password,
                false);

            // This RANGE policy has bounds of 0 to 999 and a default of "360", which lies inside
            // them.
            InsertPolicy(PolicyIndex.PasswordForceTalkingToServer,
                "ForceTalkingToServer", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.RANGE,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<int> { 0, 999 }),
                "360",
                PolicyIndex.Password,
                false);

            // LegalNotice is a NODE placed under Login, and it is inserted here, after the
            // Password block, rather than beside the other Login children. It comes before its own
            // two children below. It is the only NODE here whose final flag is true.
            InsertPolicy(PolicyIndex.LoginLegalNotice,
                "LegalNotice", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.NODE,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(new List<bool> { true }),
                true.ToString(),
                PolicyIndex.Login,
                true);

            // In this LIST policy, the allowed values and the default are both a one-item list
            // holding Startup.
            InsertPolicy(PolicyIndex.LoginLegalNoticeDisplayTime,
                "LegalNoticeDisplayTime", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.LIST,
                PolicyEnforcer.LWW,
                _serializationHelper.SerializeToXml(
                    new List<PolicyValueEnum>
                    {
                                PolicyValueEnum.Startup
                    }),
                _serializationHelper.SerializeToXml(
                    new List<PolicyValueEnum>
                    {
                                PolicyValueEnum.Startup
                    }),
                PolicyIndex.LoginLegalNotice,
                false);

            // STRING, like PATH, passes a bare number string, "1024", in the allowed-values slot.
            // Its default is an empty string.
            InsertPolicy(PolicyIndex.LoginLegalNoticeText,
                "LegalNoticeText", // Tier 2 name
                CydaNiaApplication.FileArmorOnly,
                PolicyDataType.STRING,
                PolicyEnforcer.LWW,
                "1024",
                "",
                PolicyIndex.LoginLegalNotice,
                false);
        }
    }
}
