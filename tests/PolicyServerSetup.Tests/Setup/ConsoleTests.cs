/*
 * Runs PolicyServerSetup.exe end to end under mono in a folder of its own. It checks the console
 * output, the trace file written under the run's own temp folder, the SQL in the server journal
 * and the msiexec lines in the StandIns journal. xUnit builds a new instance for each test, so
 * each test gets a fresh folder and StandIns, which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PolicyServerSetup.Tests.Database;
using Xunit;

namespace PolicyServerSetup.Tests.Setup
{
	/// <summary>
	/// PolicyServerSetup.exe run as a user runs it, from a setup folder holding the program and the bundled
	/// installers, with the netsh and msiexec stand-ins on PATH and its own temp folder (for the trace file).
	/// </summary>
	public sealed class ConsoleTests : IDisposable
	{
		private readonly string _folder = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
		private readonly StandIns _standIns = new StandIns();

		public ConsoleTests()
		{
			Directory.CreateDirectory(Path.Combine(_folder, "temp"));
			foreach (string file in new[] { "PolicyServerSetup.exe", "CydaNia.Diagnostics.dll" })
			{
				// Only the program and the diagnostics library are copied. The installer files
				// come from the stubs folder under StandIns.Root and are placed next to the
				// program in its working directory.
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_folder, file));
			}
			foreach (string installer in Directory.GetFiles(Path.Combine(StandIns.Root, "stubs", "installers")))
			{
				File.Copy(installer, Path.Combine(_folder, Path.GetFileName(installer)));
			}
		}

		private string Trace
		{
			get { return File.ReadAllText(Path.Combine(_folder, "temp", "PolicyServerTrace.log")); }
		}

		/// <summary>Runs the program; what it printed.</summary>
		private string Setup(params string[] args)
		{
			// Each argument is wrapped in double quotes, so a value holding spaces stays one
			// argument.
			var start = new ProcessStartInfo("mono", "PolicyServerSetup.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				WorkingDirectory = _folder
			};
			// On Unix, TMPDIR sets what Path.GetTempPath returns in the child, which is why the
			// trace file is read from the temp subfolder.
			start.EnvironmentVariables["TMPDIR"] = Path.Combine(_folder, "temp");
			using (Process setup = Process.Start(start))
			{
				// Reads all output before WaitForExit, so a full stdout pipe cannot block the
				// child while the test waits.
				string output = setup.StandardOutput.ReadToEnd();
				setup.WaitForExit();
				Assert.Equal(0, setup.ExitCode);
				return output;
			}
		}

		[Fact]
		public void InstallSetsUpFipsAndChecksTheDatabasesThenStopsAtIis()
		{
			using (var server = new SqlServer())
			{
				string output = Setup("install", "primarydbservername=" + server.Name, "primarydbadminpassword=" + SqlServer.SaPassword,
					"primarydbapplicationpassword=App#Pass2026", "enterprisename=Example", "entadminusername=admin", "entadminpassword=Admin#Pass1");

				Assert.Equal(string.Empty, output);
				Assert.Contains("SELECT 1 FROM sysdatabases WHERE name=N'CydaNiaDB'", server.Journal);
				Assert.Contains("SELECT 1 FROM sysdatabases WHERE name=N'CydaNiaLog'", server.Journal);
				Assert.Contains("URL scheme is not ldap [ Error Exception ]", Trace);
				// Expects two /i entries and then two /x entries: the two FIPS packages are
				// installed and later removed in the same run.
				Assert.Equal(new[] { "/i", "/i", "/x", "/x" }, _standIns.Journal.Select(line => line.Split(' ')[1]));
				Assert.All(_standIns.Journal, line => Assert.Matches("^msiexec /[ix] \".*(MAFIPSL2CommonSetup|TMFIPSSetup)_x64.msi\" /qn$", line));
			}
		}

		[Fact]
		public void AMissingPasswordIsLoggedAndTheFipsPackagesAreRemoved()
		{
			// Gives loopback port 1 as the server and omits the application password; the run
			// still exits with 0 and names the missing parameter in the trace.
			Setup("install", "primarydbservername=127.0.0.1,1", "primarydbadminpassword=Setup#Sa1");

			Assert.Contains("Parameter name: primarydbapplicationpassword", Trace);
			Assert.Equal(new[] { "/i", "/i", "/x", "/x" }, _standIns.Journal.Select(line => line.Split(' ')[1]));
		}

		[Fact]
		public void UninstallStartsTheUninstallProcessAndStopsAtTheServices()
		{
			string output = Setup("uninstall");

			Assert.Equal("Uninstalling the PolicyServer services." + Environment.NewLine, output);
			Assert.Contains("Failed: Uninstalling the PolicyServer services.", Trace);
			Assert.Empty(_standIns.Journal);
		}

		public void Dispose()
		{
			_standIns.Dispose();
			Directory.Delete(_folder, true);
		}
	}
}
