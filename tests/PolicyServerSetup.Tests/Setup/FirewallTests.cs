using CydaNia.Configuration.Installation.Windows;
using Xunit;

namespace PolicyServerSetup.Tests.Setup
{
	public class FirewallTests
	{
		[Fact]
		public void ARuleIsAddedOnceAndAddedAgainAfterItIsDeleted()
		{
			using (var standIns = new StandIns())
			{
				var firewall = new Firewall();

				firewall.AddPort2WindowsFirewall(8080, enm_Firewall_Protocol.TCP, "PolicyServer Test");
				firewall.AddPort2WindowsFirewall(8080, enm_Firewall_Protocol.TCP, "PolicyServer Test");
				firewall.DeletePortFromWindowFirewall(8080, enm_Firewall_Protocol.TCP, "PolicyServer Test");
				firewall.AddPort2WindowsFirewall(8080, enm_Firewall_Protocol.TCP, "PolicyServer Test");

				const string Show = "netsh advfirewall firewall show rule \"name=PolicyServer Test\"";
				const string Add = "netsh advfirewall firewall add rule \"name=PolicyServer Test\" dir=in action=allow protocol=TCP localport=8080";
				Assert.Equal(new[]
				{
					Show, Add,
					Show,
					"netsh advfirewall firewall delete rule \"name=PolicyServer Test\" protocol=TCP localport=8080",
					Show, Add
				}, standIns.Journal);
			}
		}
	}
}
