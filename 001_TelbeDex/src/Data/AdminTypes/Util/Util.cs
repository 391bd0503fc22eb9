using System;
using System.Data;

namespace CydaNia.Data.AdminTypes.Util
{
    /// <summary>
    /// Checks on query results.
    /// </summary>
    public static class Util
    {
        /// <summary>True when the first table of the data set has at least one row.</summary>
        public static bool NotEmpty(this DataSet dataSet)
        {
            // Only the first table counts; rows in later tables still give false.
            return dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0;
        }

        public static bool IsEmpty(DataSet dataSet)
        {
            return !NotEmpty(dataSet);
        }

        /// <summary>
        /// Null and DBNull.Value both count as absent, since ADO.NET gives either for missing data.
        /// </summary>
        public static bool IsNotDBNull(object value)
        {
            return value != null && !(value is DBNull);
        }
    }
}
