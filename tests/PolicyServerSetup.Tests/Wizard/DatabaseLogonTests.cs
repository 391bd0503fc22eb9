using System;
using System.Linq;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;
using CydaNia.Diagnostics;
using CydaNia.PolicyServer.Installation.Controls.Panels.Controllers;
using CydaNia.PolicyServer.Installation.InstallProcess;
using PolicyServerSetup.Tests.Database;
using Xunit;

namespace PolicyServerSetup.Tests.Wizard
{
	public class DatabaseLogonTests
	{
		private const string DotNet20Key = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727";

		private static void Logon(DatabaseAdminLogonPanel panel, string server, string login, string password)
		{
			panel.Servers[0].Text = server;
			panel.Logins[0].Text = login;
			panel.Passwords[0].Text = password;
			panel.ContinueButton.PerformClick();
		}

		[Fact]
		public void AnAdministratorLogonThatFailsItsCheckIsShownAndTheScreenStays()
		{
			using (var server = new SqlServer())
			using (var screens = new Screens())
			{
				SqlServer.Query(server.Sa, "master", "CREATE LOGIN reader WITH PASSWORD = N'Books#2026'");
				var controller = new DatabaseAdminLoginController(screens.Parent, "databaseAdminLogon");
				controller.Continue += (sender, args) => Assert.Fail("went on");
				controller.GoForward();
				var panel = (DatabaseAdminLogonPanel)screens.Shown();

				Logon(panel, server.Name, "sa", "");
				Logon(panel, server.Name, "sa", "wrong");
				Logon(panel, server.Name, "reader", "Books#2026");

				Assert.Equal(new[]
				{
					BrandedResources.PolicyServerError + ": " + NonBrandedResources.FillInEveryField,
					NonBrandedResources.DatabaseCheckFailed + ": " + new PolicyServerException(PSException.SA_LOGON_FAILED).Message,
					NonBrandedResources.DatabaseCheckFailed + ": " + new PolicyServerException(PSException.LackAdminPrivileges).Message
				}, screens.Messages);
				Assert.Same(panel, screens.Shown());
			}
		}

		[Fact]
		public void SqlExpressNeedsDotNet20AndAnSaPasswordThatMeetsThePasswordPolicy()
		{
			using (var screens = new Screens())
			{
				var controller = new DatabaseAdminLoginController(screens.Parent, "databaseAdminLogon");
				var continued = false;
				controller.Continue += (sender, args) => continued = true;
				controller.GoForward();
				var panel = (DatabaseAdminLogonPanel)screens.Shown();
				panel.SqlExpress.Checked = true;

				Logon(panel, "", "", "Strong#2026");
				using (new SeededKey(DotNet20Key, "Install", 1, "SP", 2))
				{
					Logon(panel, "", "", "short#1");
					Logon(panel, "", "", "lowercaseonly");
					Assert.False(continued);
					Logon(panel, "", "", "Strong#2026");
				}

				Assert.Equal(new[]
				{
					BrandedResources.PolicyServerError + ": " + new PolicyServerException(PSException.NO_NET2_FRAMEWORK_INSTALLED).Message,
					NonBrandedResources.DatabaseCheckFailed + ": " + NonBrandedResources.PasswordPolicyLength,
					NonBrandedResources.DatabaseCheckFailed + ": " + NonBrandedResources.PasswordPolicyCharacters
				}, screens.Messages);
				Assert.True(continued);
				Assert.Equal(@"localhost\SQLEXPRESS", controller.DbAdminLogon.Server);
				Assert.Equal("sa", controller.LogAdminLogon.UserName);
				Assert.Equal(NonBrandedResources.NotInstalled, controller.DbInstalledVersionText);
			}
		}
	}
}
