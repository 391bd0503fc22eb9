namespace CydaNia.Diagnostics
{
    /// <summary>
    /// The installer's names for the trace messages the database upgrade steps report.
    /// </summary>
    public static class InstallerTraceMessage
    {
        /// <summary>"Upgrading the database to version {0}."</summary>
        public const TraceMessage UPGRADING_DB_TO_VERSION = TraceMessage.UpgradingDatabaseToVersion;

        /// <summary>"Database upgrade error: {0}", with the exception's text.</summary>
        public const TraceMessage UPGRADE_DATABASE_EXCEPTION = TraceMessage.DatabaseUpgradeError;
    }
}
