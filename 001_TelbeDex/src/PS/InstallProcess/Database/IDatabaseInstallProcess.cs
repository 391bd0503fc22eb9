using CydaNia.Configuration.InstallProcesses;

namespace CydaNia.PS.InstallProcess.Database
{
    /// <summary>
    /// Installs or upgrades one database, reporting its progress to a status queue.
    /// </summary>
    public interface IDatabaseInstallProcess
    {
        int WaitTime { get; }

        string WaitMessage { get; }

        /// <summary>
        /// Progress is reported only through the given queue.
        /// </summary>
        void Run(MonitoredProcessStatusQueue processStatusQueue);
    }
}
