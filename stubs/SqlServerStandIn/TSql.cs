// Stand-in for Microsoft SQL Server: reads T-SQL batches (tokens, statements, IF/BEGIN...END blocks) so that they
// can be run one statement at a time on SQLite.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Reads T-SQL batches into tokens and then into plain, IF and BEGIN...END statements so that
    /// they can be run one at a time on SQLite. Where SQL Server uses its full grammar, this stub
    /// guesses where a statement ends from the keyword that starts the next one.
    /// </summary>
    public enum TokenKind { Word, Quoted, String, Number, Variable, Symbol }

    public sealed class Token
    {
        public TokenKind Kind;
        public string Text;      // words and symbols as written; quoted names and strings without their quotes
        public bool Space;       // whitespace before it
        public bool LineStart;   // first token of its line
        public int Start, End;   // where it stands in the batch

        public Token(TokenKind kind, string text, bool space = true)
        {
            Kind = kind;
            Text = text;
            Space = space;
        }

        public bool Is(string word)
        {
            return (Kind == TokenKind.Word || Kind == TokenKind.Symbol) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsName { get { return Kind == TokenKind.Word || Kind == TokenKind.Quoted; } }

        public string Sql
        {
            get
            {
                switch (Kind)
                {
                    case TokenKind.Quoted: return "\"" + Text.Replace("\"", "\"\"") + "\"";
                    case TokenKind.String: return "'" + Text.Replace("'", "''") + "'";
                    default: return Text;
                }
            }
        }

        public override string ToString() { return Sql; }
    }

    /// <summary>A statement: a simple one (Tokens), an IF (Condition, Then, Else) or a BEGIN...END block (Body).</summary>
    public sealed class Statement
    {
        public List<Token> Tokens = new List<Token>();
        public List<Token> Condition;
        public Statement Then, Else;
        public List<Statement> Body;
    }

    public static class TSql
    {
        private static readonly HashSet<string> StartWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "DECLARE", "EXEC", "EXECUTE", "USE", "BACKUP",
            "RESTORE", "TRUNCATE", "GRANT", "REVOKE", "DENY", "PRINT", "SELECT", "SET", "IF", "BEGIN", "COMMIT", "ROLLBACK",
            "WHILE", "RETURN", "OPEN", "CLOSE", "FETCH", "DEALLOCATE", "RAISERROR"
        };

        public static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            bool space = false, lineStart = true;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c))
                {
                    if (c == '\n') lineStart = true;
                    space = true;
                    i++;
                    continue;
                }
                if (c == '-' && At(sql, i + 1) == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    space = true;
                    continue;
                }
                if (c == '/' && At(sql, i + 1) == '*')
                {
                    // A block comment ends at the first closing mark, and an unclosed one silently
                    // takes the rest of the batch. SQL Server nests block comments, and it rejects
                    // a comment that has no end mark.
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    space = true;
                    continue;
                }

                Token token;
                int start = i;
                if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
                {
                    i += c == '\'' ? 1 : 2;
                    token = new Token(TokenKind.String, Delimited(sql, ref i, '\''));
                }
                else if (c == '[')
                {
                    i++;
                    token = new Token(TokenKind.Quoted, Delimited(sql, ref i, ']'));
                }
                else if (c == '"')
                {
                    i++;
                    // Double-quoted text is always read as a name. SQL Server reads it as a string
                    // when QUOTED_IDENTIFIER is OFF.
                    token = new Token(TokenKind.Quoted, Delimited(sql, ref i, '"'));
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.')) i++;
                    token = new Token(TokenKind.Number, sql.Substring(start, i - start));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '@' || sql[i] == '$')) i++;
                    string text = sql.Substring(start, i - start);
                    token = new Token(c == '@' ? TokenKind.Variable : TokenKind.Word, text);
                }
                else
                {
                    string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                    int length = two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||" ? 2 : 1;
                    token = new Token(TokenKind.Symbol, sql.Substring(i, length));
                    i += length;
                }
                token.Space = space;
                token.LineStart = lineStart;
                token.Start = start;
                token.End = i;
                tokens.Add(token);
                space = false;
                lineStart = false;
            }
            return tokens;
        }

        private static char At(string text, int index)
        {
            return index < text.Length ? text[index] : '\0';
        }

        private static string Delimited(string sql, ref int i, char close)
        {
            var text = new StringBuilder();
            while (i < sql.Length)
            {
                if (sql[i] == close)
                {
                    if (At(sql, i + 1) == close)
                    {
                        text.Append(close);
                        i += 2;
                        continue;
                    }
                    i++;
                    return text.ToString();
                }
                text.Append(sql[i++]);
            }
            throw new SqlFailure(105, "Unclosed quotation mark after the character string '" + text + "'.");
        }

        /// <summary>The statements of a batch, GO separated batches included.</summary>
        public static List<Statement> Parse(string sql)
        {
            List<Token> tokens = Tokenize(sql);
            var statements = new List<Statement>();
            int i = 0;
            while (i < tokens.Count)
            {
                if (tokens[i].Is(";") || IsGo(tokens, i))
                {
                    i++;
                    continue;
                }
                statements.Add(ParseStatement(tokens, ref i, false));
            }
            return statements;
        }

        /// <summary>
        /// The SQL Server engine does not know GO, which belongs to client tools. Here, GO alone on
        /// its line splits batches, and a repeat count after it is not accepted.
        /// </summary>
        private static bool IsGo(List<Token> tokens, int i)
        {
            return tokens[i].Is("GO") && tokens[i].LineStart && (i + 1 == tokens.Count || tokens[i + 1].LineStart);
        }

        private static Statement ParseStatement(List<Token> tokens, ref int i, bool nested)
        {
            var statement = new Statement();
            Token first = tokens[i];
            if (first.Is("IF"))
            {
                i++;
                statement.Condition = new List<Token>();
                int depth = 0;
                while (i < tokens.Count && (depth > 0 || statement.Condition.Count == 0 || !StartWords.Contains(tokens[i].Text) || tokens[i].Kind != TokenKind.Word))
                {
                    depth += tokens[i].Is("(") ? 1 : tokens[i].Is(")") ? -1 : 0;
                    statement.Condition.Add(tokens[i++]);
                }
                statement.Then = ParseStatement(tokens, ref i, true);
                SkipSemicolons(tokens, ref i);
                if (i < tokens.Count && tokens[i].Is("ELSE"))
                {
                    i++;
                    statement.Else = ParseStatement(tokens, ref i, true);
                }
                return statement;
            }
            if (first.Is("BEGIN") && !(i + 1 < tokens.Count && (tokens[i + 1].Is("TRAN") || tokens[i + 1].Is("TRANSACTION"))))
            {
                i++;
                statement.Body = new List<Statement>();
                while (i < tokens.Count && !tokens[i].Is("END"))
                {
                    if (tokens[i].Is(";"))
                    {
                        i++;
                        continue;
                    }
                    statement.Body.Add(ParseStatement(tokens, ref i, true));
                }
                i++;
                return statement;
            }

            // procedures, functions, triggers and views take the rest of the batch
            Token second = i + 1 < tokens.Count ? tokens[i + 1] : first;
            bool wholeBatch = (first.Is("CREATE") || first.Is("ALTER")) && new[] { "PROC", "PROCEDURE", "FUNCTION", "TRIGGER", "VIEW" }.Any(second.Is);
            int depthNow = 0, caseDepth = 0;
            bool values = false;
            statement.Tokens.Add(tokens[i++]);
            while (i < tokens.Count)
            {
                Token token = tokens[i];
                if (IsGo(tokens, i))
                {
                    break;
                }
                if (!wholeBatch && depthNow == 0)
                {
                    if (token.Is(";"))
                    {
                        i++;
                        break;
                    }
                    if (token.Is("CASE")) caseDepth++;
                    if (token.Is("END") && caseDepth == 0 && nested) break;
                    if (token.Is("ELSE") && caseDepth == 0 && nested) break;
                    if (token.Is("END") && caseDepth > 0) caseDepth--;
                    if (token.Is("VALUES")) values = true;
                    // A start word ends the current statement unless StartsStatement finds one of
                    // a few known joins. So valid T-SQL that SQL Server parses as one statement
                    // can be cut in two here.
                    if (token.Kind == TokenKind.Word && StartWords.Contains(token.Text) && StartsStatement(statement.Tokens, tokens, i, values))
                    {
                        break;
                    }
                }
                depthNow += token.Is("(") ? 1 : token.Is(")") ? -1 : 0;
                statement.Tokens.Add(token);
                i++;
            }
            return statement;
        }

        private static void SkipSemicolons(List<Token> tokens, ref int i)
        {
            while (i < tokens.Count && tokens[i].Is(";")) i++;
        }

        private static bool StartsStatement(List<Token> current, List<Token> tokens, int i, bool values)
        {
            Token token = tokens[i], previous = current[current.Count - 1], first = current[0];
            Token next = i + 1 < tokens.Count ? tokens[i + 1] : null;
            string[] joiners = { "FOR", "AFTER", "OF", "INSTEAD", ",", "UNION", "ALL", "EXCEPT", "INTERSECT", "AS", "EXISTS", "IN", "(" };
            if (joiners.Any(previous.Is) || (previous.Is("ON") && (token.Is("DELETE") || token.Is("UPDATE"))))
            {
                return false;
            }
            if (token.Is("SELECT") && first.Is("INSERT") && !values)
            {
                return false;
            }
            if (token.Is("SET") && (first.Is("UPDATE") || (first.Is("ALTER") && current.Count > 1 && current[1].Is("DATABASE"))))
            {
                return false;
            }
            if ((token.Is("DROP") || token.Is("ALTER")) && first.Is("ALTER") && next != null && (next.Is("COLUMN") || next.Is("CONSTRAINT")))
            {
                return false;
            }
            return true;
        }

        /// <summary>The text of tokens as written, spaced as they were.</summary>
        public static string Text(IEnumerable<Token> tokens)
        {
            var text = new StringBuilder();
            foreach (Token token in tokens)
            {
                if (token.Space && text.Length > 0) text.Append(' ');
                text.Append(token.Sql);
            }
            return text.ToString();
        }

        /// <summary>The batch text that tokens were read from.</summary>
        public static string Source(string sql, List<Token> tokens)
        {
            return tokens.Count == 0 ? "" : sql.Substring(tokens[0].Start, tokens[tokens.Count - 1].End - tokens[0].Start);
        }

        /// <summary>Splits tokens at commas outside parentheses.</summary>
        public static List<List<Token>> SplitCommas(List<Token> tokens, int start, int end)
        {
            var parts = new List<List<Token>> { new List<Token>() };
            int depth = 0;
            for (int i = start; i < end; i++)
            {
                Token token = tokens[i];
                if (token.Is(",") && depth == 0)
                {
                    parts.Add(new List<Token>());
                    continue;
                }
                depth += token.Is("(") ? 1 : token.Is(")") ? -1 : 0;
                parts[parts.Count - 1].Add(token);
            }
            return parts;
        }

        /// <summary>Index of the parenthesis that closes the one at open.</summary>
        public static int Close(List<Token> tokens, int open)
        {
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                depth += tokens[i].Is("(") ? 1 : tokens[i].Is(")") ? -1 : 0;
                if (depth == 0) return i;
            }
            throw new SqlFailure(102, "Incorrect syntax near '('.");
        }
    }
}
