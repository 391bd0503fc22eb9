using System.Data;

namespace CydaNia.Data.AdminTypes.Util
{
    /// <summary>
    /// Checks on query results (the same as Util).
    /// </summary>
    public static class DataSetUtil
    {
        /// <summary>
        /// Same result as Util.NotEmpty: false for null, no tables, or an empty first table.
        /// </summary>
        public static bool NotEmpty(DataSet dataSet)
        {
            return Util.NotEmpty(dataSet);
        }
    }
}
