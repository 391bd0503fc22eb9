/*
 * Lists active reports (Active = 1) in index order, capped at the filter's MaxRecords. A report is
 * disabled by clearing its Active flag, which drops it from that list.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CydaNia.Data.AdminTypes.Report;

namespace CydaNia.Data.DataProcessor.Report
{
    /// <summary>
    /// Reads and disables the reports of the primary database.
    /// </summary>
    public class ReportDataProcessor
    {
        private readonly IDatabaseClass _primaryDatabase;

        public ReportDataProcessor(IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        public List<ReportInfo> GetReports(ReportQueryFilter filter)
        {
            var reports = new List<ReportInfo>();
            // MaxRecords is the only member of the filter that shapes this query.
            DataSet result = _primaryDatabase.SelectQuery("SELECT TOP (" + filter.MaxRecords + ") ReportIndex, ReportName FROM Reports WHERE Active = 1 ORDER BY ReportIndex");
            foreach (DataRow row in result.Tables[0].Rows)
            {
                // Name is null when ReportName is NULL.
                reports.Add(new ReportInfo { Index = (int)row["ReportIndex"], Name = row["ReportName"] as string });
            }
            return reports;
        }

        /// <summary>
        /// The row is kept and only its flag changes; an index that matches no row updates nothing.
        /// </summary>
        public void DisableReport(int reportIndex)
        {
            _primaryDatabase.ExecuteCommand("UPDATE Reports SET Active = 0 WHERE ReportIndex = @ReportIndex",
                new List<DbParameter> { _primaryDatabase.GetDbParameter("@ReportIndex", MAParameterDataType.Int, reportIndex) });
        }
    }
}
