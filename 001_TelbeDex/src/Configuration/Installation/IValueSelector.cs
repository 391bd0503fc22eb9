using System.Collections.Generic;

namespace CydaNia.Configuration.Installation
{
    /// <summary>
    /// Merges the values of the legacy policies a new policy replaces into the new policy's value.
    /// </summary>
    public interface IValueSelector
    {
        /// <summary>
        /// Receives one value for each legacy policy being replaced and returns the merged value.
        /// </summary>
        string ResolveValue(IList<string> policyValues);
    }
}
