using System.Collections.Generic;

namespace CydaNia.Configuration.Installation
{
    /// <summary>
    /// Merges the ranges of the legacy policies a new policy replaces into the new policy's range.
    /// </summary>
    public interface IRangeSelector
    {
        /// <summary>
        /// Receives one range for each legacy policy being replaced and returns the merged range.
        /// </summary>
        string ResolveRange(IList<string> policyRanges);
    }
}
