/*
 * Static hub that sends every trace to three sinks. The static constructor builds the Windows
 * event log writer, the log server forwarder and the remoting server, subscribes each one to a
 * private event, and starts the preference objects. Every Post, PostFatal, Debug and DebugStack
 * overload wraps its arguments in a TraceRecord and raises that event, so one record reaches all
 * three sinks on the caller's thread. Post overloads return the record they built; the module
 * entry points fix the category to WindowsService.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Trace = System.Diagnostics.Trace;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Diagnostics.Properties;

namespace CydaNia.Diagnostics
{
	/// <summary>
	/// The one-stop-shop for log entry production and configuration
	/// </summary>
	public static class Logging
	{
		#region Private Class Members

		static private readonly WindowsEventLogTrace _windowsEventLogTrace;
		static private readonly LogServerTrace _logServerTrace;
		/// <summary>
		/// Built with DispatchFail as its failure handler.
		/// </summary>
		static private readonly DiagnosticsRemotingServer _server;

		#endregion

		#region Public Class Members

		/// <summary>
		/// Preferences per viewer, filled once in the static constructor. The WindowsEventLog entry
		/// is the event log writer's own instance, so changes made through it change what that
		/// writer lets through.
		/// </summary>
		public static readonly System.Collections.Generic.Dictionary<DiagnosticsViewer, DiagnosticsPreferences> Prefs;

		#endregion

		#region Class Initialization / Deinitialization

		/// <summary>
		/// Has no body, but calling it still runs the static constructor once, so the sinks and
		/// preferences exist afterwards; DiagnosticsRemotingClient's constructor calls it for that
		/// reason.
		/// </summary>
		public static void SetUp()
		{}

		static Logging()
		{
			_windowsEventLogTrace = new WindowsEventLogTrace();
			_logServerTrace	= new LogServerTrace();
			_server = new DiagnosticsRemotingServer(DispatchFail);

			Prefs = new System.Collections.Generic.Dictionary<DiagnosticsViewer, DiagnosticsPreferences>();

			Prefs[DiagnosticsViewer.LiveMonitor] = new DiagnosticsPreferences(DiagnosticsViewer.LiveMonitor, RegistryHive.CurrentUser, ActivityLogLevel.Information);
			Prefs[DiagnosticsViewer.FileView] = new DiagnosticsPreferences(DiagnosticsViewer.FileView, RegistryHive.CurrentUser, ActivityLogLevel.Information);
			Prefs[DiagnosticsViewer.WindowsEventLog] = _windowsEventLogTrace.Prefs;

			// Handlers run in the order they are added: the event log writer, then the remoting
			// server, then the log server forwarder.
			SubmitTraceRecord += _windowsEventLogTrace.IssueTrace;
			SubmitTraceRecord += _server.IssueTrace;
			SubmitTraceRecord += _logServerTrace.IssueTrace;

			_windowsEventLogTrace.Start();
			Prefs[DiagnosticsViewer.LiveMonitor].Start();
			Prefs[DiagnosticsViewer.FileView].Start();
		}

		#endregion

		#region Internal Helpers

		/// <summary>
		/// Raised without a null check, which works because the static constructor subscribes three
		/// handlers before any public member can run.
		/// </summary>
		private static event System.Action<TraceRecord> SubmitTraceRecord;

		#endregion

		#region Post Entry Points

		#region Full Featured Post Entry Points

		/// <summary>
		/// stackLevel counts the extra frames between the code to record and this method. A value
		/// of 0 records the direct caller, the same as the overloads that pass 1. A helper wrapping
		/// Post passes 1 to record its own caller: 1 becomes 2 here, TraceRecord adds 1 and
		/// TraceCallSite adds 1.
		/// </summary>
		public static TraceRecord Post(int stackLevel, TraceCategory traceCategory, ActivityLogLevel activityLogLevel, TraceMessage traceMessage, params object[] substitutions)
		{
			TraceRecord result = new TraceRecord(traceCategory, activityLogLevel, stackLevel + 1, new EnumDisplay<TraceMessage>(traceMessage, substitutions));
			SubmitTraceRecord(result);

			return result;
		}

		public static TraceRecord Post(TraceCategory traceCategory, ActivityLogLevel activityLogLevel, TraceMessage traceMessage, params object[] substitutions)
		{
			TraceRecord result = new TraceRecord(traceCategory, activityLogLevel, 1, new EnumDisplay<TraceMessage>(traceMessage, substitutions));
			SubmitTraceRecord(result);

			return result;
		}

		public static TraceRecord Post(TraceCategory traceCategory, ActivityLogLevel activityLogLevel, PolicyServerResponseCodeValue response, params object[] substitutions)
		{
			// The response code is cast to ResponseCode to get its display text; both the
			// response's own substitution values and the extra substitutions are passed on.
			EnumDisplay<ResponseCode> message = new EnumDisplay<ResponseCode>((ResponseCode)response.ResponseCode, response.ResponseCodeSubstitutionValues, substitutions);
			TraceRecord result = new TraceRecord(traceCategory, activityLogLevel, 1, message);
			SubmitTraceRecord(result);

			return result;
		}

		public static TraceRecord Post(TraceCategory traceCategory, System.Exception exception)
		{
			TraceRecord result = new TraceRecord(traceCategory, ActivityLogLevel.Exception, 1, exception);
			SubmitTraceRecord(result);

			return result;
		}

		/// <summary>
		/// Uses the FatalException level, which the event log writer handles synchronously instead
		/// of queuing.
		/// </summary>
		public static TraceRecord PostFatal(TraceCategory traceCategory, System.Exception exception)
		{
			TraceRecord result = new TraceRecord(traceCategory, ActivityLogLevel.FatalException, 1, exception);
			SubmitTraceRecord(result);

			return result;
		}

		public static TraceRecord Post(TraceCategory traceCategory, System.Exception exception, TraceMessage traceMessage, params object[] substitutions)
		{
			TraceRecord result = new TraceRecord(traceCategory, ActivityLogLevel.Exception, 1, exception, new EnumDisplay<TraceMessage>(traceMessage, substitutions));
			SubmitTraceRecord(result);

			return result;
		}

		public static TraceRecord PostFatal(TraceCategory traceCategory, System.Exception exception, TraceMessage traceMessage, params object[] substitutions)
		{
			TraceRecord result = new TraceRecord(traceCategory, ActivityLogLevel.FatalException, 1, exception, new EnumDisplay<TraceMessage>(traceMessage, substitutions));
			SubmitTraceRecord(result);

			return result;
		}

		#endregion

		#region PS Service Entry Points

		/// <summary>
		/// new StackTrace(1, true) skips this method's frame, so the captured trace starts at the
		/// caller and includes file data where available. That trace becomes the record's message
		/// object.
		/// </summary>
		public static void DebugStack(TraceCategory traceCategory)
		{
			SubmitTraceRecord(new TraceRecord(traceCategory, ActivityLogLevel.Debug, 1, new StackTrace(1, true)));
		}

		public static void Debug(TraceCategory traceCategory, object text, System.Exception exception)
		{
			SubmitTraceRecord(new TraceRecord(traceCategory, ActivityLogLevel.Debug, 1, exception, text));
		}

		public static void Debug(TraceCategory traceCategory, object text)
		{
			SubmitTraceRecord(new TraceRecord(traceCategory, ActivityLogLevel.Debug, 1, text));
		}

		public static void Debug(TraceCategory traceCategory, System.Exception exception)
		{
			SubmitTraceRecord(new TraceRecord(traceCategory, ActivityLogLevel.Debug, 1, exception));
		}

		#endregion

		#region Module Entry Points

		public static void DebugStack()
		{
			SubmitTraceRecord(new TraceRecord(TraceCategory.WindowsService, ActivityLogLevel.Debug, 1, new StackTrace(1, true)));
		}

		public static void Debug(object text, System.Exception exception)
		{
			SubmitTraceRecord(new TraceRecord(TraceCategory.WindowsService, ActivityLogLevel.Debug, 1, exception, text));
		}

		public static void Debug(object text)
		{
			SubmitTraceRecord(new TraceRecord(TraceCategory.WindowsService, ActivityLogLevel.Debug, 1, text));
		}

		public static void Debug(System.Exception exception)
		{
			SubmitTraceRecord(new TraceRecord(TraceCategory.WindowsService, ActivityLogLevel.Debug, 1, exception));
		}

		#endregion

		/// <summary>
		/// Reports a sink failure by writing the exception and its stack trace through the LogFail
		/// resource template to the trace listeners, not back through SubmitTraceRecord.
		/// </summary>
		public static void DispatchFail(System.Exception exception)
		{
			Trace.WriteLine(string.Format(DiagnosticsResources.LogFail, exception + exception.StackTrace));
		}

		#endregion
	}
}
