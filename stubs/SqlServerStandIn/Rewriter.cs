// Stand-in for Microsoft SQL Server: rewrites the T-SQL forms the setup program uses into SQLite SQL
// (db.dbo.table names, [names], N'..', 0x.. binary constants, TOP n, identity and date functions, catalog views,
// string concatenation).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    public static class Rewriter
    {
        public static string Rewrite(List<Token> input, string database, Server server, Dictionary<string, object> parameters)
        {
            var tokens = new List<Token>(input);
            var output = new List<string>();
            var limits = new Stack<(int Depth, string Limit)>();
            int depth = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                Token token = tokens[i];
                Token next = i + 1 < tokens.Count ? tokens[i + 1] : null;

                if (token.Is("("))
                {
                    depth++;
                }
                else if (token.Is(")"))
                {
                    if (limits.Count > 0 && limits.Peek().Depth == depth)
                    {
                        Emit(output, limits.Pop().Limit, true);
                    }
                    depth--;
                }

                // dotted names: db.dbo.table, db..table, dbo.table, sys.objects, INFORMATION_SCHEMA.COLUMNS
                if (token.IsName && next != null && next.Is("."))
                {
                    var parts = new List<string> { token.Text };
                    int j = i + 1;
                    while (j < tokens.Count && tokens[j].Is("."))
                    {
                        if (j + 1 < tokens.Count && tokens[j + 1].IsName)
                        {
                            parts.Add(tokens[j + 1].Text);
                            j += 2;
                        }
                        else if (j + 1 < tokens.Count && tokens[j + 1].Is("."))
                        {
                            parts.Add("dbo");
                            j += 1;
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (parts.Count >= 2)
                    {
                        Emit(output, Name(parts, database, server), token.Space);
                        i = j - 1;
                        continue;
                    }
                }

                if (token.Kind == TokenKind.Word)
                {
                    switch (token.Text.ToUpperInvariant())
                    {
                        // CLUSTERED and NONCLUSTERED are dropped, so SQLite makes a plain key or
                        // index whichever was asked for.
                        case "CLUSTERED":
                        case "NONCLUSTERED":
                            continue;
                        case "ISNULL":
                            // ISNULL is an operator in SQLite
                            Emit(output, "IFNULL", token.Space);
                            continue;
                        case "CURRENT_TIMESTAMP":
                            Emit(output, "GETDATE()", token.Space);
                            continue;
                        case "SCOPE_IDENTITY":
                            Emit(output, "STANDIN_IDENTITY", token.Space);
                            continue;
                        case "TOP":
                            // TOP n / TOP (n): LIMIT n at the end of this (sub)query
                            int count = next != null && next.Is("(") ? i + 2 : i + 1;
                            limits.Push((depth, "LIMIT " + tokens[count].Text));
                            i = next != null && next.Is("(") ? i + 3 : i + 1;
                            continue;
                        case "ON":
                            // filegroups: ON [PRIMARY]
                            if (next != null && next.Is("PRIMARY") && !(i + 2 < tokens.Count && tokens[i + 2].Is("KEY")))
                            {
                                i++;
                                continue;
                            }
                            break;
                        // Index options, table options and table hints such as NOLOCK are removed
                        // unread, so none of them takes effect.
                        case "WITH":
                            // index and table options, table hints: WITH (...)
                            if (next != null && next.Is("("))
                            {
                                i = TSql.Close(tokens, i + 1);
                                continue;
                            }
                            break;
                    }
                }
                else if (token.Kind == TokenKind.Variable)
                {
                    switch (token.Text.ToUpperInvariant())
                    {
                        // changes() counts only rows written by the last INSERT, UPDATE or DELETE,
                        // while SQL Server's @@ROWCOUNT also counts rows a SELECT returned and is
                        // reset by other statements.
                        case "@@ROWCOUNT":
                            Emit(output, "changes()", token.Space);
                            continue;
                    }
                    string canonical = parameters.Keys.FirstOrDefault(k => k.Equals(token.Text, StringComparison.OrdinalIgnoreCase));
                    Emit(output, canonical ?? token.Text, token.Space);
                    continue;
                }
                else if (token.Kind == TokenKind.Number && token.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    // binary constant 0x0A1B: a blob, not SQLite's hexadecimal integer
                    string hex = token.Text.Substring(2);
                    Emit(output, "X'" + (hex.Length % 2 == 1 ? "0" : "") + hex + "'", token.Space);
                    continue;
                }
                else if (token.Is("+") && (Stringish(tokens, i - 1) || Stringish(tokens, i + 1)))
                {
                    // Only a + next to a string literal becomes concatenation; a + between two
                    // string columns or variables stays addition in SQLite, where SQL Server would
                    // join the strings.
                    Emit(output, "||", true);
                    continue;
                }

                Emit(output, token.Sql, token.Space);
            }
            while (limits.Count > 0)
            {
                Emit(output, limits.Pop().Limit, true);
            }
            return string.Join("", output).Trim();
        }

        private static bool Stringish(List<Token> tokens, int i)
        {
            return i >= 0 && i < tokens.Count && tokens[i].Kind == TokenKind.String;
        }

        private static void Emit(List<string> output, string text, bool space)
        {
            output.Add(space && output.Count > 0 ? " " + text : text);
        }

        /// <summary>A dotted name as SQLite names it: the current database is main, others are attached by name.</summary>
        private static string Name(List<string> parts, string database, Server server)
        {
            string catalogDatabase = database;
            if (parts.Count >= 3 && (parts[1].Equals("dbo", StringComparison.OrdinalIgnoreCase) || parts[1].Equals("sys", StringComparison.OrdinalIgnoreCase)
                || parts[1].Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)))
            {
                catalogDatabase = parts[0];
                string schema = parts[0].Equals(database, StringComparison.OrdinalIgnoreCase) ? "main" : Session.Quote(server.Database(parts[0]) ?? parts[0]);
                parts = new List<string> { schema }.Concat(parts.Skip(1)).ToList();
                if (parts[1].Equals("dbo", StringComparison.OrdinalIgnoreCase))
                {
                    parts.RemoveAt(1);
                }
            }
            else if (parts[0].Equals("dbo", StringComparison.OrdinalIgnoreCase))
            {
                parts.RemoveAt(0);
            }
            else if (parts.Count == 2 && (parts[0].Equals("sys", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)))
            {
                parts.Insert(0, "main");
            }

            if (parts.Count == 3 && (parts[1].Equals("sys", StringComparison.OrdinalIgnoreCase) || parts[1].Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)))
            {
                return Catalog(parts[0], parts[1] + "." + parts[2], catalogDatabase, database.Equals("master", StringComparison.OrdinalIgnoreCase) ? "main" : "\"master\"");
            }
            return string.Join(".", parts.Select((p, n) => n == 0 && (p == "main" || p.StartsWith("\"")) ? p : Session.Quote(p)));
        }

        /// <summary>The catalog views the setup program reads, built from SQLite's schema.</summary>
        private static string Catalog(string schema, string view, string database, string master)
        {
            switch (view.ToLowerInvariant())
            {
                // Lists only the users the stub recorded for the database, and only their names,
                // without the dbo, guest, schema and role principals SQL Server also shows.
                case "sys.database_principals":
                    return "(SELECT name AS name FROM " + master + ".standin_users WHERE dbname = '" + database.Replace("'", "''") + "')";
                // Every sqlite_master entry that is not a table, view or trigger, such as an
                // index, appears here with type UQ, and object_id is a rowid of sqlite_master.
                case "sys.objects":
                case "sys.tables":
                    return "(SELECT name AS name, rowid AS object_id, CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' WHEN 'trigger' THEN 'TR' ELSE 'UQ' END AS type " +
                        "FROM " + schema + ".sqlite_master WHERE name NOT LIKE 'sqlite%' AND name NOT LIKE 'standin%'" + (view.EndsWith("tables", StringComparison.OrdinalIgnoreCase) ? " AND type = 'table'" : "") + ")";
                case "information_schema.columns":
                    return "(SELECT '" + database + "' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, " +
                        "p.dflt_value AS COLUMN_DEFAULT, CASE p.\"notnull\" WHEN 1 THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, lower(p.type) AS DATA_TYPE " +
                        "FROM " + schema + ".sqlite_master m JOIN pragma_table_info(m.name, '" + schema.Trim('"') + "') p WHERE m.type = 'table')";
                default:
                    throw new SqlFailure(208, "Invalid object name '" + view + "'.");
            }
        }
    }
}
