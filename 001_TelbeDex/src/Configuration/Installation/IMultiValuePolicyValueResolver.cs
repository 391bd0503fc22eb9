namespace CydaNia.Configuration.Installation
{
    /// <summary>
    /// Gives the values (one row each) and the range a new multi-valued policy takes for an enterprise or a group
    /// during an upgrade.
    /// </summary>
    public interface IMultiValuePolicyValueResolver
    {
        /// <summary>
        /// Each array element becomes one row's value for the enterprise with that index.
        /// </summary>
        string[] GetPolicyValues_Enterprise(int enterpriseIndex);

        string GetPolicyRange_Enterprise();

        string[] GetPolicyValues_Group(int groupIndex);

        string GetPolicyRange_Group();
    }
}
