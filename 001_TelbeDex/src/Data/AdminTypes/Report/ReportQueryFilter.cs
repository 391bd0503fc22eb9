namespace CydaNia.Data.AdminTypes.Report
{
    /// <summary>
    /// Which reports a query returns: the active ones, at most MaxRecords of them.
    /// </summary>
    public class ReportQueryFilter
    {
        public ReportQueryFilter(int maxRecords)
        {
            MaxRecords = maxRecords;
        }

        /// <summary>
        /// Set only by the constructor; zero or negative counts are passed on unchecked.
        /// </summary>
        public int MaxRecords { get; private set; }
    }

    /// <summary>
    /// A report row.
    /// </summary>
    public class ReportInfo
    {
        public int Index { get; set; }

        public string Name { get; set; }
    }
}
