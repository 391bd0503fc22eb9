/*
 * Drives single steps of PolicyServerInstallProcess against a fresh SqlServer, the StandIns
 * journal and openssl, without running the whole console install. Prepare builds the process as
 * the console path does: it parses the arguments, gives primary and log databases the same logons,
 * and picks each database's install process from DatabaseCheckProcess.CheckDatabase. What Prepare
 * returns therefore depends on whether the databases already exist. Tests call the steps in the
 * order they need them: database before enterprise, enterprise before certificate. The firewall
 * test reaches private steps by reflection through Step.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CydaNia.Configuration.Installation;
using CydaNia.Configuration.Installation.Installers;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.License;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Audit;
using CydaNia.PolicyServer.Installation.InstallProcess;
using CydaNia.PS.InstallProcess;
using PolicyServerSetup.Tests.Database;
using Xunit;

namespace PolicyServerSetup.Tests.Setup
{
	/// <summary>
	/// Steps of PolicyServerInstallProcess.OnProcessRun that need no Windows host, run one by one on a process set
	/// up as the console install sets it up.
	/// </summary>
	public class InstallStepTests
	{
		/// <summary>
		/// The rule name used by both firewall steps; the expected netsh lines are built from it.
		/// </summary>
		private const string TmeeRule = "AlmeZo PolicyServer TMEEService";

		/// <summary>The install process with the logins and database steps of the command line given.</summary>
		private static PolicyServerInstallProcess Prepare(SqlServer server, params string[] args)
		{
			// Supplies the PolicyServerInstallProcess and is also passed to GetDbInstallProcess
			// for both databases.
			var console = new ConsoleInstallProcess();
			var parameters = InstallParameterHelper.GetInstallParameterDictionary(args);
			PolicyServerInstallProcess process = console.PolicyServerProduct.InstallProcess;
			// Primary and log databases share one application logon and one admin logon, so both
			// live on the same server.
			process.PrimaryDatabaseLogon = process.LogDatabaseLogon = InstallParameterHelper.GetPrimaryApplicationDatabaseLogin(parameters);
			process.PrimaryDatabaseAdminLogon = process.LogDatabaseAdminLogon = InstallParameterHelper.GetPrimaryAdminDatabaseLogin(parameters);
			process.EnterpriseCredentials = InstallParameterHelper.GetEnterpriseCredentials(parameters);

			var check = new DatabaseCheckProcess(process.PrimaryDatabaseLogon, process.LogDatabaseLogon);
			// What CheckDatabase reports decides the install process DatabaseProduct returns. The
			// tests show a PrimaryDatabaseInstallProcess on an empty server and a
			// PrimaryDatabaseUpdateProcess after an install. For the log database it is null once
			// that database is installed.
			process.PrimaryDbInstallProcess = new DatabaseProduct("CydaNiaDB", process.PrimaryDatabaseAdminLogon, check.CheckDatabase(process.PrimaryDatabaseAdminLogon, "CydaNiaDB"))
				.GetDbInstallProcess(process.PrimaryDatabaseLogon, process.LogDatabaseAdminLogon, process.LogDatabaseLogon, console);
			process.LogDbInstallProcess = new DatabaseProduct("CydaNiaLog", process.LogDatabaseAdminLogon, check.CheckDatabase(process.LogDatabaseAdminLogon, "CydaNiaLog"))
				.GetDbInstallProcess(process.LogDatabaseLogon, process.LogDatabaseAdminLogon, process.LogDatabaseLogon, console);
			return process;
		}

		private static string[] Args(SqlServer server, params string[] more)
		{
			// The first element is the command verb; the remaining name=value pairs carry the
			// server, the sa password and the application password.
			var args = new[] { "install", "PrimaryDbServerName=" + server.Name, "PrimaryDbAdminPassword=" + SqlServer.SaPassword, "PrimaryDbApplicationPassword=App#Pass2026" };
			return args.Concat(more).ToArray();
		}


		[Fact]
		public void InstallDatabaseInstallsBothDatabasesThenUpgradesTheInstalledOnes()
		{
			using (var server = new SqlServer())
			{
				PolicyServerInstallProcess fresh = Prepare(server, Args(server));
				Assert.IsType<PrimaryDatabaseInstallProcess>(fresh.PrimaryDbInstallProcess);
				// On the empty server this creates both databases and fills them.
				fresh.InstallDatabase();
				// After the install, the check reports 6.0.0.3000 for the database. Null logons
				// are enough here because the admin logon is passed to CheckDatabase directly.
				Assert.Equal("6.0.0.3000", new DatabaseCheckProcess(null, null).CheckDatabase(server.Sa, "CydaNiaDB"));
				Assert.True(Convert.ToInt32(SqlServer.Query(fresh.PrimaryDatabaseLogon, "CydaNiaDB", "SELECT COUNT(*) FROM Policy")) > 100);
				Assert.Equal(21, Convert.ToInt32(SqlServer.Query(fresh.PrimaryDatabaseLogon, "CydaNiaDB", "SELECT COUNT(*) FROM Reports WHERE Active = 1")));
				Assert.Equal(Enum.GetValues(typeof(AuditMessage)).Length, Convert.ToInt32(SqlServer.Query(fresh.LogDatabaseLogon, "CydaNiaLog", "SELECT COUNT(*) FROM MessageRecord")));
				// Severity IDs are compared as six-digit zero-padded text, so a value of 3 would
				// be looked up as '000003'.
				Assert.Equal("Information", SqlServer.Query(fresh.LogDatabaseLogon, "CydaNiaLog", "SELECT DisplayText FROM SeverityRecord WHERE SeverityID = '" + ((int)AuditSeverity.Information).ToString("000000") + "'"));
				Assert.Contains("EXEC [CydaNiaDB].dbo.sp_addrolemember N'db_ddladmin', N'madb'", server.Journal);

				// A second Prepare on the same server finds both databases installed, so the
				// primary one is upgraded and the log database gets no install process.
				PolicyServerInstallProcess upgrade = Prepare(server, Args(server));
				Assert.IsType<PrimaryDatabaseUpdateProcess>(upgrade.PrimaryDbInstallProcess);
				Assert.Null(upgrade.LogDbInstallProcess);
				upgrade.InstallDatabase();

				Assert.Equal("6.0.0.3000", new DatabaseCheckProcess(null, null).CheckDatabase(server.Sa, "CydaNiaLog"));
				Assert.Contains("sp_addrolemember N'db_backupoperator', N'madb'", server.Journal);
				Assert.DoesNotContain(" error: ", server.Journal);
			}
		}

		[Fact]
		public void RegisterEnterpriseWritesATrialLicenceAndNothingForARefusedActivationCode()
		{
			using (var server = new SqlServer())
			{
				string[] enterprise = { "EnterpriseName=Example", "EntAdminUserName=admin", "EntAdminPassword=Admin#Pass1" };
				// With the activation code present, GetEnterpriseCredentials yields null, so
				// RegisterEnterprise writes no Enterprise row.
				PolicyServerInstallProcess refused = Prepare(server, Args(server, enterprise.Concat(new[] { "ActivationCode=AB12-CD34" }).ToArray()));
				Assert.Null(refused.EnterpriseCredentials);
				refused.InstallDatabase();
				refused.RegisterEnterprise();
				Assert.Equal(0, SqlServer.Query(server.Sa, "CydaNiaDB", "SELECT COUNT(*) FROM Enterprise"));

				// Reuses the databases installed above, so only RegisterEnterprise is run.
				PolicyServerInstallProcess trial = Prepare(server, Args(server, enterprise));
				trial.RegisterEnterprise();

				Assert.Equal("admin", SqlServer.Query(server.Sa, "CydaNiaDB", "SELECT UserID FROM CydaNiaUser WHERE UserType = 1"));
				Assert.Equal(3, SqlServer.Query(server.Sa, "CydaNiaDB", "SELECT COUNT(*) FROM EnterpriseApplications WHERE Enabled = 1"));
				// Seeds the service's DbConnectionString value, pointing at this server, under
				// HKLM only while the licence is queried; SeededKey removes it afterward.
				using (new SeededKey(@"Software\AlmeZo, Inc.\TMEEService", "DbConnectionString", trial.PrimaryDatabaseLogon.GetConnectionString("CydaNiaDB")))
				{
					// The fresh trial licence reports 30 days left, the trial activation code and
					// an empty licence text.
					Assert.Equal(30, CreateEnterpriseLicense.GetDaysLeft(null, true));
					Assert.Equal(PrLicenseAnalyzer.TrialLicenseInfo.AC, CreateEnterpriseLicense.GetPRAC());
					Assert.Equal(string.Empty, CreateEnterpriseLicense.GetLicenseProfile().lic);
				}
			}
		}

		[Fact]
		public void InstallCertificateStoresTheCertificateOfThePfxFile()
		{
			using (var server = new SqlServer())
			{
				PolicyServerInstallProcess process = Prepare(server, Args(server, "EnterpriseName=Example", "EntAdminUserName=admin", "EntAdminPassword=Admin#Pass1"));
				process.InstallDatabase();
				process.RegisterEnterprise();
				// The PFX is written into the server's data folder, so it is deleted together with
				// the server.
				process.RequireInstallCertificate = true;
				process.CertificatePath = Pfx(server.DataDirectory, "Cert#Pass1");

				process.CertificatePassword = "Wrong#Pass1";
				// ThrowsAny also accepts a type derived from CryptographicException, which is what
				// a wrong PFX password may raise.
				Assert.ThrowsAny<CryptographicException>(() => process.InstallCertificate());

				process.CertificatePassword = "Cert#Pass1";
				process.InstallCertificate();
				// The Enterprise row holds the certificate's DER bytes (RawData) as Base64;
				// RawData carries no private key.
				Assert.Equal(Convert.ToBase64String(new X509Certificate2(process.CertificatePath, "Cert#Pass1").RawData), SqlServer.Query(server.Sa, "CydaNiaDB", "SELECT Certificate FROM Enterprise"));
			}
		}

		[Fact]
		public void TheFirewallStepsRemoveTheOldRulesAndAddTheNewOnesOnce()
		{
			using (var standIns = new StandIns())
			{
				PolicyServerInstallProcess process = new ConsoleInstallProcess().PolicyServerProduct.InstallProcess;
				// Sets up a rule to delete on port 8080 and one to add on 8443; the expected
				// journal holds only what the Step calls below produce.
				process.RemoveFirewallRule(8080, TmeeRule);
				process.AddFirewallRule(8443, TmeeRule);

				Step(process, "RemoveRuleFromWindowsFirewall");
				// Add runs twice. The first run shows the rule and then adds it, while the second
				// only shows it, so the rule is added once.
				Step(process, "AddRuleToWindowsFirewall");
				Step(process, "AddRuleToWindowsFirewall");

				Assert.Equal(new[]
				{
					"netsh advfirewall firewall delete rule \"name=" + TmeeRule + "\" protocol=TCP localport=8080",
					"netsh advfirewall firewall show rule \"name=" + TmeeRule + "\"",
					"netsh advfirewall firewall add rule \"name=" + TmeeRule + "\" dir=in action=allow protocol=TCP localport=8443",
					"netsh advfirewall firewall show rule \"name=" + TmeeRule + "\""
				}, standIns.Journal);
			}
		}

		[Fact]
		public void TheTmeeServiceInstallerGetsItsSettingsFileAndTheFileGoesWithIt()
		{
			string folder = Path.Combine(Path.GetTempPath(), "installers-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			// The step needs this file's presence and name only; the name depends on the machine's
			// bitness.
			File.WriteAllText(Path.Combine(folder, "TMEEService Install" + (ServerInfo.Is64BitMachine() ? "_x64ForPS.msi" : ".msi")), "");
			using (var standIns = new StandIns())
			{
				PolicyServerInstallProcess process = new ConsoleInstallProcess().PolicyServerProduct.InstallProcess;
				process.ResourceBasePath = folder + Path.DirectorySeparatorChar;
				process.MsiDirectoryPath = Path.Combine(folder, "msi");
				process.PrimaryDatabaseLogon = process.LogDatabaseLogon = new SqlServerLogon("localhost", "madb", "App#Pass2026");
				process.ServiceLogon = new WindowsCredentials(WindowsLogonType.System);

				// then the services are started, which ServiceController cannot do here
				Assert.IsType<NotImplementedException>(Record.Exception(() => process.InstallTmeeService()));

				// The single journal entry, the installer command, carries the settings file path
				// in the temp folder. That file is already gone when the step fails at starting
				// the services.
				string settings = Path.Combine(Path.GetTempPath(), "WindowsServiceSettings.bin");
				Assert.Contains("WindowsServiceSettingsFilePath=" + settings, standIns.Journal.Single());
				Assert.False(File.Exists(settings));
			}
			Directory.Delete(folder, true);
		}

		/// <summary>Runs a private step of the process, as OnProcessRun runs it.</summary>
		private static void Step(PolicyServerInstallProcess process, string name)
		{
			// GetMethod with these flags finds a non-public instance method by exact name. Invoke
			// with null passes no arguments and wraps any exception thrown inside in
			// TargetInvocationException.
			typeof(PolicyServerInstallProcess).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(process, null);
		}

		/// <summary>A PFX file with a new self-signed certificate (openssl, in the encryption Windows and Mono read).</summary>
		private static string Pfx(string folder, string password)
		{
			string key = Path.Combine(folder, "tmee.key"), certificate = Path.Combine(folder, "tmee.crt"), pfx = Path.Combine(folder, "tmee.pfx");
			// -nodes leaves the key unencrypted so the export can read it without a password; the
			// certificate is valid for one day.
			Openssl("req -x509 -newkey rsa:2048 -nodes -subj /CN=tmee -days 1 -keyout " + key + " -out " + certificate);
			// Uses the SHA1 and 3DES PKCS#12 algorithms for key, certificate and MAC; -passout
			// pass: puts the password on the command line.
			Openssl("pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in " + certificate + " -inkey " + key + " -out " + pfx + " -passout pass:" + password);
			return pfx;
		}

		private static void Openssl(string arguments)
		{
			using (Process openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }))
			{
				// Standard error is read to the end before waiting, so openssl cannot block on a
				// full pipe.
				openssl.StandardError.ReadToEnd();
				openssl.WaitForExit();
			}
		}
	}
}
