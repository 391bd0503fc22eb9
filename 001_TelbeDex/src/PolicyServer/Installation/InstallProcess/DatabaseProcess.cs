/*
 * Builds T-SQL statements by joining strings and runs each one through ExecuteCommand on the
 * connection it is given. The statements create and drop a database, add a login and its database
 * user, and add a role member. Every name goes through Name and every string value through Literal
 * before it is joined in.
 */
namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    /// <summary>
    /// Server statements of the database processes, run on a connection to master.
    /// </summary>
    public static class DatabaseProcess
    {
        public static void CreateDatabase(IDatabaseClass master, string databaseName)
        {
            master.ExecuteCommand("CREATE DATABASE " + Name(databaseName));
        }

        public static void DropDatabase(IDatabaseClass master, string databaseName)
        {
            master.ExecuteCommand("DROP DATABASE " + Name(databaseName));
        }

        /// <summary>The login and its user in the database, each made if it is missing.</summary>
        public static void CreateUser(IDatabaseClass master, string databaseName, string userName, string password)
        {
            // Runs on master. The login is made only when no login of that name exists, so a
            // second call leaves an existing login and its password unchanged.
            master.ExecuteCommand("IF NOT EXISTS (SELECT 1 FROM master.dbo.syslogins WHERE loginname = N'" + Literal(userName) + "') " +
                "CREATE LOGIN " + Name(userName) + " WITH PASSWORD = N'" + Literal(password) + "', DEFAULT_DATABASE = " + Name(databaseName));
            // The login made just above must exist first. The user in the database takes the same
            // name as the login.
            master.ExecuteCommand("IF NOT EXISTS (SELECT 1 FROM " + Name(databaseName) + ".sys.database_principals WHERE name = N'" + Literal(userName) + "') " +
                "EXEC " + Name(databaseName) + ".dbo.sp_grantdbaccess N'" + Literal(userName) + "', N'" + Literal(userName) + "'");
        }

        public static void CreateRoleMembership(IDatabaseClass database, string databaseName, string userName, string role)
        {
            database.ExecuteCommand("EXEC " + Name(databaseName) + ".dbo.sp_addrolemember N'" + Literal(role) + "', N'" + Literal(userName) + "'");
        }

        private static string Name(string name)
        {
            // Puts an identifier in brackets and doubles each closing bracket, so a]b becomes
            // [a]]b]. A null name throws before any statement is sent.
            return "[" + name.Replace("]", "]]") + "]";
        }

        private static string Literal(string value)
        {
            // Doubles single quotes for use inside an N'...' literal, so it's becomes it''s.
            return value.Replace("'", "''");
        }
    }
}
