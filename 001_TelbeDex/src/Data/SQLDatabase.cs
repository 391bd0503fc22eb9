/*
 * Wraps one SqlConnection and an optional SqlTransaction behind IDatabaseClass, and
 * ConnectToDatabase must run first. Every command is then built by Command with the current
 * connection, transaction and timeout, and runs through Run, which records a failure's message
 * before rethrowing. Parameters arrive as DbParameter lists or as Hashtables keyed "Type|Name",
 * and MAParameterDataType names are mapped onto SqlDbType. DisconnectFromDatabase disposes both
 * objects so that a later connect starts fresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Diagnostics;

namespace CydaNia.Data
{
    /// <summary>
    /// IDatabaseClass over System.Data.SqlClient: one SqlConnection per object, opened by ConnectToDatabase.
    /// </summary>
    public class SQLDatabase : IDatabaseClass
    {
        private const int DefaultTimeout = 30;

        private readonly string _connectionString;
        private SqlConnection _connection;
        /// <summary>
        /// Set by BeginTransaction and attached to every command created until commit, rollback or
        /// disconnect.
        /// </summary>
        private SqlTransaction _transaction;
        /// <summary>
        /// Seconds a command may run; SetTimeout affects only commands created after the call.
        /// </summary>
        private int _timeout = DefaultTimeout;
        /// <summary>
        /// Holds the message of the most recent failure; a later success does not clear it.
        /// </summary>
        private string _errorStr = string.Empty;

        /// <summary>
        /// The logon's connection string is parsed and rebuilt so that only Pooling is overridden.
        /// </summary>
        public SQLDatabase(string database, string userName, string password, string server, bool pooling)
            : this(new SqlConnectionStringBuilder(new SqlServerLogon(server, userName, password).GetConnectionString(database)) { Pooling = pooling }.ConnectionString)
        {
        }

        public SQLDatabase(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void ConnectToDatabase()
        {
            // A call while a connection object exists does nothing, even if that connection has
            // since closed.
            if (_connection == null)
            {
                _connection = new SqlConnection(_connectionString);
                try
                {
                    // The two SQL Server login errors caught below become PolicyServerException
                    // codes; any other exception propagates unchanged.
                    _connection.Open();
                }
                catch (SqlException exception) when (exception.Number == 18456)
                {
                    throw new PolicyServerException(PSException.SA_LOGON_FAILED, exception);
                }
                catch (SqlException exception) when (exception.Number == 18487 || exception.Number == 18488)
                {
                    throw new PolicyServerException(PSException.SA_PASSWORD_EXPIRED, exception);
                }
                finally
                {
                    // On any failure to open, the connection is disposed and nulled, so the next
                    // ConnectToDatabase builds a new one instead of keeping the dead object.
                    if (_connection.State != ConnectionState.Open)
                    {
                        DisconnectFromDatabase();
                    }
                }
            }
        }

        public void DisconnectFromDatabase()
        {
            if (_connection != null)
            {
                // The transaction is disposed before its connection, which rolls back any
                // uncommitted work.
                _transaction?.Dispose();
                _transaction = null;
                _connection.Dispose();
                _connection = null;
            }
        }

        public DbConnection GetConnection()
        {
            return _connection;
        }

        public DbCommand GetDbCommand(string sql)
        {
            return Command(sql);
        }

        public DbParameter GetDbParameter(string name, MAParameterDataType type, object value)
        {
            return Parameter(name, SqlType(type), value);
        }

        public int ExecuteCommand(string sql)
        {
            return ExecuteCommand(sql, (List<DbParameter>)null);
        }

        public int ExecuteCommand(string sql, List<DbParameter> parameters)
        {
            return Run(() =>
            {
                using (SqlCommand command = Command(sql, parameters))
                {
                    return command.ExecuteNonQuery();
                }
            });
        }

        /// <summary>Parameters keyed "Type|Name" (name without @): VarChar, Image, Binary, int, Integer...</summary>
        public int ExecuteCommand(string sql, Hashtable parameters)
        {
            return ExecuteCommand(sql, Parameters(parameters));
        }

        public DataSet SelectQuery(string sql)
        {
            return SelectQuery(sql, null);
        }

        public DataSet SelectQuery(string sql, List<DbParameter> parameters)
        {
            // Zero startRecord and maxRecords make Fill return every row, into a table named
            // "Table".
            return SelectQuery(sql, parameters, 0, 0, "Table");
        }

        public DataSet SelectQuery(string sql, List<DbParameter> parameters, int startRecord, int maxRecords, string srcTable)
        {
            return Run(() =>
            {
                using (SqlCommand command = Command(sql, parameters))
                using (var adapter = new SqlDataAdapter(command))
                {
                    var result = new DataSet();
                    adapter.Fill(result, startRecord, maxRecords, srcTable);
                    // A statement with no result set leaves the DataSet empty; adding the named
                    // table lets callers read Tables[0] as an empty table.
                    if (result.Tables.Count == 0)
                    {
                        result.Tables.Add(srcTable);
                    }
                    return result;
                }
            });
        }

        public object SelectValue(string sql)
        {
            return SelectValue(sql, null);
        }

        public object SelectValue(string sql, List<DbParameter> parameters)
        {
            return Run(() =>
            {
                using (SqlCommand command = Command(sql, parameters))
                {
                    return command.ExecuteScalar();
                }
            });
        }

        public T SelectValue<T>(string sql)
        {
            return SelectValue<T>(sql, null);
        }

        public T SelectValue<T>(string sql, List<DbParameter> parameters)
        {
            object value = SelectValue(sql, parameters);
            // A missing row or NULL gives default(T): 0 for int, null for int? or string.
            if (value == null || value is DBNull)
            {
                return default(T);
            }
            // Nullable types are unwrapped for the conversion, so a long 5 read as int? becomes
            // int 5 and is then cast to int?.
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        /// <summary>The first column of the first row as an integer; -1 when nothing is found.</summary>
        public int SelectInteger(string sql)
        {
            object value = SelectValue(sql);
            // -1 stands for both a missing row and a NULL value.
            return value == null || value is DBNull ? -1 : Convert.ToInt32(value);
        }

        public IDataReader SelectDataReader(string sql)
        {
            // The reader and its command stay open, and the caller is responsible for closing the
            // reader.
            return Run(() => Command(sql).ExecuteReader());
        }

        public byte[] ReadFile(string sql, Hashtable parameters, int offset, int length)
        {
            return Run(() =>
            {
                // SequentialAccess streams the first column instead of loading the whole row, so
                // only the requested slice is buffered.
                using (SqlCommand command = Command(sql, Parameters(parameters)))
                using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
                {
                    // A missing row or a NULL column gives null rather than an empty array.
                    if (!reader.Read() || reader.IsDBNull(0))
                    {
                        return null;
                    }
                    var buffer = new byte[length];
                    long read = reader.GetBytes(0, offset, buffer, 0, length);
                    // GetBytes returns how many bytes it copied, and the buffer is trimmed to that
                    // count: a 4096-byte request with 1000 bytes left past offset yields 1000
                    // bytes.
                    Array.Resize(ref buffer, (int)read);
                    return buffer;
                }
            });
        }

        public void SetTimeout(int seconds)
        {
            _timeout = seconds;
        }

        public int GetTimeout()
        {
            return _timeout;
        }

        public void BeginTransaction()
        {
            // Needs an open connection; only commands created after this call join the
            // transaction.
            _transaction = _connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            _transaction.Commit();
            _transaction = null;
        }

        public void RollbackTransaction()
        {
            // A transaction whose Connection is null has already completed, so Rollback is
            // skipped; the field is cleared either way.
            if (_transaction != null && _transaction.Connection != null)
            {
                _transaction.Rollback();
            }
            _transaction = null;
        }

        /// <summary>The message of the last command that failed.</summary>
        public string GetErrorStr()
        {
            return _errorStr;
        }

        private T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (Exception exception)
            {
                _errorStr = exception.Message;
                throw;
            }
        }

        private SqlCommand Command(string sql, IEnumerable<DbParameter> parameters = null)
        {
            var command = new SqlCommand(sql, _connection, _transaction) { CommandTimeout = _timeout };
            if (parameters != null)
            {
                foreach (DbParameter parameter in parameters)
                {
                    // Each parameter is cloned because a SqlParameter can belong to only one
                    // command's collection, which lets the same list be passed to several
                    // commands.
                    command.Parameters.Add(((ICloneable)parameter).Clone());
                }
            }
            return command;
        }

        private static List<DbParameter> Parameters(Hashtable parameters)
        {
            var result = new List<DbParameter>();
            foreach (DictionaryEntry entry in parameters)
            {
                // For the key "VarChar|Name" the type is parsed case-insensitively as
                // SqlDbType.VarChar and the parameter is named "@Name". "Integer" is not a
                // SqlDbType name, so it is mapped to Int by hand.
                string[] key = ((string)entry.Key).Split('|');
                SqlDbType type = key[0].Equals("Integer", StringComparison.OrdinalIgnoreCase)
                    ? SqlDbType.Int
                    : (SqlDbType)Enum.Parse(typeof(SqlDbType), key[0], true);
                result.Add(Parameter("@" + key[1], type, entry.Value));
            }
            return result;
        }

        private static SqlParameter Parameter(string name, SqlDbType type, object value)
        {
            if (value is Enum)
            {
                // Enum values are sent as their int value.
                value = Convert.ToInt32(value);
            }
            return new SqlParameter(name, type) { Value = value ?? DBNull.Value };
        }

        private static SqlDbType SqlType(MAParameterDataType type)
        {
            switch (type)
            {
                case MAParameterDataType.Int:
                case MAParameterDataType.Integer:
                case MAParameterDataType.INTEGER:
                    return SqlDbType.Int;
                case MAParameterDataType.Boolean:
                case MAParameterDataType.Bool:
                    return SqlDbType.Bit;
                case MAParameterDataType.DateTime:
                    return SqlDbType.DateTime;
                case MAParameterDataType.VarBinary:
                case MAParameterDataType.VarBinaryMax:
                case MAParameterDataType.Binary:
                case MAParameterDataType.Byte:
                case MAParameterDataType.ByteArray:
                case MAParameterDataType.Raw:
                    return SqlDbType.VarBinary;
                default:
                    // String, STRING, NVarChar, MAChar and any name not listed above fall back to
                    // NVarChar.
                    return SqlDbType.NVarChar;
            }
        }
    }
}
