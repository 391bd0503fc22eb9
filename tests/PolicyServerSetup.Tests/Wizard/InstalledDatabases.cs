using CydaNia.Configuration.Installation.SqlServer;
using PolicyServerSetup.Tests.Database;

namespace PolicyServerSetup.Tests.Wizard
{
	/// <summary>
	/// The databases of an installed Policy Server at an older version, with their application login.
	/// </summary>
	internal static class InstalledDatabases
	{
		public const string Version = "5.0.0.3015";

		public static SqlServerLogon Seed(SqlServer server)
		{
			var application = new SqlServerLogon(server.Name, "policyapp", "App#Pass2026");
			SqlServer.Query(server.Sa, "master", "CREATE LOGIN policyapp WITH PASSWORD = N'App#Pass2026'");
			foreach (var database in new[] { "CydaNiaDB", "CydaNiaLog" })
			{
				SqlServer.Query(server.Sa, "master", "CREATE DATABASE " + database);
				SqlServer.Query(server.Sa, "master", "CREATE TABLE " + database + ".dbo.DatabaseVersion (DatabaseVersion nvarchar(32), ModTimestamp datetime)");
				SqlServer.Query(server.Sa, "master", "INSERT INTO " + database + ".dbo.DatabaseVersion VALUES (N'" + Version + "', GETUTCDATE())");
				SqlServer.Query(server.Sa, "master", "EXEC " + database + ".dbo.sp_grantdbaccess N'policyapp', N'policyapp'");
			}
			return application;
		}
	}
}
