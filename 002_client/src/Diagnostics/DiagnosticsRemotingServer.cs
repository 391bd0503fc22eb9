using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace CydaNia.Diagnostics
{
	/// <summary>
	/// Sends traces down the diagnostics channel to the live monitor (a started DiagnosticsRemotingClient), as the
	/// LiveMonitor viewer's preferences pass them. No monitor listening is not a failure; a failed delivery goes to
	/// the failure callback, never to the caller.
	/// </summary>
	public class DiagnosticsRemotingServer
	{
		private readonly Action<Exception> _failure;
		private readonly IDiagnosticsMonitor _monitor;

		public DiagnosticsRemotingServer(Action<Exception> failure)
		{
			_failure = failure;
			ChannelServices.RegisterChannel(new IpcClientChannel(), false);
			// This only creates a proxy. Nothing connects until the first Write, so no monitor
			// needs to be running yet.
			_monitor = (IDiagnosticsMonitor)Activator.GetObject(typeof(IDiagnosticsMonitor), DiagnosticsRemotingClient.Url);
		}

		public void IssueTrace(TraceRecord record)
		{
			// Filtering here saves a cross-process call for every record that would be dropped.
			if (!Logging.Prefs[DiagnosticsViewer.LiveMonitor].Passes(record.Category, record.Level))
			{
				return;
			}

			try
			{
				// When no monitor is listening the call surfaces as RemotingException, and the
				// record is dropped.
				_monitor.Write(record);
			}
			catch (RemotingException)
			{
				// No monitor is listening
			}
			catch (Exception exception)
			{
				_failure(exception);
			}
		}
	}
}
