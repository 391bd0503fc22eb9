using System;


namespace CydaNia.Diagnostics
{
    /// <summary>
    /// Define the category for the trace record.
    /// </summary>
    public enum TraceCategory
    {
        /// <summary >
        /// Category is assembly loader.
        /// </summary >
        AssemblyLoader,
        
        /// <summary >
        /// Category is attributes.
        /// </summary >
        Attributes,

        /// <summary >
        /// Category is audit log.
        /// </summary >
        AuditLog,

        /// <summary >
        /// Category is communications.
        /// </summary >
        Communications,

        /// <summary >
        /// Category is database.
        /// </summary >
        Database,

        /// <summary >
        /// Category is installer.
        /// </summary >
        Installer,

        /// <summary >
        /// Category is LDAP.
        /// </summary >
        Ldap,

        /// <summary >
        /// Category is log alerts.
        /// </summary >
        LogAlerts,

        /// <summary >
        /// Category is Management Console.
        /// </summary >
        ManagementConsole,

        /// <summary >
        /// Category is report management.
        /// </summary >
        Reporting,

        /// <summary >
        /// Category is SMS.
        /// </summary >
        SMS,

        /// <summary >
        /// Category is web service.
        /// </summary >
        WebService,

        /// <summary >
        /// Category is window service.
        /// </summary >
        WindowsService,

        /// <summary >
        /// Category is wireless services.
        /// </summary >
        WirelessService,

        /// <summary >
        /// Category is cryptography.
        /// </summary >
        Cryptography,

        /// <summary >
        /// Category is Management Console ESM
        /// </summary >
        ManagementConsoleESM,

        /// <summary >
        /// Category is AD Synchronization
        /// </summary >
        ADSynchronization,

        /// <summary>
        /// Category is diagnostics where there were issues with logging itself.
        /// </summary>
        Diagnostics,

        /// <summary >
        /// Category is the TMEE service.
        /// </summary >
        TMEEService,

        /// <summary >
        /// Category is the TMEE RESTful API.
        /// </summary >
        TMEEService_RESTfulInterface,

        /// <summary >
        /// Category is PrLicense.
        /// </summary >
        PrLicense,

        /// <summary >
        /// Category is KPI
        /// </summary >
        KPI,
        /// <summary >
        /// Category PurgeSchedule
        /// </summary >
        PurgeSchedule,

        /// <summary >
        /// Category is application.
        /// </summary >
        Application,

        /// <summary >
        /// Category is installation.
        /// </summary >
        CAT_INSTALLATION,

        /// <summary >
        /// Category is configuration.
        /// </summary >
        Configuration,

        /// <summary >
        /// Category is setup.
        /// </summary >
        CydaNiaSetup,

        /// <summary >
        /// Category is error.
        /// </summary >
        Error,

        /// <summary >
        /// Category is exception.
        /// </summary >
        Exception,

        /// <summary >
        /// Category is general.
        /// </summary >
        General,

        /// <summary >
        /// Category is Policy Server installation.
        /// </summary >
        InstallPs,

        /// <summary >
        /// Category is the last SQL status messages.
        /// </summary >
        LastSqlStatusMessages,

        /// <summary >
        /// Category is Policy Server database.
        /// </summary >
        PS_DATABASE,

        /// <summary >
        /// Category is Policy Server.
        /// </summary >
        PolicyServer,

        /// <summary >
        /// Category is program.
        /// </summary >
        Program,

        /// <summary >
        /// Category is server administration.
        /// </summary >
        ServerAdmin,

        /// <summary >
        /// Category is warning.
        /// </summary >
        Warning
    }
}
