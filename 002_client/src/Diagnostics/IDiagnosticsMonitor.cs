using System.Diagnostics;


namespace CydaNia.Diagnostics
{
	/// <summary>
	/// Define the semantics of a Diagnostics Sink.
	/// </summary>
	public interface IDiagnosticsMonitor
	{
		/// <summary>
		/// Write a Trace Record into the underlying sink.
		/// </summary>
		void Write(TraceRecord record);
	}
}
