/*
 * Lists the enterprises of the primary database, one PSEnterprise per row with only its Index set,
 * in ascending index order; no other column of the row is read.
 */
using System.Collections.Generic;
using System.Data;
using CydaNia.Data.AdminTypes.Enterprise;

namespace CydaNia.Data.DataProcessor.Enterprise
{
    /// <summary>
    /// Reads the enterprises of the primary database.
    /// </summary>
    public class EnterpriseDataProcessor
    {
        private readonly IDatabaseClass _primaryDatabase;

        public EnterpriseDataProcessor(IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        /// <summary>Every row of the Enterprise table, in index order.</summary>
        public List<PSEnterprise> GetAllEnterprises()
        {
            var enterprises = new List<PSEnterprise>();
            // An empty Enterprise table gives an empty list, not null.
            foreach (DataRow row in _primaryDatabase.SelectQuery("SELECT EnterpriseIndex FROM Enterprise ORDER BY EnterpriseIndex").Tables[0].Rows)
            {
                // The cast needs EnterpriseIndex to come back as a non-null int.
                enterprises.Add(new PSEnterprise { Index = (int)row["EnterpriseIndex"] });
            }
            return enterprises;
        }
    }
}
