/*
 * Numbers what enforces a policy, 1 to 22 once each. PolicyServer and POLICYSERVER differ only in
 * case and have different values, so names must be matched case-sensitively.
 */
namespace CydaNia.Data.ClientTypes.Policy
{
    /// <summary>
    /// What enforces a policy.
    /// </summary>
    public enum PolicyEnforcer
    {
        PolicyServer = 1,
        ByUser = 2,
        ByGroup = 3,
        BySystem = 4,

        DesEnforcer = 5,
        DescriptionOfrEnforcer = 6,

        LWW = 7,
        LWWI = 8,

        UserPlusAdmin = 9,
        User = 10,

        WindowsClient = 11,
        MacClient = 12,

        Server = 13,
        FDEFwDriver = 14,
        All = 15,

        NONE = 16,
        UCP_AND_STATUS = 17,
        EndPoint = 18,
        POLICYSERVER = 19,
        MANAGER = 20,

        EnforcedByDevice = 21,
        EnforcedByConsole = 22
    }
}
