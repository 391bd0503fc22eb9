using System.Data;

namespace CydaNia.Data.AdminTypes.Util
{
    /// <summary>
    /// Checks on query results.
    /// </summary>
    public static class Util
    {
        /// <summary>True when the first table of the data set has at least one row.</summary>
        public static bool NotEmpty(DataSet dataSet)
        {
            return dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0;
        }
    }
}
