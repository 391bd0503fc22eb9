/*
 * Seeds uninstall registry entries for the Windows and web services and a service port value, then
 * builds PolicyServerProduct from them and checks what it reports. The web service entry stays in
 * place while the Windows service entry is replaced, so the two products differ only in the
 * Windows service's version.
 */
using CydaNia.PolicyServer.Installation.InstallProcess;
using Xunit;

namespace PolicyServerSetup.Tests.Setup
{
	public class ProductTests
	{
		private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
		private const string WindowsService = "{5E1F0B6A-0C47-4C1B-9E43-7A3A7C0D1001}", WebService = "{5E1F0B6A-0C47-4C1B-9E43-7A3A7C0D1002}";

		private static SeededKey Installed(string guid, string name, string version)
		{
			return new SeededKey(Uninstall + guid, "DisplayName", name, "Publisher", "AlmeZo, Inc.", "DisplayVersion", version, "UninstallString", "MsiExec.exe /I" + guid);
		}

		[Fact]
		public void TheInstalledProductsAndVersionDecideWhatTheProductAllows()
		{
			using (var standIns = new StandIns())
			using (new SeededKey(@"Software\AlmeZo, Inc.\TMEEService", "port", "8443"))
			using (Installed(WebService, "PolicyServer Web Service", "5.0.0.3000"))
			{
				using (Installed(WindowsService, "PolicyServer Windows Service", "5.0.0.3000"))
				{
					var product = new PolicyServerProduct();

					Assert.Equal("5.0.0.3000", product.InstalledVersionDisplayText);
					Assert.True(product.AllowUninstall);
					Assert.True(product.AllowRestore);
					Assert.Equal(8443, product.InstalledTMEEServicePort);

					product.InstallProcess.UninstallWebService();
					// The journal holds the command line msiexec received. The uninstall is
					// expected to use the web service's key GUID with /X and /qn.
					Assert.Equal(new[] { "msiexec /X" + WebService + " /qn" }, standIns.Journal);
				}

				using (Installed(WindowsService, "PolicyServer Windows Service", "3.0.8.100"))
				{
					var product = new PolicyServerProduct();

					Assert.True(product.AllowUninstall);
					// With the older Windows service version, uninstall is still allowed but
					// restore is not.
					Assert.False(product.AllowRestore);
				}
			}
		}
	}
}
