/*
 * Holds a SQL Server host name and SQL login, taken either directly or from an existing connection
 * string, and builds connection strings for named databases. Both GetConnectionString overloads
 * produce SQL-authenticated connections with fixed packet size and no transaction enlistment,
 * filling in a default application name and timeout.
 */
using System;
using System.Data.SqlClient;

using CydaNia.Diagnostics;

namespace CydaNia.Configuration.Installation.SqlServer
{
    public class SqlServerLogon
    {
        private const string DefaultApplicationName = "PolicyServer";
        private const int DefaultTimeout = 30;

        public SqlServerLogon(string server, string userName, string password)
        {
            this.server = server;
            this.userName = userName;
            this.password = password;
        }

        /// <summary>
        /// A string that SqlConnectionStringBuilder rejects is logged, and all three fields are set
        /// to empty strings. The object is still usable, but every connection string it builds
        /// afterwards has no server or credentials.
        /// </summary>
        public SqlServerLogon(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder(connectionString);
                server = connectionBuilder.DataSource;
                userName = connectionBuilder.UserID;
                password = connectionBuilder.Password;
            }
            catch (Exception e)
            {
                string msg = "Failed to parse db connection string with exception: " + e;
                Logging.Post(TraceCategory.PolicyServer, ActivityLogLevel.Error, TraceMessage.General_ConnStrParseError, new object[] { msg });

                server = string.Empty;
                userName = string.Empty;
                password = string.Empty;
            }
        }

        public string Server
        {
            get { return server; }
            set { this.server = value; }
        }

        public string UserName
        {
            get { return userName; }
            set { this.userName = value; }
        }

        public string Password
        {
            get { return password; }
            set { this.password = value; }
        }

        /// <summary>
        /// Get a connection string for the specified database
        /// </summary>
        public string GetConnectionString(string databaseName)
        {
            // Passing null and 0 makes the other overload use "PolicyServer" and 30 seconds.
            return (GetConnectionString(databaseName, null, 0));
        }

        /// <summary>
        /// Get a connection string for the specified database with other connection parameters.
        /// </summary>
        public string GetConnectionString(string databaseName, string applicationName, int timeout)
        {
            // An empty application name is treated like null, so callers cannot produce an empty
            // Application Name.
            if (string.IsNullOrEmpty(applicationName))
            {
                applicationName = DefaultApplicationName;
            }

            // Only exactly 0 means "use the default". For example, timeout 0 becomes 30, while 15
            // is kept as 15.
            if (0 == timeout)
            {
                timeout = DefaultTimeout;
            }

            // Integrated security is off, so the stored user name and password are always used.
            // PersistSecurityInfo keeps the password readable in the connection string after
            // opening. Enlist false keeps connections out of any ambient transaction. The packet
            // size is 4096 bytes.
            SqlConnectionStringBuilder conn = new SqlConnectionStringBuilder
			{
				ApplicationName = applicationName,
				DataSource = this.server,
				InitialCatalog = databaseName,
				UserID = this.userName,
				Password = this.password,
				ConnectTimeout = timeout,
				PacketSize = (4 * 1024),
				IntegratedSecurity = false,
				PersistSecurityInfo = true,
				Enlist = false
			};
			return conn.ConnectionString;
        }

        private string server;
        private string userName;
        private string password;
    }
}
