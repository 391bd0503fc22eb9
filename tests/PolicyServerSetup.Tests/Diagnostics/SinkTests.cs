/*
 * Checks which records reach two file-backed sinks, the event log and the trace file, according to
 * viewer preferences seeded in the registry. The event log is sent through MONO_EVENTLOG_TYPE to a
 * local folder, which the test searches for each record's Standard text. The trace file is deleted
 * first and then read from LogServerTrace.FileName.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CydaNia.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace PolicyServerSetup.Tests.Diagnostics
{
	public class SinkTests
	{
		[Fact]
		public void TheEventLogGetsWhatItsPreferencesPass()
		{
			string folder = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid());
			// Mono reads this variable to store event log entries as files under the folder;
			// finally clears it so later tests get the default store.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
			try
			{
				using (new ViewerSettings(DiagnosticsViewer.WindowsEventLog, RegistryHive.LocalMachine, "Database", "Information"))
				{
					TraceRecord fatal = Logging.PostFatal(TraceCategory.Installer, new InvalidOperationException("disk full"));
					TraceRecord warning = Logging.Post(TraceCategory.Installer, ActivityLogLevel.Warning, TraceMessage.CheckingServerVersion);
					TraceRecord information = Logging.Post(TraceCategory.Database, ActivityLogLevel.Information, TraceMessage.CheckingServerVersion);

					Func<string, bool> logged = text => Directory.Exists(folder) &&
						Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Any(file => File.ReadAllText(file).Contains(text));
					// Polls up to 100 times, 100 ms apart (about 10 s), for the last posted
					// record. It then waits a further 300 ms, so a late write of the filtered
					// warning would still be seen by the final assertion.
					for (int wait = 0; wait < 100 && !logged(information.ToString(TraceFormat.Standard)); wait++)
					{
						Thread.Sleep(100);
					}
					Thread.Sleep(300);

					Assert.True(logged("Source: Installer\n") && logged(fatal.ToString(TraceFormat.Standard)));
					Assert.True(logged("Source: Database\n") && logged(information.ToString(TraceFormat.Standard)));
					// With Database set to Information, the Installer warning is expected to be
					// left out while the Installer fatal record still passes.
					Assert.False(logged(warning.ToString(TraceFormat.Standard)));
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
			}
		}

		[Fact]
		public void TheTraceFileGetsWhatTheFileViewPreferencesPass()
		{
			File.Delete(LogServerTrace.FileName);

			TraceRecord information = Logging.Post(TraceCategory.Installer, ActivityLogLevel.Information, TraceMessage.CheckingServerVersion);
			Logging.Debug(TraceCategory.Installer, "below the file view's level");
			// Seeds a Warning default level and Debug for Installer. The installer debug line
			// therefore passes while the Database information post does not. The debug post made
			// before these settings is also absent, leaving exactly two lines.
			using (new ViewerSettings(DiagnosticsViewer.FileView, RegistryHive.CurrentUser, "Level", "Warning", "Installer", "Debug"))
			{
				Logging.Debug(TraceCategory.Installer, "an installer detail");
				Logging.Post(TraceCategory.Database, ActivityLogLevel.Information, TraceMessage.CheckingServerVersion);
			}

			string[] lines = File.ReadAllLines(LogServerTrace.FileName);
			Assert.Equal(2, lines.Length);
			Assert.Equal(information.ToString(TraceFormat.Standard), lines[0]);
			Assert.StartsWith("an installer detail  [ Installer Debug ] - ", lines[1]);
		}
	}
}
