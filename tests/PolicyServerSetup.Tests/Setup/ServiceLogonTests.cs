using CydaNia.Configuration.Installation.Installers.Processes;
using CydaNia.Data.ClientTypes;
using CydaNia.Diagnostics;
using Xunit;

namespace PolicyServerSetup.Tests.Setup
{
	public class ServiceLogonTests
	{
		[Fact]
		public void ADomainAccountIsAcceptedWhenItBindsToTheDirectory()
		{
			using (var directory = new LdapDirectory())
			{
				var accepted = new CheckServiceLogonProcess(new WindowsCredentials(LdapDirectory.Account, LdapDirectory.Password, directory.Host, WindowsLogonType.User));
				accepted.Run();
				Assert.Null(accepted.LastException);

				var refused = new CheckServiceLogonProcess(new WindowsCredentials(LdapDirectory.Account, "Wrong#Pass1", directory.Host, WindowsLogonType.User));
				refused.Run();
				Assert.Equal(PSException.DOMAIN_USER_VALIDATION, Assert.IsType<PolicyServerException>(refused.LastException).PsException);
			}
		}
	}
}
