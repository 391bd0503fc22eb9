// Stand-in for Microsoft SQL Server: the server's catalog (logins, databases, database users and roles, kept in
// master), its database files (one SQLite file per database under the data folder) and the journal of statements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class SqlFailure : Exception
    {
        public readonly int Number;
        public readonly byte Severity;

        public SqlFailure(int number, string message, byte severity = 16) : base(message)
        {
            Number = number;
            Severity = severity;
        }
    }

    public sealed class Server
    {
        /// <summary>
        /// The version reported is fixed at 15.0.2000, whatever the stub supports.
        /// </summary>
        public const byte VersionMajor = 15, VersionMinor = 0;
        public const ushort VersionBuild = 2000;
        public static readonly string Name = Environment.MachineName;

        public readonly string DataDirectory;
        private readonly object _journalLock = new object();
        private readonly string _journalPath;
        private int _catalogVersion;

        public Server(string dataDirectory, string saPassword)
        {
            DataDirectory = Path.GetFullPath(dataDirectory);
            Directory.CreateDirectory(DataDirectory);
            _journalPath = Path.Combine(DataDirectory, "journal.log");
            using (SqliteConnection master = Open("master"))
            {
                Run(master, @"CREATE TABLE IF NOT EXISTS syslogins (loginname nvarchar(128) COLLATE NOCASE PRIMARY KEY, password nvarchar(128),
                                  sysadmin int NOT NULL DEFAULT 0, dbname nvarchar(128) COLLATE NOCASE NOT NULL DEFAULT 'master', createdate datetime);
                              CREATE TABLE IF NOT EXISTS sysdatabases (name nvarchar(128) COLLATE NOCASE PRIMARY KEY, dbid INTEGER, filename nvarchar(260), crdate datetime);
                              CREATE TABLE IF NOT EXISTS standin_users (dbname nvarchar(128) COLLATE NOCASE, name nvarchar(128) COLLATE NOCASE, loginname nvarchar(128) COLLATE NOCASE,
                                  PRIMARY KEY (dbname, name));
                              CREATE TABLE IF NOT EXISTS standin_rolemembers (dbname nvarchar(128) COLLATE NOCASE, role nvarchar(128) COLLATE NOCASE, member nvarchar(128) COLLATE NOCASE,
                                  PRIMARY KEY (dbname, role, member));
                              INSERT OR IGNORE INTO sysdatabases VALUES ('master', 1, $file, GETUTCDATE());
                              INSERT OR IGNORE INTO syslogins (loginname, sysadmin, createdate) VALUES ('sa', 1, GETUTCDATE());
                              UPDATE syslogins SET password = $password WHERE loginname = 'sa';",
                    ("$file", FilePath("master")), ("$password", saPassword));
            }
        }

        public int CatalogVersion { get { return _catalogVersion; } }

        public string FilePath(string database)
        {
            // The .mdf file holds a SQLite database, not the SQL Server data file format.
            return Path.Combine(DataDirectory, database + ".mdf");
        }

        /// <summary>A SQLite connection whose main database is the given one, with the functions T-SQL has.</summary>
        public SqliteConnection Open(string database)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = FilePath(database), Pooling = false }.ToString());
            connection.Open();
            // GETUTCDATE and GETDATE return text in the format of FormatDateTime, and NEWID an
            // upper-case string, not the datetime and uniqueidentifier values SQL Server returns.
            connection.CreateFunction("GETUTCDATE", () => FormatDateTime(DateTime.UtcNow), false);
            connection.CreateFunction("GETDATE", () => FormatDateTime(DateTime.Now), false);
            connection.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
            // DATALENGTH counts two bytes per character for any text, as for nvarchar; SQL Server
            // counts one byte per character for varchar values in a single-byte code page.
            connection.CreateFunction("DATALENGTH", (object value) => value == null ? (long?)null :
                value is byte[] bytes ? bytes.Length : Encoding.Unicode.GetByteCount(Convert.ToString(value, CultureInfo.InvariantCulture)), true);
            return connection;
        }

        public static void Run(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                }
                command.ExecuteNonQuery();
            }
        }

        public static object Scalar(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                }
                object value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        public static string FormatDateTime(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        public List<string> Databases()
        {
            using (SqliteConnection master = Open("master"))
            using (SqliteCommand command = master.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sysdatabases ORDER BY dbid";
                var names = new List<string>();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) names.Add(reader.GetString(0));
                }
                return names;
            }
        }

        /// <summary>The database's name as the catalog spells it, or null.</summary>
        public string Database(string name)
        {
            return Databases().FirstOrDefault(d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase));
        }

        public Session Login(int id, string user, string password, string database)
        {
            using (SqliteConnection master = Open("master"))
            {
                object stored = Scalar(master, "SELECT password FROM syslogins WHERE loginname = $name", ("$name", user));
                if (stored == null || (string)stored != password)
                {
                    Journal(id, "master", "error: login failed", "LOGIN " + user, null);
                    throw new SqlFailure(18456, "Login failed for user '" + user + "'.", 14);
                }
                if (string.IsNullOrEmpty(database))
                {
                    database = (string)Scalar(master, "SELECT dbname FROM syslogins WHERE loginname = $name", ("$name", user));
                }
            }
            var session = new Session(this, id, user);
            try
            {
                session.Use(database);
            }
            catch (SqlFailure failure)
            {
                Journal(id, database, "error: " + failure.Message, "LOGIN " + user, null);
                throw new SqlFailure(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11);
            }
            Journal(id, session.Database, "executed", "LOGIN " + user, null);
            return session;
        }

        public bool IsSysAdmin(string login)
        {
            using (SqliteConnection master = Open("master"))
            {
                return Convert.ToInt64(Scalar(master, "SELECT sysadmin FROM syslogins WHERE loginname = $name", ("$name", login)) ?? 0L) == 1;
            }
        }

        public bool HasAccess(string login, string database)
        {
            // master is open to every login, and another database only to sysadmins and logins
            // with a user there; SQL Server also admits any login where the guest user is enabled.
            if (database.Equals("master", StringComparison.OrdinalIgnoreCase) || IsSysAdmin(login))
            {
                return true;
            }
            using (SqliteConnection master = Open("master"))
            {
                return Scalar(master, "SELECT 1 FROM standin_users WHERE dbname = $db AND loginname = $login", ("$db", database), ("$login", login)) != null;
            }
        }

        public void CreateDatabase(string name)
        {
            using (SqliteConnection master = Open("master"))
            {
                if (Scalar(master, "SELECT 1 FROM sysdatabases WHERE name = $name", ("$name", name)) != null)
                {
                    throw new SqlFailure(1801, "Database '" + name + "' already exists. Choose a different database name.");
                }
                // A new database starts as an empty SQLite file; SQL Server copies its model
                // database into each new one.
                File.Delete(FilePath(name));
                using (SqliteConnection created = Open(name))
                {
                    Run(created, "PRAGMA user_version = 1");
                }
                Run(master, "INSERT INTO sysdatabases VALUES ($name, (SELECT MAX(dbid) + 1 FROM sysdatabases), $file, GETUTCDATE())",
                    ("$name", name), ("$file", FilePath(name)));
            }
            _catalogVersion++;
        }

        public void DropDatabase(string name)
        {
            // No check is made for sessions still using the database; SQL Server refuses to drop a
            // database in use (error 3702).
            string database = Database(name);
            if (database == null || database.Equals("master", StringComparison.OrdinalIgnoreCase))
            {
                throw new SqlFailure(3701, "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
            }
            using (SqliteConnection master = Open("master"))
            {
                Run(master, "DELETE FROM sysdatabases WHERE name = $name; DELETE FROM standin_users WHERE dbname = $name; DELETE FROM standin_rolemembers WHERE dbname = $name",
                    ("$name", database));
            }
            File.Delete(FilePath(database));
            _catalogVersion++;
        }

        public void Journal(int session, string database, string outcome, string statement, IDictionary<string, object> parameters)
        {
            var line = new StringBuilder();
            line.Append(FormatDateTime(DateTime.Now)).Append(" #").Append(session).Append(' ').Append(database).Append(' ').Append(outcome)
                .Append(": ").Append(statement.Replace("\r", "").Replace("\n", "\n    "));
            if (parameters != null && parameters.Count > 0)
            {
                line.Append("\n    parameters: ").Append(string.Join(", ", parameters.Select(p => p.Key + " = " + Show(p.Value))));
            }
            lock (_journalLock)
            {
                File.AppendAllText(_journalPath, line + "\n");
            }
        }

        private static string Show(object value)
        {
            switch (value)
            {
                case null: return "NULL";
                case string text: return "'" + (text.Length > 200 ? text.Substring(0, 200) + "..." : text) + "'";
                case byte[] bytes: return "0x" + Convert.ToHexString(bytes, 0, Math.Min(bytes.Length, 32)) + (bytes.Length > 32 ? "... (" + bytes.Length + " bytes)" : "");
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
