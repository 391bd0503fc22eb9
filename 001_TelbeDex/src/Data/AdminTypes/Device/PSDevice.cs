namespace CydaNia.Data.AdminTypes.Device
{
    /// <summary>
    /// A device of an enterprise: a row of the Device table.
    /// </summary>
    public class PSDevice
    {
        /// <summary>
        /// The Device row's name, taken as given; nothing here checks it for null or empty.
        /// </summary>
        public string DeviceName { get; set; }
    }
}
