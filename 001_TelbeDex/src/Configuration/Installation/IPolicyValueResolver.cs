namespace CydaNia.Configuration.Installation
{
    /// <summary>
    /// Gives the value and range a new single-valued policy takes for an enterprise or a group during an upgrade.
    /// </summary>
    public interface IPolicyValueResolver
    {
        /// <summary>
        /// The enterprise and group variants take the same default policy index, and the value and
        /// the range are asked for separately.
        /// </summary>
        string GetPolicyValue_Enterprise(int enterpriseIndex, int defaultPolicyIndex);

        string GetPolicyRange_Enterprise(int enterpriseIndex, int defaultPolicyIndex);

        string GetPolicyValue_Group(int groupIndex, int defaultPolicyIndex);

        string GetPolicyRange_Group(int groupIndex, int defaultPolicyIndex);
    }
}
