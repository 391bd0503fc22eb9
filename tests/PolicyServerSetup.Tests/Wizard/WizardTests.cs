/*
 * Drives the install wizard through its screens as a user would: it clicks buttons, checks which
 * panel is visible next and compares the message-box texts that Screens collected. Registry keys,
 * a SQL server and an LDAP directory are seeded around each test to steer the wizard. Wizard()
 * must run first, because it sets _controller, and the tests read the values the screens handed
 * over through that controller's install process.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Configuration.Installation.Panels;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.License;
using CydaNia.Data.ClientTypes;
using CydaNia.Diagnostics;
using CydaNia.PolicyServer.Installation.Controls.Panels.Controllers;
using CydaNia.PolicyServer.Installation.InstallProcess;
using Microsoft.Win32;
using PolicyServerSetup.Tests.Database;
using PolicyServerSetup.Tests.Setup;
using Xunit;

namespace PolicyServerSetup.Tests.Wizard
{
	/// <summary>
	/// The wizard as Main opens it: the main window with the install controller's screens, used as a user would.
	/// </summary>
	public class WizardTests
	{
		/// <summary>
		/// InstalledProduct seeds this uninstall key so that the product counts as already
		/// installed, which sends the wizard down its upgrade paths.
		/// </summary>
		private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{5E1F0C2A-6D3B-4C1E-9A7F-2B8C4D6E0F13}";
		/// <summary>
		/// Without this key the SQL Express choice is refused with NO_NET2_FRAMEWORK_INSTALLED.
		/// Seeding Install = 1 and SP = 2 lets the check pass.
		/// </summary>
		private const string DotNet20Key = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727";

		/// <summary>
		/// Set by each call to Wizard(). It gives access to the install process that the screens
		/// fill in.
		/// </summary>
		private PolicyServerInstallController _controller;

		private Screens Wizard()
		{
			_controller = new PolicyServerInstallController(AppDomain.CurrentDomain.BaseDirectory);
			return new Screens(new InstallerForm(_controller));
		}

		/// <summary>
		/// Only the InstallerForm's Screens container is searched. IsType fails when the visible
		/// screen is another panel type.
		/// </summary>
		private static T Shown<T>(Screens wizard) where T : Control
		{
			return Assert.IsType<T>(wizard.Shown(((InstallerForm)wizard.Window).Screens.Controls));
		}

		/// <summary>
		/// PerformClick runs the handler synchronously, and any message box it shows is answered
		/// during that call. The visible screen is checked afterwards. Passing the same panel type
		/// that was clicked asserts that the wizard refused to go on.
		/// </summary>
		private static T Next<T>(Screens wizard, BasePanel panel, Button button = null) where T : Control
		{
			(button ?? panel.ContinueButton).PerformClick();
			return Shown<T>(wizard);
		}

		/// <summary>
		/// Continue on the legal notice accepts it and leads to the product screen.
		/// </summary>
		private static ProductPanel ProductScreen(Screens wizard)
		{
			return Next<ProductPanel>(wizard, Shown<LegalNoticePanel>(wizard));
		}

		/// <summary>
		/// Servers, Logins and Passwords are parallel lists. The group index picks the same row in
		/// all three, for example 0 for the first logon and 1 for the second.
		/// </summary>
		private static void Fill(SqlLogonPanel panel, int group, string server, string login, string password)
		{
			panel.Servers[group].Text = server;
			panel.Logins[group].Text = login;
			panel.Passwords[group].Text = password;
		}

		/// <summary>Product, trial licence and enterprise administrator of a new install, up to the service logon.</summary>
		private static ServiceLogonPanel NewInstallToServiceLogon(Screens wizard)
		{
			// With nothing installed, Install leads to the new-install licence screen. Its default
			// choice goes on with the trial licence.
			var product = ProductScreen(wizard);
			var license = Next<LicenseManagementNewInstallPanel>(wizard, product, product.InstallButton);
			var admin = Next<CreateEnterpriseAdminPanel>(wizard, license);
			admin.Enterprise.Text = "Contoso";
			admin.Administrator.Text = "root";
			// Password and confirmation must match, or the admin screen stays with
			// PasswordsDoNotMatch.
			admin.Password.Text = admin.Confirmation.Text = "Admin#2026";
			return Next<ServiceLogonPanel>(wizard, admin);
		}

		/// <summary>An installed Policy Server at InstalledDatabases.Version, as the registry lists it.</summary>
		private static IDisposable InstalledProduct()
		{
			// The product screen shows this DisplayVersion as the installed version.
			// InstalledDatabases.Seed creates databases at the same version for the upgrade test.
			return new SeededKey(UninstallKey, "DisplayName", "PolicyServer Windows Service", "Publisher", BrandedResources.CompanyName,
				"DisplayVersion", InstalledDatabases.Version);
		}

		/// <summary>Waits, answering message boxes, until the condition holds.</summary>
		private static void WaitFor(Func<bool> condition)
		{
			// Allows up to 60 seconds. DoEvents pumps messages so the Screens timer can answer
			// boxes and background status updates can reach the form. The final assertion fails if
			// the condition is still false at the deadline.
			var until = DateTime.Now.AddSeconds(60);
			while (!condition() && DateTime.Now < until)
			{
				Application.DoEvents();
			}
			Assert.True(condition());
		}

		[Fact]
		public void TheLegalNoticeGoesOnWhenAcceptedAndClosesSetupWhenDeclined()
		{
			using (var wizard = Wizard())
			{
				Assert.Equal(NonBrandedResources.EndUserLicenseAgreement, Shown<LegalNoticePanel>(wizard).Notice.Text);
				ProductScreen(wizard);
			}
			using (var wizard = Wizard())
			{
				Shown<LegalNoticePanel>(wizard).ExitButton.PerformClick();
				// Exit on the legal notice disposes the main window, which ends setup.
				Assert.True(wizard.Window.IsDisposed);
			}
		}

		[Fact]
		public void TheProductScreenShowsTheVersionsAndLeadsToUninstallLicenseUpgradeOrExit()
		{
			using (InstalledProduct())
			using (var wizard = Wizard())
			{
				var product = ProductScreen(wizard);
				Assert.Equal("PolicyServer Services", product.Product.Text);
				Assert.Equal(string.Format(NonBrandedResources.LabelEmbeddedVersion, "6.0.0.3000"), product.EmbeddedVersion.Text);
				Assert.Equal(string.Format(NonBrandedResources.LabelInstalledVersion, InstalledDatabases.Version), product.InstalledVersion.Text);

				// With a product installed, the licence button leads to the renew screen, which
				// names the current licence.
				var license = Next<LicenseManagementRenewPanel>(wizard, product, product.LicenseButton);
				Assert.Equal(string.Format(NonBrandedResources.LabelCurrentLicense, "PolicyServer License"), license.Current.Text);
				// Continuing without an activation code keeps the renew screen and shows
				// RenewActivationCodeRequired.
				Next<LicenseManagementRenewPanel>(wizard, license);
				Assert.Equal(new[] { BrandedResources.PolicyServerError + ": " + NonBrandedResources.RenewActivationCodeRequired }, wizard.Messages);
				Next<ProductPanel>(wizard, license, license.BackButton);
				// For an installed product, Install skips the licence and administrator screens
				// and starts at the service logon. Exit there does not close the window, because
				// the product screen's uninstall button is clicked next.
				Next<ServiceLogonPanel>(wizard, product, product.InstallButton).ExitButton.PerformClick();
				// Uninstall runs in the background from the status screen. Back is hidden, and
				// Continue is enabled only when the process has finished.
				var status = Next<ProcessStatusPanel>(wizard, product, product.UninstallButton);
				Assert.False(status.BackButton.Visible);
				WaitFor(() => status.ContinueButton.Enabled);
				// Continue from the finished status screen returns to the product screen, and Exit
				// there closes setup.
				Next<ProductPanel>(wizard, status).ExitButton.PerformClick();
				Assert.True(wizard.Window.IsDisposed);
			}
		}

		[Fact]
		public void ANewInstallGoesOnWithTheTrialLicenseAndReportsAMissingOrRefusedActivationCode()
		{
			using (var wizard = Wizard())
			{
				var product = ProductScreen(wizard);
				var license = Next<LicenseManagementNewInstallPanel>(wizard, product, product.InstallButton);
				// Choosing an activation code and continuing with the box empty keeps the licence
				// screen and shows ActivationCodeRequired. The made-up code then shows
				// ActivationCodeNotValid.
				license.Code.Checked = true;
				Next<LicenseManagementNewInstallPanel>(wizard, license);
				license.ActivationCode.Text = "ABCD-EFGH-IJKL";
				Next<LicenseManagementNewInstallPanel>(wizard, license);
				// Switching to the trial licence lets the wizard go on without a code.
				license.Trial.Checked = true;
				Next<CreateEnterpriseAdminPanel>(wizard, license);

				Assert.Equal(new[] { NonBrandedResources.ActivationCodeRequired, NonBrandedResources.ActivationCodeNotValid }
					.Select(text => BrandedResources.PolicyServerError + ": " + text), wizard.Messages);
			}
		}

		[Fact]
		public void TheEnterpriseAdministratorIsCheckedAndReachesTheInstallProcessWithTheTrialLicense()
		{
			using (var wizard = Wizard())
			{
				var product = ProductScreen(wizard);
				// The licence screen's default choice is continued unchanged, so the trial licence
				// is kept.
				var admin = Next<CreateEnterpriseAdminPanel>(wizard, Next<LicenseManagementNewInstallPanel>(wizard, product, product.InstallButton));
				// Continuing with every field empty keeps the screen and shows FillInEveryField.
				Next<CreateEnterpriseAdminPanel>(wizard, admin);
				admin.Enterprise.Text = "Contoso";
				admin.Administrator.Text = "root";
				admin.Password.Text = "Admin#2026";
				// The confirmation differs from the password by one character, which gives
				// PasswordsDoNotMatch.
				admin.Confirmation.Text = "Admin#2025";
				Next<CreateEnterpriseAdminPanel>(wizard, admin);
				admin.Confirmation.Text = "Admin#2026";
				Next<ServiceLogonPanel>(wizard, admin);

				Assert.Equal(new[] { NonBrandedResources.FillInEveryField, NonBrandedResources.PasswordsDoNotMatch }
					.Select(text => BrandedResources.PolicyServerError + ": " + text), wizard.Messages);
				// Takes the control just before the confirmation box in child order as its label.
				// Its Top must fall within the box's vertical extent, so both sit on one row.
				var label = admin.Fields.Controls[admin.Fields.Controls.GetChildIndex(admin.Confirmation) - 1];
				Assert.InRange(label.Top, admin.Confirmation.Top, admin.Confirmation.Bottom);
				var credentials = _controller.PolicyServerProduct.InstallProcess.EnterpriseCredentials;
				// The administrator entries and the trial licence's activation code are handed
				// over to the install process together.
				Assert.Equal(new[] { "Contoso", "root", "Admin#2026", PrLicenseAnalyzer.TrialLicenseInfo.AC },
					new[] { credentials.EnterpriseName, credentials.AdministratorName, credentials.Password, credentials.ActivationCode });
			}
		}

		[Fact]
		public void TheServiceRunsAsLocalSystemOrAsADomainAccountTheDirectoryAccepts()
		{
			using (var directory = new LdapDirectory())
			using (var wizard = Wizard())
			{
				var logon = NewInstallToServiceLogon(wizard);
				logon.DomainAccount.Checked = true;
				logon.Domain.Text = directory.Host;
				logon.UserName.Text = LdapDirectory.Account;
				logon.Password.Text = "Wrong#Pass1";
				// A wrong domain password keeps the service logon screen. The box caption is
				// ServiceLogonCheckFailed, and its text is the DOMAIN_USER_VALIDATION message.
				Next<ServiceLogonPanel>(wizard, logon);
				Assert.Equal(new[] { NonBrandedResources.ServiceLogonCheckFailed + ": " + new PolicyServerException(PSException.DOMAIN_USER_VALIDATION).Message }, wizard.Messages);

				logon.Password.Text = LdapDirectory.Password;
				// The directory accepts the account's real password, so the wizard moves to the
				// database administrator screen and keeps the domain.
				Next<DatabaseAdminLogonPanel>(wizard, logon);
				Assert.Equal(directory.Host, _controller.PolicyServerProduct.InstallProcess.ServiceLogon.Domain);

				// The database administrator screen is looked up twice: once as the required panel
				// argument and once to reach its Back button.
				Next<ServiceLogonPanel>(wizard, Shown<DatabaseAdminLogonPanel>(wizard), Shown<DatabaseAdminLogonPanel>(wizard).BackButton);
				// Local System needs no domain check, so Continue passes and the logon type
				// becomes System.
				logon.LocalSystem.Checked = true;
				Next<DatabaseAdminLogonPanel>(wizard, logon);
				Assert.Equal(WindowsLogonType.System, _controller.PolicyServerProduct.InstallProcess.ServiceLogon.Type);
			}
		}

		[Fact]
		public void TheDatabaseAdministratorIsCheckedOnTheServerAndADifferentLogServerHasItsOwnLogon()
		{
			using (var server = new SqlServer())
			using (var wizard = Wizard())
			{
				var admin = Next<DatabaseAdminLogonPanel>(wizard, NewInstallToServiceLogon(wizard));
				Fill(admin, 0, server.Name, "sa", "wrong");
				// A wrong sa password keeps the screen and shows SA_LOGON_FAILED under the
				// DatabaseCheckFailed caption.
				Next<DatabaseAdminLogonPanel>(wizard, admin);
				admin.Passwords[0].Text = SqlServer.SaPassword;
				// With a different log server, Continue opens an extra SqlLogonPanel named
				// LogDatabaseLogon for that server's administrator before the application login
				// screen.
				admin.DifferentLogServer.Checked = true;
				var log = Next<SqlLogonPanel>(wizard, admin);
				Fill(log, 0, server.Name, "sa", SqlServer.SaPassword);
				Next<CreateDatabaseLogonPanel>(wizard, log);

				Assert.Equal(new[] { NonBrandedResources.DatabaseCheckFailed + ": " + new PolicyServerException(PSException.SA_LOGON_FAILED).Message }, wizard.Messages);
				Assert.Equal(server.Name, _controller.PolicyServerProduct.InstallProcess.LogDatabaseAdminLogon.Server);
				Assert.Equal("LogDatabaseLogon", log.Name);
			}
		}

		[Fact]
		public void TheApplicationLoginIsCheckedAgainstThePasswordPolicyOfSqlExpressAndReachesTheInstallProcess()
		{
			using (var wizard = Wizard())
			{
				var admin = Next<DatabaseAdminLogonPanel>(wizard, NewInstallToServiceLogon(wizard));
				admin.SqlExpress.Checked = true;
				// Continuing here without the .NET 2.0 key gives NO_NET2_FRAMEWORK_INSTALLED. With
				// the key seeded, the same short password then gives PasswordPolicyLength.
				admin.Passwords[0].Text = "short#1";
				Next<DatabaseAdminLogonPanel>(wizard, admin);
				CreateDatabaseLogonPanel login;
				using (new SeededKey(DotNet20Key, "Install", 1, "SP", 2))
				{
					Next<DatabaseAdminLogonPanel>(wizard, admin);
					admin.Passwords[0].Text = "Sa#Strong2026";
					// The strong administrator password passes while the key is still seeded. The
					// key is removed once the screen has changed.
					login = Next<CreateDatabaseLogonPanel>(wizard, admin);
				}
				// An application login equal to the administrator's name is refused with
				// LoginMustDifferFromAdministrator.
				login.Login.Text = "sa";
				login.PasswordBox.Text = login.Confirmation.Text = "App#Pass2026";
				Next<CreateDatabaseLogonPanel>(wizard, login);
				login.Login.Text = "policyapp";
				login.PasswordBox.Text = login.Confirmation.Text = "weakpass";
				// the application password is only warned about
				var tmee = Next<TmeeServicePanel>(wizard, login);

				// The last box is captioned AnError rather than PolicyServerError. It is the
				// warning about the weak application password, which still lets the wizard go on.
				Assert.Equal(new[]
				{
					BrandedResources.PolicyServerError + ": " + new PolicyServerException(PSException.NO_NET2_FRAMEWORK_INSTALLED).Message,
					NonBrandedResources.DatabaseCheckFailed + ": " + NonBrandedResources.PasswordPolicyLength,
					BrandedResources.PolicyServerError + ": " + NonBrandedResources.LoginMustDifferFromAdministrator,
					NonBrandedResources.AnError + ": " + NonBrandedResources.PasswordPolicyCharacters
				}, wizard.Messages);
				var install = _controller.PolicyServerProduct.InstallProcess;
				Assert.True(install.RequireInstallSqlExpress);
				// With SQL Express chosen, the server becomes localhost\SQLEXPRESS. The log
				// database logon takes the same application password as the primary one.
				Assert.Equal(new[] { @"localhost\SQLEXPRESS", "policyapp", "weakpass", "sa" },
					new[] { install.PrimaryDatabaseLogon.Server, install.PrimaryDatabaseLogon.UserName, install.LogDatabaseLogon.Password, install.PrimaryDatabaseAdminLogon.UserName });
				// A new TMEE service screen starts with port 8080.
				Assert.Equal("8080", tmee.Port.Text);
			}

			// the screen made without the install controller checks its own entries
			using (var alone = new Screens())
			{
				// The controller builds its screen inside the bare window's controls. GoForward
				// shows it, and a valid login raises Continue without an install controller to
				// take the values.
				var controller = new CreateDatabaseController(alone.Parent, "createDatabase");
				var continued = false;
				controller.Continue += (sender, args) => continued = true;
				controller.GoForward();
				var login = Assert.IsType<CreateDatabaseLogonPanel>(alone.Shown());
				login.Login.Text = "policyapp";
				login.PasswordBox.Text = login.Confirmation.Text = "App#Pass2026";
				login.ContinueButton.PerformClick();
				Assert.True(continued);
			}
		}

		[Fact]
		public void AnUpgradeAsksForTheAdministratorsOffersABackupAndTakesTheApplicationLogons()
		{
			using (var server = new SqlServer())
			using (InstalledProduct())
			using (var wizard = Wizard())
			{
				// Creates the installed databases on the server at the installed product's
				// version, so that the wizard finds something to upgrade.
				InstalledDatabases.Seed(server);
				var product = ProductScreen(wizard);
				// On the upgrade path the service logon is continued unchanged, which leads to the
				// two-row administrator screen named restoreUpgradeDatabaseAdminLogon.
				var admins = Next<SqlLogonPanel>(wizard, Next<ServiceLogonPanel>(wizard, product, product.InstallButton));
				Assert.Equal("restoreUpgradeDatabaseAdminLogon", admins.Name);
				Fill(admins, 0, server.Name, "policyapp", "App#Pass2026");
				Fill(admins, 1, server.Name, "sa", SqlServer.SaPassword);
				// The application login in row 0 lacks administrator rights, so the screen stays
				// with LackAdminPrivileges.
				Next<SqlLogonPanel>(wizard, admins);
				Fill(admins, 0, server.Name, "sa", SqlServer.SaPassword);
				// Queued only after the error box has been answered with OK, so that Yes answers
				// the backup question. The server journal then records a backup of both databases.
				wizard.Answers.Enqueue(DialogResult.Yes);
				var logons = Next<SqlLogonPanel>(wizard, admins);
				Assert.Equal("databaseLogon", logons.Name);
				// The application logon screen carries the server over into its second row.
				Assert.Equal(server.Name, logons.Servers[1].Text);
				Fill(logons, 0, server.Name, "policyapp", "App#Pass2026");
				Fill(logons, 1, server.Name, "policyapp", "App#Pass2026");
				var tmee = Next<TmeeServicePanel>(wizard, logons);
				Assert.Equal("RestoreTmeeService", tmee.Name);
				tmee.Port.Text = "8443";
				// Only the throw is required here. The port and logons taken before the click are
				// checked below.
				Assert.ThrowsAny<Exception>(() => tmee.ContinueButton.PerformClick());

				Assert.Contains(NonBrandedResources.DatabaseCheckFailed + ": " + new PolicyServerException(PSException.LackAdminPrivileges).Message, wizard.Messages);
				Assert.Contains(BrandedResources.PolicyServerQuestion + ": " + string.Format(NonBrandedResources.DoYouWishToBackupBeforePerformingDbOperatiosn, "CydaNiaDB", "CydaNiaLog"), wizard.Messages);
				Assert.Contains("BACKUP DATABASE CydaNiaDB", server.Journal);
				Assert.Contains("BACKUP DATABASE CydaNiaLog", server.Journal);
				var install = _controller.PolicyServerProduct.InstallProcess;
				Assert.Equal("policyapp", install.PrimaryDatabaseLogon.UserName);
				Assert.Equal("sa", install.PrimaryDatabaseAdminLogon.UserName);
				Assert.Equal(8443, install.TmeeServicePort);
				Assert.False(install.RequireInstallCertificate);

				// the installed databases are upgraded with the application login that they already have
				install.InstallDatabase();
				var check = new DatabaseCheckProcess(null, null);
				Assert.Equal("6.0.0.3000", check.CheckDatabase(server.Sa, "CydaNiaDB"));
				Assert.Equal("6.0.0.3000", check.CheckDatabase(server.Sa, "CydaNiaLog"));
			}
		}

		[Fact]
		public void ANewTmeeServiceGetsItsPortAndCertificateAndTheWebSitesAreListedFromIis()
		{
			// GetTempFileName creates an empty file, so the certificate path exists. It is deleted
			// after the wizard closes.
			var certificate = Path.GetTempFileName();
			using (var server = new SqlServer())
			using (var wizard = Wizard())
			{
				var admin = Next<DatabaseAdminLogonPanel>(wizard, NewInstallToServiceLogon(wizard));
				Fill(admin, 0, server.Name, "sa", SqlServer.SaPassword);
				var login = Next<CreateDatabaseLogonPanel>(wizard, admin);
				login.Login.Text = "policyapp";
				login.PasswordBox.Text = login.Confirmation.Text = "App#Pass2026";
				var tmee = Next<TmeeServicePanel>(wizard, login);
				// 70000 is above the highest TCP port, 65535, so the screen stays with
				// PortNotValid.
				tmee.Port.Text = "70000";
				Next<TmeeServicePanel>(wizard, tmee);
				tmee.Port.Text = "8443";
				// A valid port with no certificate path gives CertificateNotFound.
				Next<TmeeServicePanel>(wizard, tmee);
				tmee.CertificatePath.Text = certificate;
				tmee.CertificatePassword.Text = "Cert#1";

				// With a certificate file and password filled in, the click must throw a
				// UriFormatException, and the values taken before it are still checked.
				Assert.IsType<UriFormatException>(Record.Exception(() => tmee.ContinueButton.PerformClick()));

				Assert.Equal(new[] { NonBrandedResources.PortNotValid, NonBrandedResources.CertificateNotFound }
					.Select(text => BrandedResources.PolicyServerError + ": " + text), wizard.Messages);

				var install = _controller.PolicyServerProduct.InstallProcess;
				Assert.Equal(new object[] { 8443, true, certificate, "Cert#1" },
					new object[] { install.TmeeServicePort, install.RequireInstallCertificate, install.CertificatePath, install.CertificatePassword });
			}
			File.Delete(certificate);
		}

		[Fact]
		public void TheStatusScreenRunsTheInstallProcessAndShowsItsStatusLinesAndItsFailure()
		{
			using (var wizard = Wizard())
			{
				ProductScreen(wizard);
				// Hands the install process straight to the status controller, skipping the
				// screens in between. GoForward shows the status screen and starts the run.
				_controller.InstallStatusController.Process = _controller.PolicyServerProduct.InstallProcess;
				_controller.InstallStatusController.GoForward();
				var status = Shown<ProcessStatusPanel>(wizard);
				// The window's control box is hidden while the process runs and comes back once
				// Continue leads to the product screen.
				Assert.False(wizard.Window.ControlBox);

				WaitFor(() => status.ContinueButton.Enabled);

				Assert.NotEmpty(status.StatusLines.Items);
				// The run is expected to end with a failure text on the status screen as well as
				// its status lines.
				Assert.NotEqual("", status.Failure.Text);
				Next<ProductPanel>(wizard, status);
				Assert.True(wizard.Window.ControlBox);
			}
		}
	}
}
