using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CydaNia.Data.AdminTypes.Attribute;
using CydaNia.Data.ClientTypes.Attribute;

namespace CydaNia.Data.Access
{
    /// <summary>
    /// Reads attribute definitions from the Attributes table of the primary database.
    /// </summary>
    public class AttributeDataAccess
    {
        private readonly IDatabaseClass _primaryDatabase;

        public AttributeDataAccess(IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        /// <summary>The attribute of that name, with its AttributeIndex; null when there is none.</summary>
        public PSAttribute GetAttribute(string attributeName)
        {
            // If several rows share the name, only the first one returned is used.
            DataSet result = _primaryDatabase.SelectQuery("SELECT AttributeIndex, AttributeId FROM Attributes WHERE AttributeName = @AttributeName",
                new List<DbParameter> { _primaryDatabase.GetDbParameter("@AttributeName", MAParameterDataType.String, attributeName) });
            if (result.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            DataRow row = result.Tables[0].Rows[0];
            // A NULL or non-int AttributeId becomes the default id. A NULL AttributeIndex, by
            // contrast, makes the cast below throw.
            AttributeId attributeId = row["AttributeId"] is int id ? (AttributeId)id : default(AttributeId);
            // The value stays null. Only the id and the index come from the row.
            return new PSAttribute(attributeId, null) { AttributeIndex = (int)row["AttributeIndex"] };
        }
    }
}
