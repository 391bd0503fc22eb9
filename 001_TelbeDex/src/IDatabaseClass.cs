using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CydaNia.Data;

namespace CydaNia
{
    /// <summary>
    /// One connection to one database, kept open between ConnectToDatabase and DisconnectFromDatabase; every
    /// command runs on it, in its transaction while one is open.
    /// </summary>
    public interface IDatabaseClass
    {
        /// <summary>
        /// Call before any other member; commands from GetDbCommand and the Select and Execute
        /// methods run on the connection opened here.
        /// </summary>
        void ConnectToDatabase();

        void DisconnectFromDatabase();

        DbConnection GetConnection();

        DbCommand GetDbCommand(string sql);

        DbParameter GetDbParameter(string name, MAParameterDataType type, object value);

        /// <summary>Runs a statement or batch; returns the rows it changed (-1 when it changes none).</summary>
        int ExecuteCommand(string sql);

        /// <summary>
        /// Each parameter is bound by its name to a placeholder in sql; build them with
        /// GetDbParameter so that they match this connection's provider.
        /// </summary>
        int ExecuteCommand(string sql, List<DbParameter> parameters);

        /// <summary>Always has Tables[0], empty when nothing is found.</summary>
        DataSet SelectQuery(string sql);

        DataSet SelectQuery(string sql, List<DbParameter> parameters);

        DataSet SelectQuery(string sql, List<DbParameter> parameters, int startRecord, int maxRecords, string srcTable);

        /// <summary>The first column of the first row; null when there is no row, DBNull when the value is NULL.</summary>
        object SelectValue(string sql);

        object SelectValue(string sql, List<DbParameter> parameters);

        /// <summary>The first column of the first row as T; default(T) when there is no row or the value is NULL.</summary>
        T SelectValue<T>(string sql);

        T SelectValue<T>(string sql, List<DbParameter> parameters);

        IDataReader SelectDataReader(string sql);

        /// <summary>Up to length bytes of a BLOB, from offset; null when there is none.</summary>
        byte[] ReadFile(string sql, Hashtable parameters, int offset, int length);

        /// <summary>
        /// Seconds a command may run before it fails; GetTimeout returns the value now in force.
        /// </summary>
        void SetTimeout(int seconds);

        int GetTimeout();

        /// <summary>
        /// Until CommitTransaction or RollbackTransaction, every command on this connection belongs
        /// to the transaction.
        /// </summary>
        void BeginTransaction();

        void CommitTransaction();

        void RollbackTransaction();
    }
}
