using System;
using System.Diagnostics;
using System.IO;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using CydaNia.Configuration.Installation.SqlServer;
using PolicyServerSetup.Tests.Setup;

namespace PolicyServerSetup.Tests.Database
{
	/// <summary>
	/// Starts the SQL Server stand-in (stubs/SqlServerStandIn) on a free loopback port with a fresh data folder,
	/// and stops it when disposed.
	/// </summary>
	internal sealed class SqlServer : IDisposable
	{
		public const string SaPassword = "Setup#Sa1";

		private readonly Process _process;

		public SqlServer()
		{
			// Each server gets its own port and data folder, so servers started by concurrent
			// tests do not collide.
			int port = StandIns.FreePort();
			DataDirectory = Path.Combine(Path.GetTempPath(), "sqlserver-" + Guid.NewGuid().ToString("N"));
			Name = "127.0.0.1," + port;
			_process = Process.Start(new ProcessStartInfo("dotnet", "\"" + StandIn() + "\" --port " + port + " --data \"" + DataDirectory + "\" --sa-password " + SaPassword)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			});
			// Blocks until the first output line, so connections made after the constructor
			// returns find the server listening.
			_process.StandardOutput.ReadLine(); // "listening on ..."
		}

		/// <summary>The server name as a user types it.</summary>
		public string Name { get; }

		public string DataDirectory { get; }

		public string Journal { get { return File.ReadAllText(Path.Combine(DataDirectory, "journal.log")); } }

		public SqlServerLogon Sa { get { return new SqlServerLogon(Name, "sa", SaPassword); } }

		public void Dispose()
		{
			// Killed, then awaited, so the data folder is no longer in use when it is deleted.
			_process.Kill();
			_process.WaitForExit();
			Directory.Delete(DataDirectory, true);
		}

		/// <summary>Runs SQL batch by batch, as a query tool sends what GO separates; returns the last batch's first value.</summary>
		public static object Query(SqlServerLogon logon, string database, string sql)
		{
			using (var connection = new SqlConnection(logon.GetConnectionString(database)))
			{
				connection.Open();
				object result = null;
				// Splits on lines holding only GO; Multiline makes ^ and $ match at each line.
				// Empty pieces, such as text before a leading GO, are skipped.
				foreach (string batch in Regex.Split(sql, @"^GO\s*$", RegexOptions.Multiline).Where(b => b.Trim().Length > 0))
				{
					result = new SqlCommand(batch, connection).ExecuteScalar();
				}
				return result;
			}
		}

		private static string StandIn()
		{
			// Debug is tried first, so a Debug build wins when both exist.
			foreach (string configuration in new[] { "Debug", "Release" })
			{
				string dll = Path.Combine(StandIns.Root, "stubs", "SqlServerStandIn", "bin", configuration, "net10.0", "SqlServerStandIn.dll");
				if (File.Exists(dll))
				{
					return dll;
				}
			}
			throw new FileNotFoundException("Build stubs/SqlServerStandIn first (dotnet build at the root).");
		}
	}
}
