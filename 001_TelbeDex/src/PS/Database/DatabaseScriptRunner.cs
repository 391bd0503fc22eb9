/*
 * Runs SQL update scripts stored as resources in this assembly against one database and reports
 * each step to a status queue. ExecuteUpdateScripts selects resources whose names contain the
 * prefix and a "<fromVersion>.to." marker. It passes the text of each one to ProcessScriptFile,
 * which sends the text to ExecuteCommand either whole or one line at a time.
 */
using System;
using System.Reflection;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Diagnostics;
using CydaNia.Configuration.Installation.InstallProcess;

namespace CydaNia.PS.Database
{
	public class DatabaseScriptRunner
	{
		private readonly IDatabaseClass databaseClass;
		private readonly MonitoredProcessStatusQueue processStatusQueue;
		private readonly string databaseName;

		public DatabaseScriptRunner(IDatabaseClass databaseClass, MonitoredProcessStatusQueue processStatusQueue, string databaseName)
		{
			this.databaseClass = databaseClass;
			this.processStatusQueue = processStatusQueue;
			this.databaseName = databaseName;
		}

		[System.ComponentModel.Localizable(false)]
		public string ExecuteUpdateScripts(Version fromVersion, string resourcePrefix)
		{
			processStatusQueue.Invoke(TraceMessage.DatabaseBeginUpdateScriptProcessing, databaseName, fromVersion);
			var resources = Resource.GetResourceNamesContaining(Assembly.GetAssembly(GetType()), resourcePrefix, fromVersion + @".to.");

			foreach (var resourceName in resources)
			{
				// Cuts off everything before the prefix, so the status message shows the script
				// name starting at the prefix.
				var name = resourceName.Substring(resourceName.IndexOf(resourcePrefix));
				processStatusQueue.Invoke(TraceMessage.DatabaseExecutingUpdateScript, name);
				var scriptFileText = Resource.ReadText(Assembly.GetAssembly(GetType()), resourceName);
				ProcessScriptFile(scriptFileText);
			}

			// Gives back the first matching resource name, or null when no script matched
			// fromVersion and nothing ran.
			return resources.Length == 0 ? null : resources[0];
		}

		public void ProcessScriptFile(string scriptFileText)
		{
			var reader = new System.IO.StringReader(scriptFileText);

			// Text that begins with "-- Split SQL" runs one command per line, and the first
			// command is that marker line itself; any other text runs as a single command.
			var queryText = scriptFileText.StartsWith("-- Split SQL") ? reader.ReadLine() : reader.ReadToEnd();

			// The loop stops at the first empty line or at the end of the text, so lines after a
			// blank line are never executed; empty input runs nothing.
			while (!String.IsNullOrEmpty(queryText))
			{
				databaseClass.ExecuteCommand(queryText);
				queryText = reader.ReadLine();
			}
		}
	}
}
