using CydaNia.Diagnostics;

// Posts two records: a live monitor, the trace file and the event log receive them as their preferences pass them
static class Program
{
	static void Main()
	{
		Logging.Post(TraceCategory.Installer, ActivityLogLevel.Information, TraceMessage.CheckingServerVersion);
		Logging.Post(TraceCategory.Installer, ActivityLogLevel.Warning, TraceMessage.AddingLoginToDatabase, "app", "CydaNiaDB");
	}
}
