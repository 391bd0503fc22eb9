using CydaNia.Diagnostics;

namespace MALocalization
{
    /// <summary>
    /// The provider's names for the trace messages the database upgrade steps report.
    /// </summary>
    public static class ProviderMsg
    {
        /// <summary>"Upgrading the database to version {0}."</summary>
        public const TraceMessage kUpgradingData = TraceMessage.UpgradingDatabaseToVersion;

        /// <summary>"{0}": the text given.</summary>
        public const TraceMessage kGeneric = TraceMessage.GenericMessage;
    }
}
