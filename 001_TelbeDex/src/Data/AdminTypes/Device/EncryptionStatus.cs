namespace CydaNia.Data.AdminTypes.Device
{
    /// <summary>
    /// How far a device's encryption has got (Device.EncryptionStatus, Disk.EncryptionStatus).
    /// </summary>
    public enum EncryptionStatus
    {
        /// <summary>
        /// These numbers are what the EncryptionStatus columns hold, so they must stay fixed.
        /// </summary>
        No = 0,
        Yes = 1,
        InProgress = 2
    }
}
