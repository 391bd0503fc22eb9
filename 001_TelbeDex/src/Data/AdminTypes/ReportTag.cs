/*
 * Numbers the reports and alerts from 1 to 21, with no gaps, and lists the members in alphabetical
 * order of their names.
 */
namespace CydaNia.Data.AdminTypes
{
    /// <summary>
    /// The reports and alerts the Policy Server knows; their names are the ServerSharedResources texts "ReportTag" + member.
    /// </summary>
    public enum ReportTag
    {
        /// <summary>
        /// Each name joins the "ReportTag" prefix to form a resource key, so renaming a member
        /// needs a matching resource text. The next free value is 22.
        /// </summary>
        ComponentVersionsReport = 1,
        ConsecutiveFailedLoginAttemptsOnSingleDevice = 2,
        DataArmorDeviceEncryptionStatus = 3,
        DataArmorNotFullyEncrypted = 4,
        DataArmorVersionCount = 5,
        DeviceCountByType = 6,
        DeviceOperatingSystemCount = 7,
        DevicesNotCommunicating = 8,
        DevicesWithLastLoggedInUser = 9,
        EncryptionByDeviceType = 10,
        EnterpriseAvailableLicense = 11,
        EnterpriseUserActivity = 12,
        LogIntegrity = 13,
        MobileLoginsByMonth = 14,
        PdaDevicesByLastSyncDate = 15,
        PhoneProvisioning = 16,
        PolicyTamperingInd = 17,
        PrimaryAndSecondaryActionsAlert = 18,
        UserActivityByDay = 19,
        UsersAdded = 20,
        UsersNeverLoggedOntoEncryptedLaptops = 21
    }
}
