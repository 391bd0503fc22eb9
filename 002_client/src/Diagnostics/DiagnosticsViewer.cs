namespace CydaNia.Diagnostics
{
    /// <summary>
    /// Define the list of Viewers 
    /// </summary>
    public enum DiagnosticsViewer
    {
        /// <summary>
        /// Members number from zero by order; reordering changes their values.
        /// </summary>
        LiveMonitor,

        FileView,

        WindowsEventLog
    }
}
