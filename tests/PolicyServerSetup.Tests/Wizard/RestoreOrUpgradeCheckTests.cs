using CydaNia.PolicyServer.Installation.InstallProcess;
using PolicyServerSetup.Tests.Database;
using Xunit;

namespace PolicyServerSetup.Tests.Wizard
{
	public class RestoreOrUpgradeCheckTests
	{
		[Fact]
		public void TheInstalledLogonsPassWithTheirVersionsAndOnlyAdministratorsMayBackUp()
		{
			using (var server = new SqlServer())
			{
				var application = InstalledDatabases.Seed(server);
				var byApplication = new DatabaseCheckProcessForRestoreOrUpgrade(application, application);
				var byAdministrator = new DatabaseCheckProcessForRestoreOrUpgrade(server.Sa, server.Sa);

				byApplication.Run();
				byAdministrator.Run();

				Assert.Null(byApplication.LastException);
				Assert.Equal(InstalledDatabases.Version, byApplication.PrimaryDatabaseInstalledVersionText);
				Assert.Equal(InstalledDatabases.Version, byApplication.LogDatabaseInstalledVersionText);
				Assert.False(byApplication.CanDoBackup);
				Assert.True(byAdministrator.CanDoBackup);
			}
		}
	}
}
