namespace CydaNia.Configuration.Installation.InstallProcess
{
    /// <summary>
    /// The Windows server versions the Policy Server knows; two spellings stand for one version in two places.
    /// </summary>
    public enum PolicyServerSupportedOperatingSystems
    {
        NotSupported,
        UnSupported = NotSupported,
        /// <summary>
        /// Members after an alias count on from it: Win2000 is 1, Win2012 is 6 and
        /// WindowsServer2016 is 8.
        /// </summary>
        Win2000,
        Win2003,
        Win2003_R2,
        Win2008,
        Win2008R2,
        Win2008_R2 = Win2008R2,
        Win2012,
        Win2012R2,
        WindowsServer2016
    }
}
