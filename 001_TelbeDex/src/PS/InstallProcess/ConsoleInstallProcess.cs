/*
 * Drives an unattended install or uninstall from command-line arguments and prints every progress
 * message to the console. Install parses the arguments into a dictionary and then fills in the
 * shared InstallProcess one step at a time: FIPS, service logon, four database logins, database
 * checks, per-database install processes, web service site, service port, firewall rules, and
 * certificate and enterprise settings. Only after that does it call Run. Uninstall removes the
 * firewall rules and runs UninstallProcess. In both methods any exception is logged, FIPS is
 * uninstalled, and the exception does not reach the caller.
 */
using System;
using CydaNia.Configuration.Installation;
using CydaNia.Configuration.Installation.Installers;
using CydaNia.Configuration.Installation.Installers.Processes;
using CydaNia.Data.ClientTypes;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Configuration.Installation.IIs;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Diagnostics;
using CydaNia.PolicyServer.Installation;
using CydaNia.PolicyServer.Installation.Controls.Panels.Controllers;
using CydaNia.PolicyServer.Installation.InstallProcess;

namespace CydaNia.PS.InstallProcess
{
	public class ConsoleInstallProcess : IInstallController
	{
		/// <summary>
		/// The one instance whose InstallProcess and UninstallProcess hold every setting that
		/// Install and Uninstall configure.
		/// </summary>
		internal readonly PolicyServerProduct _policyServerProduct = new PolicyServerProduct();

		public PolicyServerProduct PolicyServerProduct
		{
			get { return _policyServerProduct; }
		}

		public void Install(string[] args, string resourceBasePath)
		{
			var parameters = InstallParameterHelper.GetInstallParameterDictionary(args);

			PolicyServerProduct.InstallProcess.ResourceBasePath = resourceBasePath;
			PolicyServerProduct.InstallProcess.MsiDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
				BrandedResources.PolicyServerMsiPath;

			try
			{
				// FIPS is installed before any other step, and the catch below uninstalls it if
				// anything after it fails.
				PolicyServerProduct.InstallProcess.InstallUninstallFips(InstallUninstall.Install);

				var serviceLogon = InstallParameterHelper.GetServiceLogin(parameters);

				PolicyServerProduct.InstallProcess.ServiceLogon = serviceLogon;

				// CheckServiceLogonProcess verifies only a specific user account; every other
				// logon type skips the check.
				if (serviceLogon.Type == WindowsLogonType.User)
				{
					var checkProcess = new CheckServiceLogonProcess(serviceLogon);
					checkProcess.Run();
				}

				var primaryApplicationLogin = InstallParameterHelper.GetPrimaryApplicationDatabaseLogin(parameters);
				// The matching primary login is passed when each log login is read, so how a
				// missing log login is handled depends on InstallParameterHelper.
				var logApplicationLogin = InstallParameterHelper.GetLogApplicationDatabaseLogin(parameters, primaryApplicationLogin);
				var primaryAdminLogin = InstallParameterHelper.GetPrimaryAdminDatabaseLogin(parameters);
				var logAdminLogin = InstallParameterHelper.GetLogAdminDatabaseLogin(parameters, primaryAdminLogin);

				PolicyServerProduct.InstallProcess.PrimaryDatabaseLogon = primaryApplicationLogin;
				PolicyServerProduct.InstallProcess.LogDatabaseLogon = logApplicationLogin;
				PolicyServerProduct.InstallProcess.PrimaryDatabaseAdminLogon = primaryAdminLogin;
				PolicyServerProduct.InstallProcess.LogDatabaseAdminLogon = logAdminLogin;

				var databaseCheck = new DatabaseCheckProcess(primaryApplicationLogin, logApplicationLogin);

				// Each database is checked by name with its admin login, and the status that comes
				// back goes to DatabaseProduct to choose that database's install process.
				var primaryDatabaseStatus = databaseCheck.CheckDatabase(primaryAdminLogin, "CydaNiaDB");
				var logDatabaseStatus = databaseCheck.CheckDatabase(logAdminLogin, "CydaNiaLog");


				var primaryDbProduct = new DatabaseProduct("CydaNiaDB", primaryAdminLogin, primaryDatabaseStatus);
				// The primary database install process also receives the log admin and log
				// application logins, while the log database process receives the log application
				// login twice.
				PolicyServerProduct.InstallProcess.PrimaryDbInstallProcess = primaryDbProduct.GetDbInstallProcess(primaryApplicationLogin, logAdminLogin, logApplicationLogin, this);

				var logDbProduct = new DatabaseProduct("CydaNiaLog", logAdminLogin, logDatabaseStatus);
				PolicyServerProduct.InstallProcess.LogDbInstallProcess = logDbProduct.GetDbInstallProcess(logApplicationLogin, logAdminLogin, logApplicationLogin, this);

				var webService = InstallParameterHelper.GetDefaultWebService();

				PolicyServerProduct.InstallProcess.ClientWebServiceTargetSite = InstallParameterHelper.GetWebServiceTargetSite(parameters, webService);
				PolicyServerProduct.InstallProcess.TmeeServicePort = InstallParameterHelper.GetTmeeServicePortNumber(parameters);

				// The service rule uses the port read from the arguments, while the client web
				// service rule always uses the product's default port.
				PolicyServerProduct.InstallProcess.AddFirewallRule(PolicyServerProduct.InstallProcess.TmeeServicePort, PolicyServerProduct.TMEEServiceFirewallRuleName);
				PolicyServerProduct.InstallProcess.AddFirewallRule(PolicyServerProduct.ClientWebServiceDefaultPort, PolicyServerProduct.ClientWebServiceFirewallRuleName);

				PolicyServerProduct.InstallProcess.RequireInstallCertificate = InstallParameterHelper.InstallCertificate(parameters);
				PolicyServerProduct.InstallProcess.CertificatePath = InstallParameterHelper.GetCertificatePath(parameters);
				PolicyServerProduct.InstallProcess.CertificatePassword = InstallParameterHelper.GetCertPassword(parameters);
				PolicyServerProduct.InstallProcess.EnterpriseCredentials = InstallParameterHelper.GetEnterpriseCredentials(parameters);
				// This path always turns on MMC install and console mode.
				PolicyServerProduct.InstallProcess.RequireInstallMmc = true;
				PolicyServerProduct.InstallProcess.IsConsole = true;

				// SetStatus is attached only around Run and is detached once Run returns normally.
				PolicyServerProduct.InstallProcess.ProcessStatus += SetStatus;
				PolicyServerProduct.InstallProcess.Run();
				PolicyServerProduct.InstallProcess.ProcessStatus -= SetStatus;
			}
			catch (Exception e)
			{
				// The error is logged but not rethrown, so Install returns normally even when the
				// install failed.
				Logging.Post(TraceCategory.Error, e);
				// The install has failed so force an uninstall of FIPS
				PolicyServerProduct.InstallProcess.InstallUninstallFips(InstallUninstall.Uninstall);
			}
		}

		public void Uninstall(string[] args, string resourceBasePath)
		{
			PolicyServerProduct.InstallProcess.ResourceBasePath = resourceBasePath;
			PolicyServerProduct.InstallProcess.MsiDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
				BrandedResources.PolicyServerMsiPath;

			try
			{
				// Rules are removed using the ports recorded for the installed product; Uninstall
				// does not read args.
				PolicyServerProduct.UninstallProcess.RemoveFirewallRule(PolicyServerProduct.InstalledTMEEServicePort, PolicyServerProduct.TMEEServiceFirewallRuleName);
				PolicyServerProduct.UninstallProcess.RemoveFirewallRule(PolicyServerProduct.InstalledClientWebServicePort, PolicyServerProduct.ClientWebServiceFirewallRuleName);

				PolicyServerProduct.UninstallProcess.ProcessStatus += SetStatus;
				PolicyServerProduct.UninstallProcess.Run();
				PolicyServerProduct.UninstallProcess.ProcessStatus -= SetStatus;
			}
			catch (Exception e)
			{
				Logging.Post(TraceCategory.Error, e);
				// After a failed uninstall, FIPS is removed through InstallProcess, not
				// UninstallProcess.
				PolicyServerProduct.InstallProcess.InstallUninstallFips(InstallUninstall.Uninstall);
			}
		}

		public event EventHandler Exit;

		private static void SetStatus(MonitoredProcess proc, TraceRecord e)
		{
			// Prints only the record's message text and does not use the process argument.
			Console.WriteLine(e.Message);
		}

		/// <summary>
		/// Console mode has no interactive UI, so this does nothing.
		/// </summary>
		public virtual void StartInstallInteractivelyInsideControl(System.Windows.Forms.Control.ControlCollection parentControl)
		{
		}

		public System.Drawing.Image GetInstallBanner()
		{
			// The console install has no banner.
			return null;
		}
	}
}
