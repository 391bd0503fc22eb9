// Stand-in for Microsoft SQL Server: turns SQLite rows into SQL Server typed result sets, and SQLite errors into
// the SQL Server errors a client sees.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Results
    {
        public static StatementResult Read(SqliteDataReader reader)
        {
            var result = new StatementResult { Columns = new List<Column>() };
            var declared = new string[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                declared[i] = reader.GetDataTypeName(i).ToLowerInvariant();
                result.Columns.Add(new Column { Name = reader.GetName(i) });
            }
            var raw = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                raw.Add(row);
            }

            for (int i = 0; i < result.Columns.Count; i++)
            {
                List<object> values = raw.Select(r => r[i]).ToList();
                ColumnType type = Choose(declared[i], values);
                object[] converted;
                // Where a value does not convert to the type chosen, the whole column goes out as
                // nvarchar; SQL Server always types a column by its declaration, whatever its
                // values.
                if (!TryConvert(type, values, out converted))
                {
                    type = ColumnType.NVarChar;
                    TryConvert(type, values, out converted);
                }
                result.Columns[i].Type = type;
                for (int r = 0; r < raw.Count; r++)
                {
                    raw[r][i] = converted[r];
                }
            }
            result.Rows = raw;
            return result;
        }

        private static ColumnType Choose(string declared, List<object> values)
        {
            switch (declared)
            {
                // smallint and tinyint go out as int, or as bigint once a value passes the int
                // range, where SQL Server keeps each column's own type.
                case "int": case "integer": case "smallint": case "tinyint":
                    return values.Any(v => v is long l && (l > int.MaxValue || l < int.MinValue)) ? ColumnType.BigInt : ColumnType.Int;
                case "bigint": return ColumnType.BigInt;
                case "bit": return ColumnType.Bit;
                // Exact numeric types (decimal, numeric, money, smallmoney) go out as float, so
                // they lose the exact scale SQL Server returns.
                case "float": case "real": case "decimal": case "numeric": case "money": case "smallmoney": case "double":
                    return ColumnType.Float;
                // date and datetime2 columns come back as datetime, so a date gains a time part,
                // unlike SQL Server's own types.
                case "datetime": case "datetime2": case "smalldatetime": case "date":
                    return ColumnType.DateTime;
                case "uniqueidentifier": return ColumnType.Guid;
                case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname": case "xml":
                    return ColumnType.NVarChar;
                case "binary": case "varbinary": case "image": case "timestamp": case "rowversion":
                    return ColumnType.VarBinary;
            }
            // no declared type (an expression): from the values
            object first = values.FirstOrDefault(v => v != null);
            switch (first)
            {
                case long _: return Choose("int", values);
                case double _: return ColumnType.Float;
                case byte[] _: return ColumnType.VarBinary;
                default: return ColumnType.NVarChar;
            }
        }

        private static bool TryConvert(ColumnType type, List<object> values, out object[] converted)
        {
            converted = new object[values.Count];
            try
            {
                for (int i = 0; i < values.Count; i++)
                {
                    converted[i] = values[i] == null ? null : Convert(type, values[i]);
                }
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException)
            {
                return false;
            }
        }

        private static object Convert(ColumnType type, object value)
        {
            IFormatProvider invariant = CultureInfo.InvariantCulture;
            switch (type)
            {
                case ColumnType.Int: return System.Convert.ToInt32(value, invariant);
                case ColumnType.BigInt: return System.Convert.ToInt64(value, invariant);
                case ColumnType.Bit: return value is string s ? s == "1" || bool.Parse(s) : System.Convert.ToInt64(value, invariant) != 0;
                case ColumnType.Float: return System.Convert.ToDouble(value, invariant);
                case ColumnType.DateTime: return DateTime.Parse((string)value, invariant);
                case ColumnType.Guid: return value is byte[] b ? new Guid(b) : Guid.Parse((string)value);
                case ColumnType.VarBinary: return value is byte[] bytes ? bytes : Encoding.UTF8.GetBytes(System.Convert.ToString(value, invariant));
                default: return value is byte[] raw ? "0x" + System.Convert.ToHexString(raw) : System.Convert.ToString(value, invariant);
            }
        }

        public static SqlFailure Failure(string sqliteMessage)
        {
            string message = sqliteMessage.StartsWith("SQLite Error ", StringComparison.Ordinal) ? sqliteMessage.Substring(sqliteMessage.IndexOf(": ", StringComparison.Ordinal) + 2) : sqliteMessage;
            message = message.Trim();
            if (message.EndsWith("'.", StringComparison.Ordinal) && message.StartsWith("'", StringComparison.Ordinal))
            {
                message = message.Substring(1, message.Length - 3);
            }
            Func<string, string> after = prefix => message.Substring(message.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length).Trim();
            if (message.Contains("no such table:")) return new SqlFailure(208, "Invalid object name '" + after("no such table:") + "'.");
            if (message.Contains("no such column:")) return new SqlFailure(207, "Invalid column name '" + after("no such column:") + "'.");
            if (message.Contains("already exists")) return new SqlFailure(2714, "There is already an object named '" + message.Split(' ')[1] + "' in the database. (" + message + ")");
            if (message.Contains("UNIQUE constraint failed")) return new SqlFailure(2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key in object. (" + message + ")", 14);
            if (message.Contains("NOT NULL constraint failed")) return new SqlFailure(515, "Cannot insert the value NULL into column '" + after("failed:") + "'; column does not allow nulls. INSERT fails.");
            if (message.Contains("syntax error")) return new SqlFailure(102, "Incorrect syntax: " + message);
            // Errors not matched above all get number 50000 with SQLite's text, where SQL Server
            // gives each error its own number.
            return new SqlFailure(50000, message);
        }
    }
}
