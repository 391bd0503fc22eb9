namespace CydaNia.Data.ClientTypes.Audit
{
    /// <summary>
    /// The severity of an audit log record, stored as its six-digit SeverityID.
    /// </summary>
    public enum AuditSeverity
    {
        /// <summary>
        /// The stored SeverityID; changing it detaches existing records from this severity.
        /// </summary>
        Information = 100004
    }
}
