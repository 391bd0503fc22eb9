using System.IO;
using CydaNia.Configuration.Installation.Panels;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;
using CydaNia.PolicyServer.Installation.Controls.Panels.Controllers;
using Xunit;

namespace PolicyServerSetup.Tests.Wizard
{
	public class TmeeServiceTests
	{
		[Fact]
		public void APortAndACertificateFileAreNeededUnlessTheInstalledCertificateIsKept()
		{
			var certificate = Path.GetTempFileName();
			using (var screens = new Screens())
			{
				var continued = 0;
				var tmee = new TmeeServiceController(screens.Parent, "TmeeService", null) { Port = 8080 };
				var restore = new RestoreTmeeServiceController(screens.Parent, "RestoreTmeeService") { Port = 8080 };
				tmee.Continue += (sender, args) => continued++;
				restore.Continue += (sender, args) => continued++;

				tmee.GoForward();
				var panel = (TmeeServicePanel)screens.Shown();
				panel.Port.Text = "70000";
				panel.ContinueButton.PerformClick();
				panel.Port.Text = "8443";
				panel.ContinueButton.PerformClick();
				panel.CertificatePath.Text = certificate;
				panel.CertificatePassword.Text = "Cert#1";
				panel.ContinueButton.PerformClick();

				Assert.Equal(new[] { BrandedResources.PolicyServerError + ": " + NonBrandedResources.PortNotValid, BrandedResources.PolicyServerError + ": " + NonBrandedResources.CertificateNotFound }, screens.Messages);
				Assert.Equal(1, continued);
				Assert.Equal(8443, tmee.Port);
				Assert.Equal(certificate, tmee.CertificatePath);
				Assert.Equal("Cert#1", tmee.CertificatePassword);

				restore.GoForward();
				((TmeeServicePanel)screens.Shown()).ContinueButton.PerformClick();

				Assert.Equal(2, continued);
				Assert.Equal(8080, restore.Port);
				Assert.False(restore.RequireInstallCertificate);
			}
			File.Delete(certificate);
		}
	}
}
