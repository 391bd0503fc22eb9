using CydaNia.Diagnostics;

namespace CydaNia.Configuration.InstallProcesses
{
    /// <summary>
    /// Where a database process reports its progress: the running MonitoredProcess's OnProcessStatus.
    /// </summary>
    public delegate void MonitoredProcessStatusQueue(TraceMessage message, params object[] substitutions);
}
