using System;
using System.Collections.Generic;

namespace CydaNia.Data.ClientTypes.Policy
{
    /// <summary>
    /// Reads the texts that policy ranges and values held before 3.1.3 (choices such as "ActiveDirectoryLDAP") as
    /// PolicyValueEnum members.
    /// </summary>
    public static class PolicyValueEnumLegacyHelper
    {
        // Legacy choices whose value has another name now
        private static readonly Dictionary<string, PolicyValueEnum> LegacyNames = new Dictionary<string, PolicyValueEnum>
        {
            { "ActiveDirectoryLDAP", PolicyValueEnum.ActiveDirectoryServer },
            { "CydaNiaLDAProxy", PolicyValueEnum.WindowsNTServer },
            { "Numeric", PolicyValueEnum.CharDigit }
        };

        /// <summary>
        /// The member a legacy text stands for: a renamed choice, or the member of that name.
        /// </summary>
        /// <exception cref="ArgumentException">The text names no value.</exception>
        public static PolicyValueEnum GetEnumValue(string legacyText)
        {
            PolicyValueEnum value;
            // Renamed choices are checked first, so a legacy text keeps its old meaning even when
            // a member of that name exists. A null text throws ArgumentNullException here, before
            // the documented ArgumentException.
            if (LegacyNames.TryGetValue(legacyText, out value))
            {
                return value;
            }
            // IsDefined matches one exact, case-sensitive member name. "activedirectoryserver", a
            // number such as "1", or "A, B" all reach the exception, though Enum.Parse alone would
            // accept some of them.
            if (Enum.IsDefined(typeof(PolicyValueEnum), legacyText))
            {
                return (PolicyValueEnum)Enum.Parse(typeof(PolicyValueEnum), legacyText);
            }
            throw new ArgumentException("Unknown legacy policy value: " + legacyText, nameof(legacyText));
        }
    }
}
