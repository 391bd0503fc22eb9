// Stand-in for Microsoft SQL Server: a login's session. Runs T-SQL statements on SQLite: the current database is
// SQLite's main database and every other database is attached under its own name; server statements (databases,
// logins, users, backups) act on the catalog; schema-only statements SQLite lacks are acknowledged in the journal.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class Session : IDisposable
    {
        private readonly Server _server;
        private readonly int _id;
        private readonly string _login;
        private string _loginDatabase;
        private SqliteConnection _connection;
        private int _catalogVersion;
        private long _transaction;
        private Dictionary<string, object> _parameters;
        private string _sql;
        private object _lastIdentity;

        public Session(Server server, int id, string login)
        {
            _server = server;
            _id = id;
            _login = login;
        }

        public string Database { get; private set; }

        public bool InTransaction { get { return _transaction != 0; } }

        public void Dispose()
        {
            _connection?.Dispose();
        }

        /// <summary>Makes a database the current one (USE, and the login's database).</summary>
        public void Use(string name)
        {
            string database = _server.Database(name);
            if (database == null)
            {
                throw new SqlFailure(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            }
            if (!_server.HasAccess(_login, database))
            {
                throw new SqlFailure(916, "The server principal \"" + _login + "\" is not able to access the database \"" + database + "\" under the current security context.", 14);
            }
            // SQL Server lets USE run inside an open transaction; this stub refuses it with error
            // 574.
            if (InTransaction)
            {
                throw new SqlFailure(574, "USE statement is not allowed in a transaction on this server.");
            }
            Database = database;
            _loginDatabase = _loginDatabase ?? database;
            Reopen();
        }

        private void Reopen()
        {
            _connection?.Dispose();
            _catalogVersion = _server.CatalogVersion;
            _connection = _server.Open(Database);
            _connection.CreateFunction("STANDIN_IDENTITY", () => _lastIdentity, false);
            foreach (string other in _server.Databases().Where(d => !d.Equals(Database, StringComparison.OrdinalIgnoreCase)))
            {
                Server.Run(_connection, "ATTACH DATABASE $file AS " + Quote(other), ("$file", _server.FilePath(other)));
            }
        }

        /// <summary>A pooled connection is reset: back to the login's database, no transaction.</summary>
        public void Reset()
        {
            if (InTransaction)
            {
                EndTransaction(false);
            }
            if (_server.Database(_loginDatabase) != null)
            {
                Use(_loginDatabase);
            }
        }

        public byte[] BeginTransaction()
        {
            Server.Run(_connection, "BEGIN");
            _transaction = DateTime.UtcNow.Ticks;
            _server.Journal(_id, Database, "executed", "BEGIN TRANSACTION", null);
            return BitConverter.GetBytes(_transaction);
        }

        public byte[] EndTransaction(bool commit)
        {
            byte[] descriptor = BitConverter.GetBytes(_transaction);
            if (InTransaction)
            {
                Server.Run(_connection, commit ? "COMMIT" : "ROLLBACK");
            }
            _transaction = 0;
            _server.Journal(_id, Database, "executed", commit ? "COMMIT TRANSACTION" : "ROLLBACK TRANSACTION", null);
            return descriptor;
        }

        public void Execute(string sql, Dictionary<string, object> parameters, List<StatementResult> results)
        {
            if (_catalogVersion != _server.CatalogVersion && !InTransaction)
            {
                if (_server.Database(Database) == null)
                {
                    throw new SqlFailure(911, "Database '" + Database + "' does not exist. Make sure that the name is entered correctly.");
                }
                Reopen();
            }
            _parameters = parameters ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            _sql = sql;
            List<Statement> statements;
            try
            {
                statements = TSql.Parse(sql);
            }
            catch (SqlFailure failure)
            {
                _server.Journal(_id, Database, "error: " + failure.Message, sql, _parameters);
                throw;
            }
            foreach (Statement statement in statements)
            {
                Run(statement, results);
            }
        }

        private void Run(Statement statement, List<StatementResult> results)
        {
            if (statement.Body != null)
            {
                statement.Body.ForEach(s => Run(s, results));
                return;
            }
            if (statement.Condition != null)
            {
                string condition = "IF " + TSql.Source(_sql, statement.Condition);
                bool holds;
                try
                {
                    holds = Convert.ToInt64(Query("SELECT CASE WHEN " + Rewrite(statement.Condition) + " THEN 1 ELSE 0 END").Rows[0][0]) == 1;
                }
                catch (SqlFailure failure)
                {
                    _server.Journal(_id, Database, "error: " + failure.Message, condition, _parameters);
                    throw;
                }
                _server.Journal(_id, Database, "executed (" + (holds ? "true" : "false") + ")", condition, _parameters);
                Statement branch = holds ? statement.Then : statement.Else;
                if (branch != null)
                {
                    Run(branch, results);
                }
                return;
            }

            string text = TSql.Source(_sql, statement.Tokens);
            try
            {
                string outcome = RunSimple(statement.Tokens, results);
                _server.Journal(_id, Database, outcome, text, Referenced(statement.Tokens));
            }
            catch (SqlFailure failure)
            {
                _server.Journal(_id, Database, "error: " + failure.Message, text, Referenced(statement.Tokens));
                throw;
            }
        }

        private Dictionary<string, object> Referenced(List<Token> tokens)
        {
            return _parameters.Where(p => tokens.Any(t => t.Kind == TokenKind.Variable && t.Text.Equals(p.Key, StringComparison.OrdinalIgnoreCase)))
                .ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>Runs one statement; returns its outcome for the journal ("executed" or "acknowledged").</summary>
        private string RunSimple(List<Token> t, List<StatementResult> results)
        {
            Func<int, string, bool> at = (i, word) => i < t.Count && t[i].Is(word);
            Func<int, string> name = i => i < t.Count ? t[i].Text : "";

            if (at(0, "USE"))
            {
                Use(name(1));
                return "executed";
            }
            if (at(0, "CREATE") && at(1, "DATABASE"))
            {
                _server.CreateDatabase(name(2));
                return "executed";
            }
            if (at(0, "DROP") && at(1, "DATABASE"))
            {
                if (string.Equals(name(2), Database, StringComparison.OrdinalIgnoreCase))
                {
                    throw new SqlFailure(3702, "Cannot drop database \"" + name(2) + "\" because it is currently in use.");
                }
                _server.DropDatabase(name(2));
                Reopen();
                return "executed";
            }
            if (at(0, "BACKUP") && at(1, "DATABASE"))
            {
                Backup(name(2), t.First(x => x.Kind == TokenKind.String).Text, t.Any(x => x.Is("FORMAT") || x.Is("INIT")));
                return "executed";
            }
            if (at(0, "CREATE") && at(1, "LOGIN"))
            {
                CreateLogin(name(2), Option(t, "PASSWORD"), Option(t, "DEFAULT_DATABASE") ?? "master", !"OFF".Equals(Option(t, "CHECK_POLICY"), StringComparison.OrdinalIgnoreCase));
                return "executed";
            }
            if (at(0, "ALTER") && at(1, "LOGIN"))
            {
                // Only the PASSWORD option is read here. SQL Server's other ALTER LOGIN options,
                // such as DEFAULT_DATABASE, ENABLE or DISABLE, are not applied, and no password
                // policy is checked.
                ExecuteMaster("UPDATE syslogins SET password = $p WHERE loginname = $n", "Cannot alter the login '" + name(2) + "', because it does not exist or you do not have permission.",
                    ("$p", Option(t, "PASSWORD")), ("$n", name(2)));
                return "executed";
            }
            if (at(0, "DROP") && at(1, "LOGIN"))
            {
                ExecuteMaster("DELETE FROM syslogins WHERE loginname = $n", "Cannot drop the login '" + name(2) + "', because it does not exist or you do not have permission.",
                    ("$n", name(2)));
                return "executed";
            }
            if (at(0, "CREATE") && at(1, "USER"))
            {
                string login = at(3, "FOR") || at(3, "FROM") ? name(5) : name(2);
                AddUser(Database, name(2), login);
                return "executed";
            }
            if (at(0, "ALTER") && at(1, "ROLE") && at(3, "ADD") && at(4, "MEMBER"))
            {
                AddRoleMember(Database, name(2), name(5));
                return "executed";
            }
            if (at(0, "ALTER") && at(1, "SERVER") && at(2, "ROLE") && at(5, "MEMBER"))
            {
                AddServerRoleMember(name(6), name(3));
                return "executed";
            }
            if (at(0, "EXEC") || at(0, "EXECUTE"))
            {
                return Procedure(t, results);
            }
            if (at(0, "SET"))
            {
                if (t.Count > 1 && t[1].Kind == TokenKind.Variable)
                {
                    // Variables are refused here, while SQL Server assigns them with SET.
                    throw new SqlFailure(137, "Variables are not supported by this server: " + TSql.Text(t));
                }
                return "executed"; // session options (IDENTITY_INSERT, NOCOUNT, ANSI_*...) change nothing here
            }
            if (at(0, "BEGIN") && (at(1, "TRAN") || at(1, "TRANSACTION")))
            {
                BeginTransaction();
                return "executed";
            }
            if (at(0, "COMMIT") || at(0, "ROLLBACK"))
            {
                EndTransaction(at(0, "COMMIT"));
                return "executed";
            }
            // SQL Server sends the PRINT text to the client as an informational message; here the
            // statement is only journaled.
            if (at(0, "PRINT"))
            {
                return "executed";
            }
            if (at(0, "GRANT") || at(0, "REVOKE") || at(0, "DENY"))
            {
                // Permissions are not stored, so GRANT, REVOKE and DENY change nothing, unlike SQL
                // Server.
                return "acknowledged";
            }
            if ((at(0, "CREATE") || at(0, "ALTER") || at(0, "DROP")) && new[] { "PROC", "PROCEDURE", "FUNCTION", "TRIGGER" }.Any(w => at(1, w)))
            {
                // No procedure, function or trigger is created, so a later EXEC of a user
                // procedure fails with 2812, where SQL Server would run it.
                return "acknowledged";
            }
            if ((at(0, "CREATE") || at(0, "ALTER")) && at(1, "VIEW"))
            {
                return CreateView(t, at(0, "ALTER"));
            }
            if (at(0, "CREATE") && at(1, "TABLE"))
            {
                CreateTable(t);
                return "executed";
            }
            if (at(0, "ALTER") && at(1, "TABLE"))
            {
                return AlterTable(t, results);
            }
            if (at(0, "DROP") && at(1, "INDEX"))
            {
                // DROP INDEX table.index | DROP INDEX index ON table
                int dot = t.FindIndex(x => x.Is("."));
                List<Token> index = dot > 0 && !at(3, "ON") ? t.Skip(dot + 1).Take(1).ToList() : t.Skip(2).Take(1).ToList();
                Command("DROP INDEX " + Rewrite(index), results, false);
                return "executed";
            }
            if (at(0, "TRUNCATE") && at(1, "TABLE"))
            {
                // Unlike SQL Server's TRUNCATE TABLE, a DELETE leaves sqlite_sequence as it is, so
                // an IDENTITY key continues from its old counter instead of going back to the
                // seed.
                Command("DELETE FROM " + Rewrite(t.Skip(2).ToList()), results, false);
                return "executed";
            }
            if (at(0, "DECLARE") || at(0, "WHILE") || at(0, "OPEN") || at(0, "FETCH") || at(0, "CLOSE") || at(0, "DEALLOCATE") || at(0, "RETURN") || at(0, "RAISERROR"))
            {
                // SQL Server runs these procedural statements; here every batch containing one
                // fails with error 50000.
                throw new SqlFailure(50000, "This server does not run procedural T-SQL: " + TSql.Text(t));
            }

            bool changes = at(0, "INSERT") || at(0, "UPDATE") || at(0, "DELETE");
            Command(Rewrite(t), results, changes);
            if (at(0, "INSERT"))
            {
                RememberIdentity(t);
            }
            return "executed";
        }

        private void ExecuteMaster(string sql, string missing, params (string, object)[] parameters)
        {
            using (SqliteConnection master = _server.Open("master"))
            using (SqliteCommand command = master.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var (name, value) in parameters)
                {
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
                if (command.ExecuteNonQuery() == 0 && missing != null)
                {
                    throw new SqlFailure(15151, missing);
                }
            }
        }

        /// <summary>The value of a NAME = value option (CREATE LOGIN ... WITH PASSWORD = '...', DEFAULT_DATABASE = [db]).</summary>
        private static string Option(List<Token> t, string option)
        {
            int i = t.FindIndex(x => x.Is(option));
            return i >= 0 && i + 2 < t.Count && t[i + 1].Is("=") ? t[i + 2].Text : null;
        }

        private void CreateLogin(string login, string password, string defaultDatabase, bool checkPolicy)
        {
            if (password == null)
            {
                // SQL Server also accepts Windows logins (CREATE LOGIN ... FROM WINDOWS); this
                // stub accepts only logins with a password.
                throw new SqlFailure(15021, "Windows logins are not supported by this server: only SQL logins WITH PASSWORD.");
            }
            if (checkPolicy)
            {
                CheckPasswordPolicy(login, password);
            }
            using (SqliteConnection master = _server.Open("master"))
            {
                if (Server.Scalar(master, "SELECT 1 FROM syslogins WHERE loginname = $n", ("$n", login)) != null)
                {
                    throw new SqlFailure(15025, "The server principal '" + login + "' already exists.");
                }
                Server.Run(master, "INSERT INTO syslogins (loginname, password, sysadmin, dbname, createdate) VALUES ($n, $p, 0, $db, GETUTCDATE())",
                    ("$n", login), ("$p", password), ("$db", defaultDatabase));
            }
        }

        /// <summary>The Windows password policy SQL Server applies under CHECK_POLICY: 8 characters or more, three of
        /// upper case, lower case, digits and symbols, and not the login's name.</summary>
        private static void CheckPasswordPolicy(string login, string password)
        {
            string start = "Password validation failed. The password does not meet the operating system policy requirements because it ";
            if (password.Length < 8)
            {
                throw new SqlFailure(15116, start + "is too short.");
            }
            int kinds = new Func<char, bool>[] { char.IsUpper, char.IsLower, char.IsDigit, c => !char.IsLetterOrDigit(c) }.Count(kind => password.Any(kind));
            if (kinds < 3 || password.IndexOf(login, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                throw new SqlFailure(15118, start + "is not complex enough.");
            }
        }

        private void AddRoleMember(string database, string role, string member)
        {
            // The role name is not checked, whereas SQL Server rejects sp_addrolemember for a role
            // that does not exist.
            ExecuteMaster("INSERT OR REPLACE INTO standin_rolemembers SELECT $db, $r, name FROM standin_users WHERE dbname = $db AND name = $m",
                "User or role '" + member + "' does not exist in this database.", ("$db", database), ("$r", role), ("$m", member));
        }

        /// <summary>A user for a login in a database (CREATE USER, sp_grantdbaccess).</summary>
        private void AddUser(string database, string user, string login)
        {
            ExecuteMaster("INSERT OR IGNORE INTO standin_users SELECT $db, $n, loginname FROM syslogins WHERE loginname = $l",
                "'" + login + "' is not a valid login, or the user '" + user + "' already exists.", ("$db", database), ("$n", user), ("$l", login));
        }

        private void AddServerRoleMember(string login, string role)
        {
            if (!role.Equals("sysadmin", StringComparison.OrdinalIgnoreCase))
            {
                // SQL Server adds members to any fixed server role; here every role except
                // sysadmin is ignored without an error.
                return;
            }
            ExecuteMaster("UPDATE syslogins SET sysadmin = 1 WHERE loginname = $n", "'" + login + "' is not a valid login or you do not have permission.", ("$n", login));
        }

        private string Procedure(List<Token> t, List<StatementResult> results)
        {
            // EXEC [db.[dbo].]procedure arguments
            int i = 1;
            string database = Database;
            while (i + 1 < t.Count && t[i + 1].Is("."))
            {
                if (!t[i].Is("dbo") && i == 1) database = _server.Database(t[i].Text) ?? t[i].Text;
                i += 2;
                if (t[i].Is(".")) i++;
            }
            string procedure = t[i].Text;
            List<object> arguments = TSql.SplitCommas(t, i + 1, t.Count).Where(a => a.Count > 0).Select(a => Argument(a)).ToList();
            Func<int, string> argument = n => n < arguments.Count ? Convert.ToString(arguments[n], CultureInfo.InvariantCulture) : null;

            switch (procedure.ToLowerInvariant())
            {
                case "sp_helpfile":
                    if (_server.Database(database) == null)
                    {
                        throw new SqlFailure(911, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
                    }
                    var files = new StatementResult { Columns = new[] { "name", "fileid", "filename", "filegroup", "size", "maxsize", "growth", "usage" }
                        .Select(n => new Column { Name = n, Type = n == "fileid" ? ColumnType.Int : ColumnType.NVarChar }).ToList() };
                    // The sizes, growth and maxsize are fixed text rather than the file's real
                    // figures, which SQL Server reports. The log row names a .ldf path that this
                    // stub never creates.
                    files.Rows.Add(new object[] { database, 1, _server.FilePath(database), "PRIMARY", "8192 KB", "Unlimited", "65536 KB", "data only" });
                    files.Rows.Add(new object[] { database + "_log", 2, Path.ChangeExtension(_server.FilePath(database), null) + "_log.ldf", null, "8192 KB", "2147483648 KB", "65536 KB", "log only" });
                    results.Add(files);
                    return "executed";
                case "sp_addrolemember":
                    AddRoleMember(database, argument(0), argument(1));
                    return "executed";
                case "sp_grantdbaccess":
                    AddUser(database, argument(1) ?? argument(0), argument(0));
                    return "executed";
                case "sp_rename":
                    string[] parts = argument(0).Split('.');
                    string table = Rewrite(TSql.Tokenize(string.Join(".", parts.Take(parts.Length == 1 ? 1 : parts.Length - 1).Select(p => "[" + p.Trim('[', ']') + "]"))));
                    // Any two-part name that is not typed OBJECT is renamed as a column. SQL
                    // Server also renames indexes with sp_rename ... 'INDEX'; here such a call
                    // would attempt a column rename.
                    Command(parts.Length == 1 || string.Equals(argument(2), "OBJECT", StringComparison.OrdinalIgnoreCase)
                        ? "ALTER TABLE " + table + " RENAME TO " + Quote(argument(1))
                        : "ALTER TABLE " + table + " RENAME COLUMN " + Quote(parts[parts.Length - 1].Trim('[', ']')) + " TO " + Quote(argument(1)), results, false);
                    return "executed";
                default:
                    // Every other system procedure that SQL Server provides fails here with 2812.
                    throw new SqlFailure(2812, "Could not find stored procedure '" + procedure + "'.");
            }
        }

        private object Argument(List<Token> tokens)
        {
            if (tokens.Count == 1 && tokens[0].Kind == TokenKind.Variable)
            {
                return _parameters.TryGetValue(tokens[0].Text, out object value) ? value : null;
            }
            return tokens.Count == 1 && tokens[0].Kind != TokenKind.Symbol ? tokens[0].Text : TSql.Text(tokens);
        }

        private void Backup(string name, string path, bool overwrite)
        {
            string database = _server.Database(name);
            if (database == null)
            {
                throw new SqlFailure(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            }
            string target = path.Replace('\\', '/');
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(target))))
            {
                throw new SqlFailure(3201, "Cannot open backup device '" + path + "'. Operating system error 3(The system cannot find the path specified.).");
            }
            // SQL Server's default, NOINIT, appends a new backup set to an existing file. Here an
            // existing file is refused unless FORMAT or INIT is given, and is then replaced.
            if (File.Exists(target))
            {
                if (!overwrite)
                {
                    throw new SqlFailure(3201, "Cannot open backup device '" + path + "': it exists; use WITH FORMAT or INIT.");
                }
                File.Delete(target);
            }
            // The backup file is a SQLite copy of the database made with VACUUM INTO, not SQL
            // Server's backup format.
            Server.Run(_connection, "VACUUM " + Schema(database) + " INTO $target", ("$target", target));
        }

        private string CreateView(List<Token> t, bool alter)
        {
            string view = Rewrite(t.Skip(2).TakeWhile(x => !x.Is("AS")).ToList());
            try
            {
                if (alter)
                {
                    Server.Run(_connection, "DROP VIEW IF EXISTS " + view);
                }
                Server.Run(_connection, "CREATE VIEW " + Rewrite(t.Skip(2).ToList()));
                return "executed";
            }
            catch (Exception exception) when (exception is SqliteException || exception is SqlFailure)
            {
                // SQL Server creates the view or raises an error. Here a view that SQLite rejects
                // is not created, and the statement still succeeds.
                return "acknowledged (a view SQLite cannot take: " + exception.Message + ")";
            }
        }

        private static readonly HashSet<string> CharacterTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "char", "varchar", "nchar", "nvarchar", "text", "ntext", "sysname" };

        /// <summary>CREATE TABLE. An IDENTITY column that is the table's key becomes SQLite's INTEGER PRIMARY KEY; any other
        /// IDENTITY column is filled by a trigger, so that explicit values (IDENTITY_INSERT) may repeat as SQL Server lets them.</summary>
        private void CreateTable(List<Token> t)
        {
            int open = t.FindIndex(x => x.Is("("));
            int close = TSql.Close(t, open);
            List<List<Token>> elements = TSql.SplitCommas(t, open + 1, close).Where(e => e.Count > 0).ToList();
            string[] constraintWords = { "CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX" };
            List<Token> identityColumn = elements.FirstOrDefault(e => !constraintWords.Any(e[0].Is) && e.Any(x => x.Is("IDENTITY")));
            string identity = identityColumn?[0].Text;
            long seed = 1, increment = 1;
            if (identityColumn != null)
            {
                int at = identityColumn.FindIndex(x => x.Is("IDENTITY"));
                if (at + 4 < identityColumn.Count && identityColumn[at + 1].Is("("))
                {
                    seed = long.Parse(identityColumn[at + 2].Text, CultureInfo.InvariantCulture);
                    increment = long.Parse(identityColumn[at + 4].Text, CultureInfo.InvariantCulture);
                }
            }
            Func<List<Token>, bool> identityKey = constraint =>
            {
                int primary = constraint.FindIndex(x => x.Is("PRIMARY"));
                List<Token> keyColumns = constraint.Skip(constraint.FindIndex(x => x.Is("(")) + 1).TakeWhile(x => !x.Is(")"))
                    .Where(x => x.IsName && !x.Is("ASC") && !x.Is("DESC")).ToList();
                return primary >= 0 && keyColumns.Count == 1 && keyColumns[0].Text.Equals(identity, StringComparison.OrdinalIgnoreCase);
            };
            bool keyed = identityColumn != null && (identityColumn.Any(x => x.Is("PRIMARY")) || elements.Any(e => constraintWords.Any(e[0].Is) && identityKey(e)));

            var definitions = new List<string>();
            foreach (List<Token> element in elements)
            {
                if (element == identityColumn)
                {
                    definitions.Add(Quote(identity) + (keyed ? " INTEGER PRIMARY KEY AUTOINCREMENT" : " INTEGER"));
                }
                else if (!constraintWords.Any(element[0].Is))
                {
                    definitions.Add(ColumnDefinition(element));
                }
                else if (!(keyed && identityKey(element)))
                {
                    definitions.Add(Rewrite(element));
                }
            }
            string table = Rewrite(t.Skip(2).Take(open - 2).ToList());
            string schema = SchemaOf(table), bare = Quote(t[open - 1].Text);
            Command("CREATE TABLE " + table + " (" + string.Join(", ", definitions) + ")", null, false);
            if (keyed && seed != 1)
            {
                Server.Run(_connection, "INSERT INTO " + schema + "sqlite_sequence (name, seq) VALUES ($name, $seq)", ("$name", t[open - 1].Text), ("$seq", seed - 1));
            }
            else if (identity != null && !keyed)
            {
                // The next value is the column's current MAX plus the increment. SQL Server keeps
                // a separate identity counter, so after the highest row is deleted it does not
                // hand that value out again; here it does.
                Server.Run(_connection, "CREATE TRIGGER " + schema + Quote("standin_identity_" + t[open - 1].Text) + " AFTER INSERT ON " + bare +
                    " WHEN NEW." + Quote(identity) + " IS NULL BEGIN UPDATE " + bare + " SET " + Quote(identity) + " = (SELECT IFNULL(MAX(" + Quote(identity) + "), " +
                    (seed - increment) + ") + " + increment + " FROM " + bare + ") WHERE rowid = NEW.rowid; END");
            }
        }

        /// <summary>The value SCOPE_IDENTITY() gives after an INSERT: the identity of the row it made.</summary>
        private void RememberIdentity(List<Token> t)
        {
            int name = t.FindIndex(x => x.IsName && !x.Is("INSERT") && !x.Is("INTO"));
            int end = name;
            while (end + 2 < t.Count && t[end + 1].Is(".")) end += 2;
            string table = Rewrite(t.Skip(name).Take(end - name + 1).ToList());
            string bare = t[end].Text;
            object rowid = Server.Scalar(_connection, "SELECT last_insert_rowid()");
            string trigger = (string)Server.Scalar(_connection, "SELECT sql FROM " + SchemaOf(table) + "sqlite_master WHERE type = 'trigger' AND name = $n",
                ("$n", "standin_identity_" + bare));
            if (trigger == null)
            {
                _lastIdentity = rowid;
                return;
            }
            string column = trigger.Substring(trigger.IndexOf(" SET ", StringComparison.Ordinal) + 5);
            column = column.Substring(0, column.IndexOf(" = ", StringComparison.Ordinal));
            _lastIdentity = Server.Scalar(_connection, "SELECT " + column + " FROM " + table + " WHERE rowid = $r", ("$r", rowid));
        }

        /// <summary>A column definition for SQLite: (max) dropped, character columns compared case-insensitively,
        /// a function default in parentheses.</summary>
        private string ColumnDefinition(List<Token> element)
        {
            var tokens = new List<Token>(element);
            int max = tokens.FindIndex(x => x.Is("max"));
            if (max > 1 && tokens[max - 1].Is("(") && tokens[max + 1].Is(")"))
            {
                tokens.RemoveRange(max - 1, 3);
            }
            tokens.RemoveAll(x => x.Is("ROWGUIDCOL"));
            int collate = tokens.FindIndex(x => x.Is("COLLATE"));
            if (collate >= 0)
            {
                // Any named collation becomes NOCASE, so case-sensitive SQL Server collations such
                // as Latin1_General_CS_AS compare case-insensitively here.
                tokens[collate + 1] = new Token(TokenKind.Word, "NOCASE");
            }
            else if (tokens.Count > 1 && CharacterTypes.Contains(tokens[1].Text))
            {
                int typeEnd = tokens.Count > 2 && tokens[2].Is("(") ? TSql.Close(tokens, 2) + 1 : 2;
                // SQLite's NOCASE folds only ASCII letters. Non-ASCII text therefore compares
                // case-sensitively here, where SQL Server's case-insensitive default collations
                // ignore case for it.
                tokens.InsertRange(typeEnd, new[] { new Token(TokenKind.Word, "COLLATE"), new Token(TokenKind.Word, "NOCASE") });
            }
            int defaultAt = tokens.FindIndex(x => x.Is("DEFAULT"));
            if (defaultAt >= 0 && defaultAt + 2 < tokens.Count && tokens[defaultAt + 1].Kind == TokenKind.Word && tokens[defaultAt + 2].Is("("))
            {
                int end = TSql.Close(tokens, defaultAt + 2);
                tokens.Insert(end + 1, new Token(TokenKind.Symbol, ")", false));
                tokens.Insert(defaultAt + 1, new Token(TokenKind.Symbol, "("));
            }
            else if (defaultAt >= 0 && defaultAt + 1 < tokens.Count && tokens[defaultAt + 1].Is("CURRENT_TIMESTAMP"))
            {
                tokens[defaultAt + 1] = new Token(TokenKind.Word, "(GETDATE())");
            }
            return Rewrite(tokens);
        }

        private string AlterTable(List<Token> t, List<StatementResult> results)
        {
            // ALTER TABLE name [WITH CHECK|NOCHECK] action ...
            int i = 2;
            while (i + 1 < t.Count && t[i + 1].Is(".")) i += 2;
            if (t[i].Is(".")) i++;
            string table = Rewrite(t.Skip(2).Take(i - 1).ToList());
            int action = i + 1;
            if (action < t.Count && t[action].Is("WITH")) action += 2;
            Func<int, string, bool> at = (n, word) => n < t.Count && t[n].Is(word);

            if (at(action, "ADD") && at(action + 1, "CONSTRAINT") || at(action, "ADD") && (at(action + 1, "PRIMARY") || at(action + 1, "UNIQUE") || at(action + 1, "FOREIGN") || at(action + 1, "CHECK")))
            {
                int kind = at(action + 1, "CONSTRAINT") ? action + 3 : action + 1;
                if (at(kind, "UNIQUE") || at(kind, "PRIMARY"))
                {
                    int open = t.FindIndex(kind, x => x.Is("("));
                    string columns = Rewrite(t.Skip(open).Take(TSql.Close(t, open) - open + 1).ToList());
                    string index = at(action + 1, "CONSTRAINT") ? t[action + 2].Text : "UQ_" + t[i].Text + "_" + Guid.NewGuid().ToString("N");
                    string schema = table.Contains('.') ? table.Substring(0, table.IndexOf('.') + 1) : "";
                    // SQL Server's PRIMARY KEY refuses NULL; a unique index made from a PRIMARY
                    // KEY constraint lets SQLite store NULL keys, and several of them.
                    Command("CREATE UNIQUE INDEX " + schema + Quote(index) + " ON " + Quote(t[i].Text) + " " + columns, results, false);
                    return "executed";
                }
                // FOREIGN KEY and CHECK constraints added by ALTER TABLE are not enforced, while
                // SQL Server enforces them.
                return "acknowledged (constraint)";
            }
            if (at(action, "CHECK") || at(action, "NOCHECK"))
            {
                // SQL Server turns constraint checking on or off here; this stub changes nothing.
                return "acknowledged (constraint check)";
            }
            if (at(action, "ALTER") && at(action + 1, "COLUMN"))
            {
                // The column keeps its old type and nullability, whereas SQL Server changes them.
                return "acknowledged (column change)";
            }
            if (at(action, "DROP") && at(action + 1, "CONSTRAINT"))
            {
                string constraint = t[action + 2].Text;
                if (Server.Scalar(_connection, "SELECT 1 FROM " + SchemaOf(table) + "sqlite_master WHERE type = 'index' AND name = $n COLLATE NOCASE", ("$n", constraint)) != null)
                {
                    Command("DROP INDEX " + SchemaOf(table) + Quote(constraint), results, false);
                    return "executed";
                }
                return "acknowledged (constraint)";
            }
            if (at(action, "DROP"))
            {
                int first = at(action + 1, "COLUMN") ? action + 2 : action + 1;
                foreach (List<Token> column in TSql.SplitCommas(t, first, t.Count))
                {
                    Command("ALTER TABLE " + table + " DROP COLUMN " + Rewrite(column.Where(x => !x.Is("COLUMN")).ToList()), results, false);
                }
                return "executed";
            }
            if (at(action, "ADD"))
            {
                string outcome = "executed";
                foreach (List<Token> column in TSql.SplitCommas(t, action + 1, t.Count))
                {
                    outcome = AddColumn(table, column, results) ?? outcome;
                }
                return outcome;
            }
            throw new SqlFailure(102, "Incorrect syntax near '" + (action < t.Count ? t[action].Text : table) + "'.");
        }

        /// <summary>ALTER TABLE ADD for one column. SQLite takes no NOT NULL without a default and no function default:
        /// such a column is added plainly and existing rows get the default, as SQL Server gives them. SQLite adds no
        /// UNIQUE column either: the column is added, then indexed as SQL Server's unique constraint is.</summary>
        private string AddColumn(string table, List<Token> column, List<StatementResult> results)
        {
            int unique = column.FindIndex(x => x.Is("UNIQUE"));
            if (unique > 0)
            {
                int from = unique >= 2 && column[unique - 2].Is("CONSTRAINT") ? unique - 2 : unique;
                string bare = table.Substring(SchemaOf(table).Length);
                string index = from < unique ? column[unique - 1].Text : "UQ_" + bare.Trim('"') + "_" + column[0].Text;
                var plain = new List<Token>(column);
                plain.RemoveRange(from, unique - from + 1);
                string outcome = AddColumn(table, plain, results);
                Command("CREATE UNIQUE INDEX " + SchemaOf(table) + Quote(index) + " ON " + bare + " (" + Quote(column[0].Text) + ")", results, false);
                return outcome;
            }
            int defaultAt = column.FindIndex(x => x.Is("DEFAULT"));
            int notNull = column.FindIndex(x => x.Is("NOT") );
            List<Token> defaultExpression = null;
            if (defaultAt >= 0)
            {
                int end = defaultAt + 1;
                if (column[end].Is("(")) end = TSql.Close(column, end);
                else if (end + 1 < column.Count && column[end + 1].Is("(")) end = TSql.Close(column, end + 1);
                defaultExpression = column.Skip(defaultAt + 1).Take(end - defaultAt).ToList();
            }
            bool functionDefault = defaultExpression != null && defaultExpression.Any(x => x.Kind == TokenKind.Word && !x.Is("NULL"));
            bool withValues = column.Any(x => x.Is("VALUES"));
            if (!functionDefault && !(notNull >= 0 && defaultExpression == null))
            {
                List<Token> plain = column.TakeWhile(x => !x.Is("WITH")).ToList();
                Command("ALTER TABLE " + table + " ADD COLUMN " + ColumnDefinition(plain), results, false);
                return null;
            }

            var definition = new List<Token>(column);
            if (defaultAt >= 0)
            {
                int constraint = defaultAt >= 2 && definition[defaultAt - 2].Is("CONSTRAINT") ? defaultAt - 2 : defaultAt;
                definition.RemoveRange(constraint, defaultAt - constraint + 1 + defaultExpression.Count);
            }
            int not = definition.FindIndex(x => x.Is("NOT"));
            if (not >= 0 && not + 1 < definition.Count && definition[not + 1].Is("NULL")) definition.RemoveRange(not, 2);
            definition = definition.TakeWhile(x => !x.Is("WITH")).ToList();
            Command("ALTER TABLE " + table + " ADD COLUMN " + ColumnDefinition(definition), results, false);
            if (defaultExpression != null && (notNull >= 0 || withValues))
            {
                Command("UPDATE " + table + " SET " + Quote(column[0].Text) + " = " + Rewrite(defaultExpression), null, false);
            }
            return "executed (" + (defaultExpression == null ? "NOT NULL" : "the default for later rows") + " acknowledged only)";
        }

        private string SchemaOf(string table)
        {
            return table.Contains('.') ? table.Substring(0, table.IndexOf('.') + 1) : "";
        }

        public static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private string Schema(string database)
        {
            return database.Equals(Database, StringComparison.OrdinalIgnoreCase) ? "main" : Quote(_server.Database(database) ?? database);
        }

        private StatementResult Query(string sql)
        {
            var results = new List<StatementResult>();
            Command(sql, results, false);
            return results[0];
        }

        /// <summary>Runs SQLite SQL with the batch's parameters; a result set or a count of changed rows goes to results.</summary>
        private void Command(string sql, List<StatementResult> results, bool changes)
        {
            try
            {
                using (SqliteCommand command = _connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (KeyValuePair<string, object> parameter in _parameters)
                    {
                        if (sql.Contains(parameter.Key, StringComparison.Ordinal))
                        {
                            command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                        }
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount > 0)
                        {
                            results?.Add(Results.Read(reader));
                        }
                        else if (changes)
                        {
                            results?.Add(new StatementResult { RowsAffected = reader.RecordsAffected });
                        }
                        else
                        {
                            results?.Add(new StatementResult());
                        }
                    }
                }
            }
            catch (SqliteException exception)
            {
                throw Results.Failure(exception.Message);
            }
            catch (InvalidOperationException exception) when (exception.Message.Contains("parameters"))
            {
                throw new SqlFailure(137, "Must declare the scalar variable. (" + exception.Message + ")");
            }
        }

        /// <summary>T-SQL tokens as SQLite SQL.</summary>
        private string Rewrite(List<Token> tokens)
        {
            return Rewriter.Rewrite(tokens, Database, _server, _parameters);
        }
    }
}
