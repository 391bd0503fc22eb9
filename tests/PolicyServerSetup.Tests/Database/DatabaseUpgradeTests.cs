/*
 * Tests that seed both databases from a script at an older version, run the upgrade the way the
 * install does, and then check the results. They check which versions the steps announced, the
 * final version of both databases, and data that the steps change. Upgrade records every status
 * message together with its substitution values. Steps keeps the Version values of every message
 * except DATABASE_UPGRADED, so its string lists, in order, the steps that ran. A failing step must
 * stop the chain, leave the version at the installed one and undo its own changes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.DataProcessor.Policy;
using CydaNia.Diagnostics;
using CydaNia.PolicyServer.Installation.InstallProcess;
using Xunit;

namespace PolicyServerSetup.Tests.Database
{
	public class DatabaseUpgradeTests
	{
		private readonly List<object[]> _status = new List<object[]>();

		/// <summary>The upgrade as the install runs it: PrimaryDatabaseUpdateProcess with the status queue.</summary>
		private void Upgrade(SqlServer server, string installedVersion)
		{
			// All four logon arguments are the sa logon, and the last argument is passed as null.
			new PrimaryDatabaseUpdateProcess(server.Sa, server.Sa, "CydaNiaDB", server.Sa, server.Sa, "CydaNiaLog", installedVersion, null)
				.Run(new MonitoredProcessStatusQueue((message, values) => _status.Add(new object[] { message }.Concat(values).ToArray())));
		}

		/// <summary>The versions that the steps announced, in order.</summary>
		private string Steps()
		{
			// For example, two step messages carrying Version 5.0.0.5000 and Version 5.0.0.6001
			// give "5.0.0.5000 5.0.0.6001". Only substitution values of type Version are counted.
			return string.Join(" ", _status.Where(s => !s[0].Equals(TraceMessage.DATABASE_UPGRADED)).SelectMany(s => s.OfType<Version>()));
		}

		/// <summary>
		/// Eight steps run from 5.0.0.3015 and thirteen from 3.1.3.12906. changedValue is the
		/// COUNT(*) that changedRow is expected to return.
		/// </summary>
		[Theory]
		[InlineData("From_5_0_0_3015.sql", "5.0.0.3015", "5.0.0.5000 5.0.0.6001 6.0.0.1000 6.0.0.1078 6.0.0.1100 6.0.0.1160 6.0.0.2000 6.0.0.3000",
			"SELECT COUNT(*) FROM GroupPolicy WHERE PolicyIndex = 268 AND PolicyValue = 'True'", 2)]
		[InlineData("From_3_1_3_12906.sql", "3.1.3.12906", "5.0.0.1098 5.0.0.1186 5.0.0.1271 5.0.0.1286 5.0.0.3015 5.0.0.5000 5.0.0.6001 6.0.0.1000 6.0.0.1078 6.0.0.1100 6.0.0.1160 6.0.0.2000 6.0.0.3000",
			"SELECT COUNT(*) FROM CydaNiaUser WHERE AllowInstallToEnterprise = 1", 2)]
		public void AnInstalledVersionIsUpgradedStepByStepToTheCurrentOne(string script, string installedVersion, string steps, string changedRow, object changedValue)
		{
			using (var server = new SqlServer())
			{
				InstalledDatabases.Seed(server, script);

				Upgrade(server, installedVersion);

				Assert.Equal(steps, Steps());
				var check = new DatabaseCheckProcess(null, null);
				// Both databases must report the same final version.
				Assert.Equal("6.0.0.3000", check.CheckDatabase(server.Sa, "CydaNiaDB"));
				Assert.Equal("6.0.0.3000", check.CheckDatabase(server.Sa, "CydaNiaLog"));
				Assert.Equal(changedValue, SqlServer.Query(server.Sa, "CydaNiaDB", changedRow));
				// each group application once, with the settings of the group's own enterprise
				Assert.Equal(SqlServer.Query(server.Sa, "CydaNiaDB", "SELECT COUNT(*) FROM GroupApplication"),
					SqlServer.Query(server.Sa, "CydaNiaDB", "SELECT COUNT(*) FROM GroupEnterpriseApplicationsView"));
				// the reports: the old ones disabled, the known ones added and given to the enterprise
				Assert.Equal(21, SqlServer.Query(server.Sa, "CydaNiaDB", "SELECT COUNT(*) FROM EnterpriseReport r JOIN Reports k ON k.ReportIndex = r.ReportIndex WHERE k.Active = 1 AND r.EnterpriseIndex = 1"));
				Assert.Equal(1, SqlServer.Query(server.Sa, "CydaNiaDB", "SELECT COUNT(*) FROM Reports WHERE Active = 0"));
				// The server's journal must contain no ' error: ' text, so errors that never
				// surfaced as exceptions still fail the test.
				Assert.DoesNotContain(" error: ", server.Journal);
			}
		}

		[Fact]
		public void AStepRewritesPolicyValuesWithTheirHmac()
		{
			using (var server = new SqlServer())
			{
				InstalledDatabases.Seed(server, "From_6_0_0_1078.sql");

				Upgrade(server, "6.0.0.1078");

				// Four steps run from 6.0.0.1078.
				Assert.Equal("6.0.0.1100 6.0.0.1160 6.0.0.2000 6.0.0.3000", Steps());
				Assert.Equal("114", SqlServer.Query(server.Sa, "CydaNiaDB", "SELECT PolicyDefaultValue FROM Policy WHERE PolicyIndex = 301"));
				var primary = new SQLDatabase("CydaNiaDB", "sa", SqlServer.SaPassword, server.Name, false);
				primary.ConnectToDatabase();
				var row = primary.SelectQuery("SELECT PolicyValue, PolicyValueHmac FROM GroupPolicy WHERE PolicyIndex = 297").Tables[0].Rows[0];
				Assert.Equal("False", row["PolicyValue"]);
				// The stored HMAC must equal the one PolicyIntegrityDataProcessor computes on the
				// same connection from the value, policy index 297 and 1.
				Assert.Equal(new PolicyIntegrityDataProcessor(primary).GetPolicyValueHmac("False", 297, 1), row["PolicyValueHmac"]);
				// Policies 298 to 300 are gone after the upgrade.
				Assert.Equal(0, primary.SelectValue<int>("SELECT COUNT(*) FROM Policy WHERE PolicyIndex IN (298, 299, 300)"));
				Assert.Contains("<PolicyValueEnum>WEBAUTHN</PolicyValueEnum>", primary.SelectValue<string>("SELECT PolicyRange FROM GroupPolicy WHERE PolicyIndex = 296"));
				primary.DisconnectFromDatabase();
				// The log database gets no RepairedRecord rows from the rewrite.
				Assert.Equal(0, SqlServer.Query(server.Sa, "CydaNiaLog", "SELECT COUNT(*) FROM RepairedRecord"));
			}
		}

		/// <summary>
		/// Each case drops an object that a step needs. steps then lists only the first step, which
		/// is the one expected to fail.
		/// </summary>
		[Theory]
		[InlineData("From_6_0_0_1078.sql", "6.0.0.1078", "DROP TABLE GroupPolicy", "GroupPolicy", "6.0.0.1100")]
		[InlineData("From_3_1_3_12906.sql", "3.1.3.12906", "DROP VIEW GroupEnterpriseApplicationsView", "GroupEnterpriseApplicationsView", "5.0.0.1098")]
		public void AFailingStepStopsTheUpgradeAndRollsBack(string script, string installedVersion, string breaking, string missing, string steps)
		{
			using (var server = new SqlServer())
			{
				InstalledDatabases.Seed(server, script);
				SqlServer.Query(server.Sa, "CydaNiaDB", breaking);

				var failure = Assert.Throws<SqlException>(() => Upgrade(server, installedVersion));

				// The SqlException's message names the dropped object.
				Assert.Contains(missing, failure.Message);
				Assert.Equal(steps, Steps());
				// The version stays at the installed one and policy 295 keeps its seeded range, so
				// the failed step's changes were rolled back.
				Assert.Equal(installedVersion, new DatabaseCheckProcess(null, null).CheckDatabase(server.Sa, "CydaNiaDB"));
				Assert.Equal("old preboot range", SqlServer.Query(server.Sa, "CydaNiaDB", "SELECT PolicyRange FROM Policy WHERE PolicyIndex = 295"));
			}
		}
	}
}
