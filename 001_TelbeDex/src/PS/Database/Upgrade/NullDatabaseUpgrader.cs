using System;
namespace CydaNia.PS.Database.Upgrade {
/// <summary>
/// No action will be performed during upgrade, useful for new installs.
/// </summary>
public class NullDatabaseUpgrader : IDatabaseUpgrader
{
    /// <summary>
    /// Returns null instead of a version because no scripts run.
    /// </summary>
    public Version Upgrade()
    {
        return null;
    }
}
}
