using System;
using System.IO;

namespace CydaNia.Diagnostics
{
	/// <summary>
	/// Write traces to the trace log file, as the FileView viewer's preferences pass them
	/// NOTE: Writing to the file always uses standard formatting
	/// </summary>
	public class LogServerTrace
	{
		/// <summary>
		/// There is one file in each user's temp folder, and it is only ever appended to here.
		/// </summary>
		public static readonly string FileName = Path.Combine(Path.GetTempPath(), Branding.ProductName + "Trace.log");

		private readonly object _fileLock = new object();

		public void IssueTrace(TraceRecord record)
		{
			try
			{
				if (Logging.Prefs[DiagnosticsViewer.FileView].Passes(record.Category, record.Level))
				{
					string line = record.ToString(TraceFormat.Standard) + Environment.NewLine;
					// The lock orders writers within this process only.
					lock (_fileLock)
					{
						File.AppendAllText(FileName, line);
					}
				}
			}
			catch (Exception exception)
			{
				// Failures go to System.Diagnostics.Trace and never back to the caller.
				Logging.DispatchFail(exception);
			}
		}
	}
}
