/*
 * xUnit tests that run install processes against a SqlServer fixture, made per test and disposed
 * when its using block ends. The first test runs the primary database install with a weak
 * application password and checks three things: the server error, the status reported, and that no
 * database is left behind. The second checks which version rows and which logons
 * DatabaseCheckProcess refuses. The third checks that DatabaseBackupProcess writes one file per
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.AdminTypes;
using CydaNia.Diagnostics;
using CydaNia.PolicyServer.Installation.InstallProcess;
using Xunit;

namespace PolicyServerSetup.Tests.Database
{
	public class DatabaseInstallTests
	{
		private readonly List<string> _status = new List<string>();

		/// <summary>
		/// Turns each status into the message name followed by its values, so assertions can match
		/// on text prefixes.
		/// </summary>
		private void Status(TraceMessage message, params object[] substitutions)
		{
			_status.Add(message + " " + string.Join(" ", substitutions));
		}

		[Fact]
		public void AFailingStepReportsTheErrorAndDropsTheHalfMadeDatabase()
		{
			using (var server = new SqlServer())
			{
				// A four-character password; the install is expected to fail with a server error
				// because of it.
				var weak = new SqlServerLogon(server.Name, "policyapp", "weak");

				var failure = Assert.Throws<SqlException>(() =>
					new PrimaryDatabaseInstallProcess(server.Sa, weak, "CydaNiaDB").Run(new MonitoredProcessStatusQueue(Status)));

				Assert.Equal(15116, failure.Number);
				Assert.Contains(_status, s => s.StartsWith("DATABASE_ERROR Password validation failed"));
				// NotInstalled here means the failed install left no CydaNiaDB behind.
				Assert.Equal(NonBrandedResources.NotInstalled, new DatabaseCheckProcess(null, null).CheckDatabase(server.Sa, "CydaNiaDB"));
			}
		}

		[Fact]
		public void TheCheckRefusesWhatTheCodeRefuses()
		{
			using (var server = new SqlServer())
			{
				var check = new DatabaseCheckProcess(null, null);
				// Each call recreates CydaNiaDB with a DatabaseVersion table holding the given
				// rows, and returns the code that the check throws.
				Func<string, PSException> refusal = rows =>
				{
					SqlServer.Query(server.Sa, "master", "IF EXISTS (SELECT 1 FROM sysdatabases WHERE name = 'CydaNiaDB') DROP DATABASE CydaNiaDB");
					SqlServer.Query(server.Sa, "master", "CREATE DATABASE CydaNiaDB");
					SqlServer.Query(server.Sa, "CydaNiaDB", "CREATE TABLE DatabaseVersion (DatabaseVersion nvarchar(50), ModTimestamp datetime); " + rows);
					return Assert.Throws<PolicyServerException>(() => check.CheckDatabase(server.Sa, "CydaNiaDB")).PsException;
				};

				Assert.Equal(PSException.BadDatabaseVersion, refusal("INSERT INTO DatabaseVersion VALUES ('3.1.1.10025', '2012-01-01')"));
				// Two rows whose version goes down from the earlier timestamp to the later one.
				Assert.Equal(PSException.BadDatabaseUpgrade, refusal("INSERT INTO DatabaseVersion VALUES ('5.0.0.3015', '2013-01-01'); INSERT INTO DatabaseVersion VALUES ('3.1.3.12906', '2014-01-01')"));
				// A version above 6.0.0.3000 is refused in the same way.
				Assert.Equal(PSException.BadDatabaseUpgrade, refusal("INSERT INTO DatabaseVersion VALUES ('7.0.0.1', '2015-01-01')"));

				// a logon refused before its login exists goes through once it does
				var plain = new SQLDatabase("master", "plain", "Other#Pass1", server.Name, false);
				Assert.Equal(PSException.SA_LOGON_FAILED, Assert.Throws<PolicyServerException>(() => plain.ConnectToDatabase()).PsException);
				SqlServer.Query(server.Sa, "master", "CREATE LOGIN plain WITH PASSWORD = 'Other#Pass1'");
				plain.ConnectToDatabase();
				Assert.Equal(1, plain.SelectValue<int>("SELECT 1"));
				plain.DisconnectFromDatabase();
				// This login can connect, but the check still refuses it for lack of admin rights.
				Assert.Equal(PSException.LackAdminPrivileges, Assert.Throws<PolicyServerException>(() =>
					check.CheckDatabase(new SqlServerLogon(server.Name, "plain", "Other#Pass1"), "CydaNiaDB")).PsException);
			}
		}

		[Fact]
		public void BackupWritesAFilePerDatabaseNamedWithItsSuffix()
		{
			using (var server = new SqlServer())
			{
				SqlServer.Query(server.Sa, "master", "CREATE DATABASE CydaNiaDB; CREATE DATABASE CydaNiaLog");

				foreach (string database in new[] { "CydaNiaDB", "CydaNiaLog" })
				{
					var backup = new DatabaseBackupProcess(server.Sa, database, "install.6.0.0.3000");
					backup.Run();
					Assert.Null(backup.LastException);
					// The file lands in the server's data directory, named
					// <database>.<suffix>.bak.
					Assert.True(File.Exists(Path.Combine(server.DataDirectory, database + ".install.6.0.0.3000.bak")));
				}
			}
		}
	}
}
