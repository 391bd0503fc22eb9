using System;

namespace CydaNia.PS.Database.Upgrade
{
    /// <summary>
    /// One step of the database upgrade: it runs and returns the version the databases are at afterwards,
    /// or null when no step is left.
    /// </summary>
    public interface IDatabaseUpgrader
    {
        /// <summary>
        /// The upgraders here return their target version even when the step is skipped.
        /// </summary>
        Version Upgrade();
    }
}
