namespace CydaNia.Data.ClientTypes.Audit
{
    /// <summary>
    /// The category of an audit log record, stored as its six-digit CategoryID.
    /// </summary>
    public enum AuditCategory
    {
        /// <summary>
        /// The number is the stored CategoryID, so changing it detaches existing records.
        /// </summary>
        Initialize_System = 10015
    }
}
