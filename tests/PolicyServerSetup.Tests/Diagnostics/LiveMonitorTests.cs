/*
 * Checks live delivery of trace records to a DiagnosticsRemotingClient. One test runs
 * TracePoster.exe under mono as a separate process and inspects the records the client raised
 * through IssueTrace. The other routes Trace output to a StringWriter to see how Logging reports a
 * record it cannot deliver, after seeding a Debug level in the LiveMonitor preferences.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CydaNia.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace PolicyServerSetup.Tests.Diagnostics
{
	public class LiveMonitorTests
	{
		/// <summary>
		/// Carries no Serializable attribute, so posting an instance while a monitor is started
		/// makes delivery fail with the SerializationException that the final assertion expects.
		/// </summary>
		private class NotSerializable
		{
		}

		[Fact]
		public void AMonitorInAnotherProcessSeesWhatAProgramPosts()
		{
			var received = new List<TraceRecord>();
			using (var monitor = new DiagnosticsRemotingClient(null))
			{
				monitor.IssueTrace += received.Add;
				monitor.Start();

				string poster = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TracePoster.exe");
				using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + poster + "\"") { UseShellExecute = false }))
				{
					Assert.True(process.WaitForExit(60000));
					Assert.Equal(0, process.ExitCode);
				}

				Assert.Equal(new[] { "TracePoster", "TracePoster" }, received.Select(r => r.CallSite.ProcessName));
				Assert.Equal("Checking the SQL Server version.", received[0].Message.ToString());
				Assert.Equal("AddingLoginToDatabase app CydaNiaDB", received[1].Message.ToString());
				Assert.Equal(ActivityLogLevel.Warning, received[1].Level);
			}
		}

		[Fact]
		public void AFailedDeliveryIsReportedAndNoListenerIsNotAFailure()
		{
			var trace = new StringWriter();
			var listener = new TextWriterTraceListener(trace);
			Trace.Listeners.Add(listener);
			try
			{
				using (new ViewerSettings(DiagnosticsViewer.LiveMonitor, RegistryHive.CurrentUser, "Level", "Debug"))
				{
					Logging.Debug(TraceCategory.Installer, "nobody listens");
					Assert.DoesNotContain("Logging failed", trace.ToString());

					using (var monitor = new DiagnosticsRemotingClient(null))
					{
						monitor.Start();
						Logging.Debug(TraceCategory.Installer, new NotSerializable());
					}
				}
				Assert.Contains("Logging failed: System.Runtime.Serialization.SerializationException", trace.ToString());
			}
			finally
			{
				Trace.Listeners.Remove(listener);
			}
		}
	}
}
