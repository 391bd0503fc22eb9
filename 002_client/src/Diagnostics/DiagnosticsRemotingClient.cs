using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using CydaNia.Data.ClientTypes;

namespace CydaNia.Diagnostics
{
	/// <summary>
	/// Receives traces from the diagnostics channel
	/// To Use:
	///   new DiagnosticsRemotingClient(failure).Start(); // wait on: DiagnosticsRemotingClient.IssueTrace
	/// </summary>
	public class DiagnosticsRemotingClient : MarshalByRefObject, IDiagnosticsMonitor, IDisposable
	{
		private const string ChannelName = "DiagnosticsMonitorChannelV2";
		private const string ObjectUrl = "DiagnosticsMonitorV2";
		public const string Url = "ipc://" + ChannelName + "/" + ObjectUrl;

		private readonly Action<Exception> _failure;
		private readonly IpcChannel _channel;
		public event Action<TraceRecord> IssueTrace;

		public DiagnosticsRemotingClient(Action<Exception> failure)
		{
			// Touches Logging so that its static set-up runs before this channel is registered.
			Logging.SetUp();
			// policy may require a specific group, since this transmits PII data
			IDictionary properties = new Hashtable();
			properties["portName"] = ChannelName;
			// Only the current user's account may connect to the pipe.
			properties["authorizedGroup"] = WindowsIdentity.GetCurrent().Name;
			properties["exclusiveAddressUse"] = false;	// Shared-memory object persists past excessive channel guarantees

			// https://msdn.microsoft.com/en-us/library/system.runtime.serialization.formatters.typefilterlevel(v=vs.110).aspx
			// SWA-1721 Deserialization settings compatible with .Net framework versions 4.5 and above.
			BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();
			BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
			// Incoming calls deserialize at the Low type filter level, so a record and its message
			// must pass that level.
			serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Low;
			_channel = new IpcChannel(properties, clientSinkProvider, serverSinkProvider);
			// A second instance in the same process fails here, because the channel name is
			// already registered.
			ChannelServices.RegisterChannel(_channel, false);
			_failure = failure;
		}

		public void Dispose()
		{
			Stop();
		}

		public void Start()
		{
			// Publishes this object at ObjectUrl, so other processes reach Write through Url.
			RemotingServices.Marshal(this, ObjectUrl, typeof(IDiagnosticsMonitor));
		}

		public void Stop()
		{
			RemotingServices.Disconnect(this);
			ChannelServices.UnregisterChannel(_channel);
		}

		public void Write(TraceRecord record)
		{
			// A handler's exception goes to the failure callback and not back across the channel
			// to the sender.
			if (IssueTrace != null)
			{
				try
				{
					IssueTrace(record);
				}
				catch (Exception exception)
				{
					if (_failure != null)
					{
						_failure(exception);
					}
				}
			}
		}

		/// <summary>
		/// With no lease, the object lives until Stop disconnects it.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			// Return null to have the null lease manager control this object's lifetime.
			return null;
		}
	}
}
