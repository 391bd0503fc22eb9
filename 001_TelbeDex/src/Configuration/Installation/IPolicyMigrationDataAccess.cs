using System.Collections.Generic;

namespace CydaNia.Configuration.Installation
{
    /// <summary>
    /// Reads the legacy policy values and the policy defaults that policy migration merges.
    /// </summary>
    public interface IPolicyMigrationDataAccess
    {
        /// <summary>
        /// One column ("PolicyValue" or "PolicyRange") of every row the owner ("Enterprise": EnterprisePolicy, or
        /// "Group": GroupPolicy) holds for the given policies.
        /// </summary>
        List<string> SelectSingleColumnAsList(int[] policyIndexes, int ownerIndex, string column, string owner);

        /// <summary>
        /// Defaults are read one policy at a time, unlike the column select, which takes several
        /// indexes at once.
        /// </summary>
        string SelectPolicyDefaultValue(int policyIndex);

        string SelectPolicyDefaultRange(int policyIndex);
    }
}
