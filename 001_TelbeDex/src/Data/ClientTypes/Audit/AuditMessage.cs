/*
 * Numbers the messages an audit record can carry. Twenty-two members hold the values 1 to 22, once
 * each, and three hold six-digit values outside that run.
 */
namespace CydaNia.Data.ClientTypes.Audit
{
    /// <summary>
    /// The message of an audit log record, stored as its six-digit MessageID.
    /// </summary>
    public enum AuditMessage
    {
        SCMSUpgradeSucceeded = 1,
        ServicePackUpgradedSucceeded = 2,

        ADMIN_LOGIN_REQUIRES_MMC_FAILURE = 3,
        TMCM_ASSIGN_GROUP_PROCESS_FAILURE = 4,
        REMOTE_COMMAND_RESPONSE_FAILURE = 5,

        ADUser_Upgrade_5_0_0_3015 = 6,
        ADComputer_Upgrade_5_0_0_3015 = 7,

        MA10_Coexist_with_Bitlocker = 8,
        MA10_Coexist_with_Bitlocker_Removed = 9,
        MA10_Coexist_with_Bitlocker_Excluded_Windows7 = 10,

        AgentInPowerOff = 11,
        AgentInBootToFDE = 12,
        AgentDiskEncryptionGeneral = 13,
        DiskEncryptionGeneral = 14,
        /// <summary>
        /// AVModified, AVModifyFailed and DeviceLocked carry explicit six-digit values, so the
        /// count resumes at 15 after AVModifyFailed, and a new member must avoid those three values
        /// too.
        /// </summary>
        AVModified = 904010,
        AVModifyFailed = 904011,
        AgentEmailError = 15,
        AgentLogonSuccess = 16,
        AgentLogonFail = 17,
        DeviceLocked = 200408,
        DeviceLockResult = 18,

        ID_DISK_ENCRYPTION_FAILED = 19,
        ID_DISK_REPAIR_FAILED = 20,
        ID_PREBOOT_STATEFILE_ERROR = 21,
        ID_INSTALLER_DESKTOP_SILENT_INSTALLATION = 22
    }
}
