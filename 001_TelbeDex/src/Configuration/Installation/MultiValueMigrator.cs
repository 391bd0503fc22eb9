/*
 * Supplies multi-valued policy values during migration. For each enterprise or group it reads the
 * PolicyValue column for the configured original policy indexes through the data-access object and
 * removes duplicates. The range for both enterprises and groups is always the default range given
 * to the constructor, and no state changes after construction.
 */
using System;
using System.Collections.Generic;

namespace CydaNia.Configuration.Installation
{
    public class MultiValueMigrator : IMultiValuePolicyValueResolver
    {
        private readonly string _defaultRange;
        private readonly Int32[] _originalPolicyIndexes;
        private readonly IPolicyMigrationDataAccess _dataAccess;

        /// <param name="originalPolicyIndexes">The array of policies which were multivalued in the previous version.</param>
        public MultiValueMigrator(string defaultRange, int[] originalPolicyIndexes, IPolicyMigrationDataAccess dataAccess)
        {
            _defaultRange = defaultRange;
            _dataAccess = dataAccess;
            _originalPolicyIndexes = originalPolicyIndexes;
        }

        public string[] GetPolicyValues_Enterprise(int enterpriseIndex)
        {
            // "Enterprise" selects the enterprise-level rows, and GetPolicyValues_Group passes
            // "Group" for group-level rows. How these values map to tables is left to the
            // data-access implementation.
            List<string> allValues = _dataAccess.SelectSingleColumnAsList(_originalPolicyIndexes, enterpriseIndex, "PolicyValue", "Enterprise");

            List<string> values = Uniq(allValues);

            return values.ToArray();
        }

        /// <summary>
        /// Keeps the first occurrence of each string in its original order, using case-sensitive
        /// Contains, so ["a","b","a"] becomes ["a","b"]. An empty list gives an empty result. The
        /// cost grows quadratically with the number of values.
        /// </summary>
        private List<string> Uniq(List<string> values)
        {
            List<string> uniq = new List<string>();

            foreach (string item in values)
            {
                if (!uniq.Contains(item))
                {
                    uniq.Add(item);
                }
            }

            return uniq;
        }

        public string GetPolicyRange_Enterprise()
        {
            return _defaultRange;
        }

        public string[] GetPolicyValues_Group(int groupIndex)
        {
            List<string> allValues = _dataAccess.SelectSingleColumnAsList(_originalPolicyIndexes, groupIndex, "PolicyValue", "Group");

            List<string> values = Uniq(allValues);

            return values.ToArray();
        }

        public string GetPolicyRange_Group()
        {
            return _defaultRange;
        }
    }
}
