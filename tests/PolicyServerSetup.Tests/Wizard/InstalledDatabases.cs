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
			Screens.Execute(server.Sa, "CREATE LOGIN policyapp WITH PASSWORD = N'App#Pass2026'");
			foreach (var database in new[] { "CydaNiaDB", "CydaNiaLog" })
			{
				Screens.Execute(server.Sa, "CREATE DATABASE " + database);
				Screens.Execute(server.Sa, "CREATE TABLE " + database + ".dbo.DatabaseVersion (DatabaseVersion nvarchar(32), ModTimestamp datetime)");
				Screens.Execute(server.Sa, "INSERT INTO " + database + ".dbo.DatabaseVersion VALUES (N'" + Version + "', GETUTCDATE())");
				Screens.Execute(server.Sa, "EXEC " + database + ".dbo.sp_grantdbaccess N'policyapp', N'policyapp'");
			}
			return application;
		}
	}
}
