using System;
using System.Collections.Generic;
using System.Data.Common;

namespace CydaNia.Data
{
    /// <summary>
    /// Command parameters made from plain values, their type taken from the value.
    /// </summary>
    public class DbParms : List<DbParameter>
    {
        private readonly IDatabaseClass _database;

        public DbParms(IDatabaseClass database)
        {
            _database = database;
        }

        public void Add(string name, object value)
        {
            MAParameterDataType type = value is DateTime ? MAParameterDataType.DateTime
                : value is int ? MAParameterDataType.Int
                : value is bool ? MAParameterDataType.Boolean
                : value is byte[] ? MAParameterDataType.VarBinary
                : MAParameterDataType.String;
            Add(_database.GetDbParameter(name, type, value));
        }

        /// <summary>The values as the list of an IN clause: 1, 2, 3.</summary>
        public static string ToInClause(List<int> values)
        {
            return string.Join(", ", values);
        }
    }
}
