/*
 * Writes each record in Standard format to the trace listeners. When its own preferences pass the
 * category and level, it also writes the record to the Windows Event Log, using the category text
 * as the source. Fatal exceptions are written on the caller's thread; all other levels are queued
 * to the thread pool, so their relative order is not guaranteed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using Trace = System.Diagnostics.Trace;

namespace CydaNia.Diagnostics
{
	/// <summary>
	/// Write traces to Windows Event Log
	/// NOTE: Writing to the log always uses standard formatting
	/// </summary>
	public class WindowsEventLogTrace : IDisposable
	{
		/// <summary>
		/// Stored under LocalMachine with Exception as the default level; Logging exposes this same
		/// instance as Prefs[WindowsEventLog].
		/// </summary>
		private readonly DiagnosticsPreferences _preferences = new DiagnosticsPreferences(DiagnosticsViewer.WindowsEventLog, RegistryHive.LocalMachine, ActivityLogLevel.Exception);

		public DiagnosticsPreferences Prefs { get { return _preferences; } }

		public void Start()
		{
			_preferences.Start();
		}

		public void Stop()
		{
			_preferences.Stop();
		}

		public void Dispose()
		{
			Stop();
		}

		public void IssueTrace(TraceRecord record)
		{
			if(record.Level == ActivityLogLevel.FatalException)
			{
				PushTrace(record);
			}
			else
			{
				ThreadPool.QueueUserWorkItem(state => PushTrace(record));
			}
		}

		private void PushTrace(TraceRecord record)
		{
			try
			{
				string message = record.ToString(TraceFormat.Standard);
				Trace.WriteLine(message);

				// Depends on the Event Log Settings
				if(_preferences.Passes(record.Category, record.Level))
				{
					EventLogEntryType? entryType = Translate(record.Level);
					if(entryType != null)
					{
						EventLog.WriteEntry(record.CategoryStr, message, entryType.Value);
					}
				}
			}
			catch (Exception exception)
			{
				// Catches every failure, including those on pool threads, and reports it through
				// Logging.DispatchFail.
				Logging.DispatchFail(exception);
			}
		}

		/// <summary>
		/// Levels up to Warning map to Information, Exception maps to Warning and FatalException
		/// maps to Error. Any other value returns null, and no event log entry is written.
		/// </summary>
		static private EventLogEntryType? Translate(ActivityLogLevel level)
		{
			switch(level)
			{
				case ActivityLogLevel.Debug:
					return EventLogEntryType.Information;

				case ActivityLogLevel.Trace:
					return EventLogEntryType.Information;
					
				case ActivityLogLevel.Information:
					return EventLogEntryType.Information;

				case ActivityLogLevel.Warning:
					return EventLogEntryType.Information;

				case ActivityLogLevel.Exception:
					return EventLogEntryType.Warning;

				case ActivityLogLevel.FatalException:
					return EventLogEntryType.Error;
					
				default:
					return null;

			}
		}
	}
}
