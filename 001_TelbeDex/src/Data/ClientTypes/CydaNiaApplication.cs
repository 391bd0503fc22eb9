/*
 * Numeric keys of the Application table, one for each named application; names that share a value
 * are the same value to the code.
 */
namespace CydaNia.Data.ClientTypes
{
    /// <summary>
    /// An application of the product: the key of the Application table.
    /// </summary>
    public enum CydaNiaApplication
    {
        Installer = 0,
        /// <summary>
        /// FullDiskEncryption, FullDiskAccessControl and Client are all 1, so a stored 1 turns back
        /// into just one of these names.
        /// </summary>
        FullDiskEncryption = 1,
        FullDiskAccessControl = 1,
        Client = 1,
        FileArmorOnly = 7,
        KeyArmor = 9,
        ClientServiceManager = 11,

        CydaNia = 2,
        CydaNiaFileGuard = 3,
        CydaNiaRemovableMedia = 4,
        CydaNiaTransparentMode = 5,
        PolicyServer = 8,
        PolicyServerMMC = 12,
        PSCONSOLE = 15,
        PolicyProxy = 16,
        ProtectedOffice = 17,
        MobileFirewall = 18,
        MSCommon = 19,
        Firewall = 20,
        Agent = 21,
        Finder = 22,
        MANAGER = 23
    }
}
