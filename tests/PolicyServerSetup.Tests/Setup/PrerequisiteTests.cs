using System;
using System.Collections.Generic;
using CydaNia.Configuration.Installation.InstallProcess;
using CydaNia.Configuration.Installation.Installers.Processes;
using CydaNia.Diagnostics;
using Xunit;

namespace PolicyServerSetup.Tests.Setup
{
	public class PrerequisiteTests
	{
		[Fact]
		public void TheCheckRefusesAnOperatingSystemThatIsNotAWindowsServer()
		{
			var check = new CheckPrerequisitesProcess();
			var statuses = new List<string>();
			check.ProcessStatus += (process, record) => statuses.Add(record.Message.ToString());
			check.Run();

			Assert.Equal(new[] { "Checking the operating system." }, statuses);
			Assert.Equal(PSException.OsIsNotSupported, Assert.IsType<PolicyServerException>(check.LastException).PsException);
		}

		[Fact]
		public void WindowsVersionsAreResolvedToTheServersTheyStandFor()
		{
			var resolver = new SupportedOperatingSystemResolver();
			Func<int, int, PolicyServerSupportedOperatingSystems> windows = (major, minor) =>
				resolver.GetSupportedOperatingSystems(new OperatingSystem(PlatformID.Win32NT, new Version(major, minor)));

			Assert.Equal(PolicyServerSupportedOperatingSystems.Win2003, windows(5, 2));
			Assert.Equal(PolicyServerSupportedOperatingSystems.Win2008R2, windows(6, 1));
			Assert.Equal(PolicyServerSupportedOperatingSystems.Win2012R2, windows(6, 3));
			Assert.Equal(PolicyServerSupportedOperatingSystems.WindowsServer2016, windows(10, 0));
			Assert.Equal(PolicyServerSupportedOperatingSystems.NotSupported, windows(4, 0));
		}

		[Fact]
		public void TheFrameworkAndIisChecksReadTheRegistry()
		{
			Assert.False(EnvironmentChecker.IsFrameworkVersion40Installed());
			Assert.False(EnvironmentChecker.IsASPNETEnabled());
			Assert.Equal(0, EnvironmentChecker.GetIISVersion());

			using (new SeededKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Install", 1))
			using (new SeededKey(@"SOFTWARE\Microsoft\InetStp", "MajorVersion", 10, "MinorVersion", 0))
			using (new SeededKey(@"SOFTWARE\Microsoft\InetStp\Components", "ASPNET45", 1))
			{
				Assert.True(EnvironmentChecker.IsFrameworkVersion40Installed());
				Assert.True(EnvironmentChecker.IsASPNETEnabled());
				Assert.Equal(10, EnvironmentChecker.GetIISVersion());
			}
		}
	}
}
