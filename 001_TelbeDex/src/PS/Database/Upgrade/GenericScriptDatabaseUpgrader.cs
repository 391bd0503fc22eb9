/*
 * Upgrades a primary database and a log database from one starting version, in that order, by
 * running update scripts through a DatabaseScriptRunner for each. Both runners report through the
 * shared status queue and return a resource name, from which the version reached is parsed. The
 * primary result is computed but only the log database's resulting version is returned.
 */
using CydaNia.Configuration.InstallProcesses;
using System;
using System.Text;

namespace CydaNia.PS.Database.Upgrade
{
    public class GenericScriptDatabaseUpgrader : IDatabaseUpgrader
    {
        private readonly IDatabaseClass _primaryDatabase;
        private readonly IDatabaseClass _logDatabase;
        private readonly MonitoredProcessStatusQueue _processStatusQueue;
        private readonly Version _fromVersion;

        public GenericScriptDatabaseUpgrader(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion)
        {
            _primaryDatabase = primaryDatabase;
            _logDatabase = logDatabase;
            _processStatusQueue = processStatusQueue;
            _fromVersion = fromVersion;
        }

        public Version Upgrade()
        {
            var primaryRunner = new DatabaseScriptRunner(_primaryDatabase, _processStatusQueue, "CydaNiaDB");
            var resourceName = primaryRunner.ExecuteUpdateScripts(_fromVersion, "CydaNiaDBSQLData");
            var updatedPSVersion = ParseNextVersion(resourceName, _fromVersion.ToString());

            var logRunner = new DatabaseScriptRunner(_logDatabase, _processStatusQueue, "CydaNiaLog");
            // The log runner is given the same _fromVersion as the primary runner, not the version
            // the primary upgrade reached.
            resourceName = logRunner.ExecuteUpdateScripts(_fromVersion, "CydaNiaLogSQLData");
            var updatedLogVerion = ParseNextVersion(resourceName, _fromVersion.ToString());

            return updatedLogVerion;
        }

        private static Version ParseNextVersion(string resourceName, string currentVersionText)
        {
            var versionPieces = new StringBuilder();
            // Adding the length plus 4 for ".to." puts startIndex just past that marker, e.g.
            // "Upgrade.1.2.to.1.3.sql" with current "1.2" continues at "1.3.sql", whose pieces "1"
            // and "3" give 1.3.
            var startIndex = resourceName.IndexOf(currentVersionText + ".to.") + currentVersionText.Length + 4;

            //Skip anything other than numbers
            foreach (string value in resourceName.Substring(startIndex).Split('.'))
            {
                if (value.IndexOfAny("0123456789".ToCharArray()) == 0)
                {
                    versionPieces.Append(value + ".");
                }
            }

            //Remove the last "."
            if (versionPieces.ToString().EndsWith("."))
            {
                versionPieces.Remove(versionPieces.Length - 1, 1);
            }

            return new Version(versionPieces.ToString());
        }
    }
}
