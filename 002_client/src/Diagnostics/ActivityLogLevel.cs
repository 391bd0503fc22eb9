using System;


using CydaNia.Diagnostics;

namespace CydaNia.Diagnostics
{
    /// <summary>
    /// Define the severity level associated with the trace records.
    /// </summary>
    public enum ActivityLogLevel
    {
        /// <summary >
        /// Indicates that the logged records are associated with debug level traces.
        /// </summary >
        Debug,

        /// <summary >
        /// Indicates that the logged records are associated with trace level traces.
        /// </summary >
        Trace,

        /// <summary >
        /// Indicates that the logged records are associated with information level traces.
        /// </summary >
        Information,

        /// <summary >
        /// Indicates that the logged records are associated with warning level traces.
        /// </summary >
        Warning,

        /// <summary >
        /// Indicates that the logged records are associated with exception level traces.
        /// </summary >
        Exception,

        /// <summary >
        /// Indicates that the logged records are associated with fatal exception level traces.
        /// </summary >
        FatalException,

        /// <summary >
        /// Logging is turned off.
        /// </summary >
        NoLogging,

        /// <summary >
        /// Indicates that the logged records are setup progress notifications, at information level.
        /// </summary >
        Notify = Information,

        /// <summary >
        /// Indicates that the logged records are low importance traces, at trace level.
        /// </summary >
        Low = Trace,

        /// <summary >
        /// Indicates that the logged records are noncritical problems, at warning level.
        /// </summary >
        Noncritical = Warning,

        /// <summary >
        /// Indicates that the logged records are errors, at exception level.
        /// </summary >
        Error = Exception


    }
}
