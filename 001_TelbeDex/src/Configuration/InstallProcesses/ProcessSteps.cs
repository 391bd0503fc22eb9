namespace CydaNia.Configuration.InstallProcesses
{
    /// <summary>
    /// Steps of the setup, numbered from 1.
    /// </summary>
    public enum ProcessSteps
    {
        /// <summary>
        /// Numbering starts at 1, so a zero value names no step.
        /// </summary>
        SetServiceLogonFirstPass = 1
    }
}
