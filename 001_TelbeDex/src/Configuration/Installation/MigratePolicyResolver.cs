/*
 * Resolves the value or range of a migrated policy at enterprise or group level by fetching the
 * stored entries of a set of original policies and merging them into one string. The data-access
 * object supplies both the stored entries and the defaults, and the injected range and value
 * selectors decide how several entries combine. Each method checks for an empty result first and
 * falls back to the new policy's default, so the selectors only ever receive at least one entry.
 */
namespace CydaNia.Configuration.Installation
{
    using System.Collections.Generic;

    class MigratePolicyResolver : IPolicyValueResolver
    {
        private readonly IRangeSelector _rangeSelector;
        private readonly IValueSelector _valueSelector;
        /// <summary>
        /// Indexes of the original policies whose stored entries are merged into one result.
        /// </summary>
        private readonly int[] _originalPoliciesIndexes;

        private readonly IPolicyMigrationDataAccess _policyMigrationDataAccess;
        
        internal MigratePolicyResolver(IRangeSelector rangeSelector, IValueSelector valueSelector, int[] originalPoliciesIndexes, IPolicyMigrationDataAccess policyMigrationDataAccess)
        {
            _rangeSelector = rangeSelector;
            _originalPoliciesIndexes = originalPoliciesIndexes;
            _valueSelector = valueSelector;

            _policyMigrationDataAccess = policyMigrationDataAccess;
        }
        public string GetPolicyValue_Enterprise(int enterpriseIndex, int defaultPolicyIndex)
        {
            // Fetches the PolicyValue column for this enterprise across all the original policy
            // indexes.
            IList<string> policyValues = _policyMigrationDataAccess.SelectSingleColumnAsList(_originalPoliciesIndexes, enterpriseIndex, "PolicyValue", "Enterprise");
            // This check matters because the numeric selectors read element 0 and would fail on an
            // empty list.
            if (policyValues.Count == 0)
            {
                return _policyMigrationDataAccess.SelectPolicyDefaultValue(defaultPolicyIndex);
            }

            return _valueSelector.ResolveValue(policyValues);
        }

        public string GetPolicyRange_Enterprise(int enterpriseIndex, int defaultPolicyIndex)
        {
            IList<string> policyRanges = _policyMigrationDataAccess.SelectSingleColumnAsList(_originalPoliciesIndexes, enterpriseIndex, "PolicyRange", "Enterprise");
            if (policyRanges.Count == 0)
            {
                return _policyMigrationDataAccess.SelectPolicyDefaultRange(defaultPolicyIndex);
            }

            return _rangeSelector.ResolveRange(policyRanges);
        }

        public string GetPolicyValue_Group(int groupIndex, int defaultPolicyIndex)
        {
            // Same as the enterprise lookup, but scoped to Group and keyed by the group index.
            IList<string> policyValues = _policyMigrationDataAccess.SelectSingleColumnAsList(_originalPoliciesIndexes, groupIndex, "PolicyValue", "Group");
            if (policyValues.Count == 0)
            {
                return _policyMigrationDataAccess.SelectPolicyDefaultValue(defaultPolicyIndex);
            }

            return _valueSelector.ResolveValue(policyValues);
        }

        public string GetPolicyRange_Group(int groupIndex, int defaultPolicyIndex)
        {
            // Range counterpart of the group value lookup, with the same fallback to the default
            // range.
            IList<string> policyRanges = _policyMigrationDataAccess.SelectSingleColumnAsList(_originalPoliciesIndexes, groupIndex, "PolicyRange", "Group");
            if (policyRanges.Count == 0)
            {
                return _policyMigrationDataAccess.SelectPolicyDefaultRange(defaultPolicyIndex);
            }

            return _rangeSelector.ResolveRange(policyRanges);
        }
    }
}
