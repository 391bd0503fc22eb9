namespace CydaNia.Data.AdminTypes.Enterprise
{
    /// <summary>
    /// An enterprise of the Policy Server: a row of the Enterprise table.
    /// </summary>
    public class PSEnterprise
    {
        /// <summary>Enterprise.EnterpriseIndex.</summary>
        public int Index { get; set; }
    }
}
