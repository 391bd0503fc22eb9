using System;
using System.IO;

namespace PolicyServerSetup.Tests.Database
{
	/// <summary>
	/// The databases of an installed Policy Server at an older version, from a script of the tests.
	/// </summary>
	internal static class InstalledDatabases
	{
		/// <summary>
		/// Must match the version of the script that Seed(server) loads.
		/// </summary>
		public const string Version = "5.0.0.3015";

		/// <summary>Both databases at Version, with their application login policyapp, a user of both.</summary>
		public static void Seed(SqlServer server)
		{
			Seed(server, "From_5_0_0_3015.sql");
			// The login is created after both databases exist; sp_grantdbaccess then runs inside
			// each database.
			SqlServer.Query(server.Sa, "master", "CREATE LOGIN policyapp WITH PASSWORD = N'App#Pass2026'");
			foreach (var database in new[] { "CydaNiaDB", "CydaNiaLog" })
			{
				SqlServer.Query(server.Sa, "master", "EXEC " + database + ".dbo.sp_grantdbaccess N'policyapp', N'policyapp'");
			}
		}

		/// <summary>Both databases from a script (CydaNiaDB, "-- CydaNiaLog", CydaNiaLog).</summary>
		public static void Seed(SqlServer server, string script)
		{
			string text;
			// The script is an embedded resource of exactly this name. An unknown name gives a
			// null stream, and StreamReader throws ArgumentNullException.
			using (var reader = new StreamReader(typeof(InstalledDatabases).Assembly.GetManifestResourceStream(script)))
			{
				text = reader.ReadToEnd();
			}
			SqlServer.Query(server.Sa, "master", "CREATE DATABASE CydaNiaDB; CREATE DATABASE CydaNiaLog");
			// Text before the marker goes to CydaNiaDB, text after it to CydaNiaLog. Without the
			// marker, databases[1] throws; a third part is ignored.
			string[] databases = text.Split(new[] { "-- CydaNiaLog" }, StringSplitOptions.None);
			SqlServer.Query(server.Sa, "CydaNiaDB", databases[0]);
			SqlServer.Query(server.Sa, "CydaNiaLog", databases[1]);
		}
	}
}
