/*
 * Runs the prerequisite check on its own and records each status message it raises. The check is
 * expected to stop after the operating-system step and leave an OsIsNotSupported
 * PolicyServerException in LastException.
 */
using System.Collections.Generic;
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
			// Run is expected to return rather than throw; the failure is read from LastException
			// afterwards.
			check.Run();

			Assert.Equal(new[] { "Checking the operating system." }, statuses);
			Assert.Equal(PSException.OsIsNotSupported, Assert.IsType<PolicyServerException>(check.LastException).PsException);
		}
	}
}
