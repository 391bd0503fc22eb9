using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CydaNia.Data;

namespace CydaNia.Configuration.Installation
{
    /// <summary>
    /// Reads legacy policy values from the EnterprisePolicy and GroupPolicy tables, and policy defaults from the Policy
    /// table, of the primary database being upgraded.
    /// </summary>
    public class PolicyMigrationDataAccess : IPolicyMigrationDataAccess
    {
        private readonly CydaNia.IDatabaseClass _primaryDatabase;

        public PolicyMigrationDataAccess(CydaNia.IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        /// <summary>
        /// The rows come policy by policy in the order the indexes are given, each policy's rows in ArrayIndex order;
        /// a NULL cell reads as an empty string.
        /// </summary>
        public List<string> SelectSingleColumnAsList(int[] policyIndexes, int ownerIndex, string column, string owner)
        {
            // Column and owner are written into the SQL text, not passed as parameters. Only these
            // names are accepted, and anything else throws before any query runs.
            if (column != "PolicyValue" && column != "PolicyRange")
            {
                throw new ArgumentException("Unknown policy column: " + column, nameof(column));
            }
            if (owner != "Enterprise" && owner != "Group")
            {
                throw new ArgumentException("Unknown policy owner: " + owner, nameof(owner));
            }

            // For example, column "PolicyValue" with owner "Group" gives SELECT PolicyValue FROM
            // GroupPolicy WHERE GroupIndex = @OwnerIndex AND PolicyIndex = @PolicyIndex ORDER BY
            // ArrayIndex.
            string sql = string.Format("SELECT {0} FROM {1}Policy WHERE {1}Index = @OwnerIndex AND PolicyIndex = @PolicyIndex ORDER BY ArrayIndex", column, owner);
            var result = new List<string>();
            // One query runs per policy index. An empty array returns an empty list without
            // querying.
            foreach (int policyIndex in policyIndexes)
            {
                DataSet rows = _primaryDatabase.SelectQuery(sql, new List<DbParameter>
                {
                    _primaryDatabase.GetDbParameter("@OwnerIndex", MAParameterDataType.Int, ownerIndex),
                    _primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex)
                });
                foreach (DataRow row in rows.Tables[0].Rows)
                {
                    // The "as string" cast makes any non-string cell read as empty too, not only
                    // NULL.
                    result.Add(row[0] as string ?? string.Empty);
                }
            }
            return result;
        }

        public string SelectPolicyDefaultValue(int policyIndex)
        {
            return SelectPolicyColumn("PolicyDefaultValue", policyIndex);
        }

        public string SelectPolicyDefaultRange(int policyIndex)
        {
            return SelectPolicyColumn("PolicyRange", policyIndex);
        }

        private string SelectPolicyColumn(string column, int policyIndex)
        {
            // The column name is placed in the SQL text. It comes only from the two literal names
            // passed by the methods above.
            return _primaryDatabase.SelectValue<string>("SELECT " + column + " FROM Policy WHERE PolicyIndex = @PolicyIndex",
                new List<DbParameter> { _primaryDatabase.GetDbParameter("@PolicyIndex", MAParameterDataType.Int, policyIndex) });
        }
    }
}
