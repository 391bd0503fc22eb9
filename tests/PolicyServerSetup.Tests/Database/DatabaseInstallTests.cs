using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes.Audit;
using CydaNia.Diagnostics;
using CydaNia.PolicyServer.Installation.InstallProcess;
using Xunit;

namespace PolicyServerSetup.Tests.Database
{
	public class DatabaseInstallTests
	{
		private const string Application = "policyapp", ApplicationPassword = "App#Pass2026";

		private readonly List<string> _status = new List<string>();

		private void Status(TraceMessage message, params object[] substitutions)
		{
			_status.Add(message + " " + string.Join(" ", substitutions));
		}


		/// <summary>Both databases as InstallDatabase installs them: primary, then log, each with the status queue.</summary>
		private void Install(SqlServer server)
		{
			var application = new SqlServerLogon(server.Name, Application, ApplicationPassword);
			new PrimaryDatabaseInstallProcess(server.Sa, application, "CydaNiaDB").Run(new MonitoredProcessStatusQueue(Status));
			new LogDatabaseInstallProcess(server.Sa, application, "CydaNiaLog").Run(new MonitoredProcessStatusQueue(Status));
		}

		[Fact]
		public void AFreshInstallCreatesBothDatabasesAtTheCurrentVersion()
		{
			using (var server = new SqlServer())
			{
				var check = new DatabaseCheckProcess(null, null);
				Assert.Equal(NonBrandedResources.NotInstalled, check.CheckDatabase(server.Sa, "CydaNiaDB"));

				Install(server);

				Assert.Equal("6.0.0.3000", check.CheckDatabase(server.Sa, "CydaNiaDB"));
				Assert.Equal("6.0.0.3000", check.CheckDatabase(server.Sa, "CydaNiaLog"));
				Assert.Contains(_status, s => s.StartsWith("PRIMARY_DATABASE_INSTALLED CydaNiaDB"));
				Assert.Contains(_status, s => s.StartsWith("StatusDatabaseInstallationComplete CydaNiaLog"));

				var application = new SqlServerLogon(server.Name, Application, ApplicationPassword);
				Assert.True(Convert.ToInt32(SqlServer.Query(application, "CydaNiaDB", "SELECT COUNT(*) FROM Policy")) > 100);
				Assert.Equal(21, Convert.ToInt32(SqlServer.Query(application, "CydaNiaDB", "SELECT COUNT(*) FROM Reports WHERE Active = 1")));
				Assert.Equal(Enum.GetValues(typeof(AuditMessage)).Length, Convert.ToInt32(SqlServer.Query(application, "CydaNiaLog", "SELECT COUNT(*) FROM MessageRecord")));
				Assert.Equal("Information", SqlServer.Query(application, "CydaNiaLog", "SELECT DisplayText FROM SeverityRecord WHERE SeverityID = '" + ((int)AuditSeverity.Information).ToString("000000") + "'"));
				Assert.Contains("EXEC [CydaNiaDB].dbo.sp_addrolemember N'db_ddladmin', N'policyapp'", server.Journal);
				Assert.DoesNotContain(" error: ", server.Journal);
			}
		}

		[Fact]
		public void AFailingStepReportsTheErrorAndDropsTheHalfMadeDatabase()
		{
			using (var server = new SqlServer())
			{
				var weak = new SqlServerLogon(server.Name, Application, "weak");

				var failure = Assert.Throws<SqlException>(() =>
					new PrimaryDatabaseInstallProcess(server.Sa, weak, "CydaNiaDB").Run(new MonitoredProcessStatusQueue(Status)));

				Assert.Equal(15116, failure.Number);
				Assert.Contains(_status, s => s.StartsWith("DATABASE_ERROR Password validation failed"));
				Assert.Equal(NonBrandedResources.NotInstalled, new DatabaseCheckProcess(null, null).CheckDatabase(server.Sa, "CydaNiaDB"));
			}
		}

		[Fact]
		public void TheCheckRefusesWhatTheCodeRefuses()
		{
			using (var server = new SqlServer())
			{
				var check = new DatabaseCheckProcess(null, null);
				Func<string, PSException> refusal = rows =>
				{
					SqlServer.Query(server.Sa, "master", "IF EXISTS (SELECT 1 FROM sysdatabases WHERE name = 'CydaNiaDB') DROP DATABASE CydaNiaDB");
					SqlServer.Query(server.Sa, "master", "CREATE DATABASE CydaNiaDB");
					SqlServer.Query(server.Sa, "CydaNiaDB", "CREATE TABLE DatabaseVersion (DatabaseVersion nvarchar(50), ModTimestamp datetime); " + rows);
					return Assert.Throws<PolicyServerException>(() => check.CheckDatabase(server.Sa, "CydaNiaDB")).PsException;
				};

				Assert.Equal(PSException.BadDatabaseVersion, refusal("INSERT INTO DatabaseVersion VALUES ('3.1.1.10025', '2012-01-01')"));
				Assert.Equal(PSException.BadDatabaseUpgrade, refusal("INSERT INTO DatabaseVersion VALUES ('5.0.0.3015', '2013-01-01'); INSERT INTO DatabaseVersion VALUES ('3.1.3.12906', '2014-01-01')"));
				Assert.Equal(PSException.BadDatabaseUpgrade, refusal("INSERT INTO DatabaseVersion VALUES ('7.0.0.1', '2015-01-01')"));

				SqlServer.Query(server.Sa, "master", "CREATE LOGIN plain WITH PASSWORD = 'Other#Pass1'");
				Assert.Equal(PSException.LackAdminPrivileges, Assert.Throws<PolicyServerException>(() =>
					check.CheckDatabase(new SqlServerLogon(server.Name, "plain", "Other#Pass1"), "CydaNiaDB")).PsException);
			}
		}

		[Fact]
		public void BackupWritesAFilePerDatabaseNamedWithItsSuffix()
		{
			using (var server = new SqlServer())
			{
				Install(server);

				foreach (string database in new[] { "CydaNiaDB", "CydaNiaLog" })
				{
					var backup = new DatabaseBackupProcess(server.Sa, database, "install.6.0.0.3000");
					backup.Run();
					Assert.Null(backup.LastException);
					Assert.True(File.Exists(Path.Combine(server.DataDirectory, database + ".install.6.0.0.3000.bak")));
				}
			}
		}
	}
}
