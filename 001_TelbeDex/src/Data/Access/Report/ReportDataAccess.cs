/*
 * Inserts one active row into Reports for each ReportTag value, named from the shared resources.
 * Nothing here looks for rows already in the table, so each call inserts every report again.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;

namespace CydaNia.Data.Access.Report
{
    /// <summary>
    /// Writes the reports the Policy Server knows (one per ReportTag) into the primary database.
    /// </summary>
    public class ReportDataAccess
    {
        /// <summary>
        /// Category 2 marks alerts and category 1 all other reports; every row gets version 1.
        /// </summary>
        private const int ReportCategoryReport = 1, ReportCategoryAlert = 2, ReportVersion = 1;

        private readonly IDatabaseClass _primaryDatabase;

        public ReportDataAccess(IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        public void InsertAllKnownReports()
        {
            foreach (ReportTag tag in Enum.GetValues(typeof(ReportTag)))
            {
                // This resource name both labels the row and decides its category below.
                string name = MaFormat.FormatEnum(ServerSharedResources.ResourceManager, tag);
                // Only a name ending in "Alert", compared case-sensitively, gets category 2; a
                // name ending in "alert" gets category 1.
                _primaryDatabase.ExecuteCommand(
                    "INSERT INTO Reports (ReportName, ReportTag, ReportVersion, ReportCategory, Active) VALUES (@ReportName, @ReportTag, @ReportVersion, @ReportCategory, 1)",
                    new List<DbParameter>
                    {
                        _primaryDatabase.GetDbParameter("@ReportName", MAParameterDataType.String, name),
                        _primaryDatabase.GetDbParameter("@ReportTag", MAParameterDataType.Int, tag),
                        _primaryDatabase.GetDbParameter("@ReportVersion", MAParameterDataType.Int, ReportVersion),
                        _primaryDatabase.GetDbParameter("@ReportCategory", MAParameterDataType.Int, name.EndsWith("Alert", StringComparison.Ordinal) ? ReportCategoryAlert : ReportCategoryReport)
                    });
            }
        }
    }
}
