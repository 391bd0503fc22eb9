/*
 * Builds policy resolvers for migration, each pairing a range selector with a value selector that
 * collapse several stored policy strings into one. The factory holds the data-access object and
 * passes it, with the original policy indexes, into every resolver it creates. The selectors are
 * pure string functions: the boolean ones count No entries, the numeric ones parse integers and
 * keep a minimum or maximum, the enum ones take a union of comma-separated options, and one keeps
 * a value only when all entries agree.
 */
namespace CydaNia.Configuration.Installation
{
    using System;
    using System.Collections.Generic;

    public class MigrationFactory
    {
        private readonly IPolicyMigrationDataAccess _policyMigrationDataAccess;

        public MigrationFactory(IPolicyMigrationDataAccess policyMigrationDataAccess)
        {
            _policyMigrationDataAccess = policyMigrationDataAccess;
        }

        /// <summary>
        /// Takes the union of options for both range and value; for example, A,B and B,C give
        /// A,B,C.
        /// </summary>
        public IPolicyValueResolver MultipleSelectTakeSuperset(params int[] originalPolicyIndexes)
        {
            return new MigratePolicyResolver(new EnumRangeSelector(), new EnumValueSelector(), originalPolicyIndexes, _policyMigrationDataAccess);
        }

        /// <summary>
        /// Keeps the larger of each range bound and the largest value.
        /// </summary>
        public IPolicyValueResolver ChooseLargestNumber(params int[] originalPolicyIndexes)
        {
            return new MigratePolicyResolver(new MaxNumericRangeSelector(), new MaxNumericValueSelector(), originalPolicyIndexes, _policyMigrationDataAccess);
        }

        /// <summary>
        /// The value becomes No as soon as any entry is No.
        /// </summary>
        public IPolicyValueResolver BooleanDefaultToNo(params int[] originalPolicyIndexes)
        {
            return new MigratePolicyResolver(new BooleanRangeSelector(), new BooleanValueSelector(), originalPolicyIndexes, _policyMigrationDataAccess);
        }
        
        public IPolicyValueResolver ChooseSmallestNumber(params int[] originalPolicyIndexes)
        {
            return new MigratePolicyResolver(new MinNumericRangeSelector(), new MinNumericValueSelector(), originalPolicyIndexes, _policyMigrationDataAccess);
        }

        /// <summary>
        /// Takes a plain array rather than params because the default value comes after it.
        /// </summary>
        public IPolicyValueResolver MultipleChoice_ExpectAllSameElseDefault(int[] originalPolicyIndexes, string defaultValue)
        {
            return new MigratePolicyResolver(new EnumRangeSelector(), new AllSameEnumElseUseDefaultValueSelector(defaultValue), originalPolicyIndexes, _policyMigrationDataAccess);
        }

        /// <summary>
        /// Returns a separate multi-value resolver built from the default range and the indexes.
        /// </summary>
        public IMultiValuePolicyValueResolver IncludeAllUniqueValues(string defaultRange, params int[] originalPolicyIndexes)
        {
            return new MultiValueMigrator(defaultRange, originalPolicyIndexes, _policyMigrationDataAccess);
        }

        /// <summary>
        /// Ranges are merged as numeric minimums, but values as an enum union, so the value strings
        /// need not be numbers.
        /// </summary>
        public IPolicyValueResolver TakeString(params int[] originalPolicyIndexes)
        {
            return new MigratePolicyResolver(new MinNumericRangeSelector(), new EnumValueSelector(), originalPolicyIndexes, _policyMigrationDataAccess);
        }
    }

    public class BooleanRangeSelector : IRangeSelector
    {
        public string ResolveRange(IList<string> policyRanges)
        {
            int noCount = 0;
            int yesCount = 0;

            foreach (var policyRange in policyRanges)
            {
                // A range may list several comma-separated options; each trimmed option that is
                // exactly No counts as No, and anything else counts as Yes.
                foreach (var s in policyRange.Split(','))
                {

                    if (s.Trim() == "No")
                    {
                        noCount++;
                    }
                    else
                    {
                        yesCount++;
                    }
                }
            }

            // Only Yes entries give Yes, only No entries give No, and a mix or an empty list gives
            // "Yes, No" with a space; for example, Yes and No,Yes give "Yes, No".
            if (yesCount > 0 && noCount == 0)
                return "Yes";
            else if (yesCount == 0 && noCount > 0)
                return "No";
            else
                return "Yes, No";
        }
    }


    internal abstract class NumericValueSelector : IValueSelector
    {
        public string ResolveValue(IList<string> policyValues)
        {
            // Seeds with the first entry, so an empty list fails at index 0. Convert.ToInt32
            // throws FormatException for non-numeric text and returns 0 for null. For example,
            // 3,7,5 gives 7 for max and 3 for min.
            int currentChoice = Convert.ToInt32(policyValues[0]);
            for (int i = 1; i < policyValues.Count; i++)
            {
                int candidate = Convert.ToInt32(policyValues[i]);
                currentChoice = ChooseValue(candidate, currentChoice);
            }

            return currentChoice.ToString();
        }

        /// <summary>
        /// Subclasses decide which of the two integers to keep at each step.
        /// </summary>
        protected abstract int ChooseValue(int candidate, int currentChoice);
    }

    class MinNumericValueSelector : NumericValueSelector
    {
        protected override int ChooseValue(int candidate, int currentChoice)
        {
            return Math.Min(candidate, currentChoice);
        }
    }

    class MaxNumericValueSelector : NumericValueSelector
    {
        protected override int ChooseValue(int candidate, int currentChoice)
        {
            return Math.Max(candidate, currentChoice);
        }
    }
    
    class EnumValueSelector : IValueSelector
    {
        public string ResolveValue(IList<string> policyValues)
        {
            // Values are merged exactly like ranges, so differing values become one comma-joined
            // list.
            return (new EnumRangeSelector()).ResolveRange(policyValues);
        }
    }

    class EnumRangeSelector : IRangeSelector
    {
        public string ResolveRange(IList<string> policyRanges)
        {
            // The list keeps first-seen order, and Contains compares exactly, so a and A stay
            // separate entries.
            List<string> uniqueOptions = new List<string>();

            foreach (var policyRange in policyRanges)
            {
                string[] options = policyRange.Split(',');

                foreach (var s in options)
                {
                    string trimmed = s.Trim();

                    if (!uniqueOptions.Contains(trimmed))
                    {
                        uniqueOptions.Add(trimmed);
                    }
                }
            }

            // Joined with a bare comma; for example, A,B and B, C give A,B,C.
            return String.Join(",", uniqueOptions.ToArray());
        }
    }
    
    internal abstract class NumericRangeSelector : IRangeSelector
    {
        public string ResolveRange(IList<string> policyRanges)
        {
            int minValue, maxValue;
            // Seeds both bounds from the first range, so an empty list fails here.
            GetLowAndHigh(policyRanges[0], out minValue, out maxValue);
            for (int i = 1; i < policyRanges.Count; i++)
            {
                int candidateMinValue, candidateMaxValue;
                GetLowAndHigh(policyRanges[i], out candidateMinValue, out candidateMaxValue);
                // Each bound is chosen on its own: with the max subclass, 1,10 and 5,20 give 5,20,
                // and with the min subclass they give 1,10.
                minValue = ChooseStartPoint(candidateMinValue, minValue);
                maxValue = ChooseEndPoint(candidateMaxValue, maxValue);
            }

            return minValue.ToString() + "," + maxValue.ToString();
        }

        private void GetLowAndHigh(string policyRange, out int low, out int high)
        {
            var ranges = policyRange.Split(',');

            // A range must have exactly two comma-separated parts, so 5 or 1,2,3 throws, and each
            // part must parse as an int.
            if (ranges.Length != 2)
                throw new Exception("Invalid policy range");

            low = Convert.ToInt32(ranges[0]);
            high = Convert.ToInt32(ranges[1]);
        }

        protected abstract int ChooseEndPoint(int candidate, int currentSelection);
        protected abstract int ChooseStartPoint(int candidate, int currentSelection);
    }

    class MaxNumericRangeSelector : NumericRangeSelector
    {
        protected override int ChooseEndPoint(int candidate, int currentSelection)
        {
            return Math.Max(candidate, currentSelection);
        }

        protected override int ChooseStartPoint(int candidate, int currentSelection)
        {
            return Math.Max(candidate, currentSelection);
        }
    }

    class MinNumericRangeSelector : NumericRangeSelector
    {
        protected override int ChooseEndPoint(int candidate, int currentSelection)
        {
            return Math.Min(candidate, currentSelection);
        }

        protected override int ChooseStartPoint(int candidate, int currentSelection)
        {
            return Math.Min(candidate, currentSelection);
        }
    }

    class BooleanValueSelector : IValueSelector
    {
        public string ResolveValue(IList<string> policyValues)
        {
            int noCount = 0;
            int yesCount = 0;

            foreach (var policyValue in policyValues)
            {
                // Compared exactly without trimming, unlike BooleanRangeSelector, so " No" counts
                // as Yes.
                if (policyValue == "No")
                {
                    noCount++;
                }
                else
                {
                    yesCount++;
                }
            }

            // Any No yields No, an empty list yields No, and Yes results only when every entry is
            // something other than No.
            if (yesCount > 0 && noCount > 0)
                return "No";
            else if (yesCount > 0)
                return "Yes";
            else
                return "No";
        }
    }

    class AllSameEnumElseUseDefaultValueSelector : IValueSelector
    {
        readonly string _defaultValue;
        
        public AllSameEnumElseUseDefaultValueSelector(string defaultValue)
        {
            _defaultValue = defaultValue;
        }

        public string ResolveValue(IList<string> policyValues)
        {
            // Compares each entry with the first by exact string equality, and the first mismatch
            // returns the default: Low,Low gives Low, while Low,High gives the default. An empty
            // list also gives the default.
            if (policyValues.Count > 0)
            {
                var firstValue = policyValues[0];
                foreach (var value in policyValues)
                {
                    if (value != firstValue)
                        return _defaultValue;
                }

                return firstValue; //all values must be same ok

            }
            
            return _defaultValue;
        }
    }


}
