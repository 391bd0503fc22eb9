namespace CydaNia.Data.ClientTypes.Device
{
    /// <summary>
    /// The version of the client communication protocol a data processor's caller speaks.
    /// </summary>
    public enum ClientCommVersion
    {
        /// <summary>
        /// Each version has its own number; a new version needs an unused one, so existing values
        /// keep their meaning.
        /// </summary>
        v2_20_00 = 1,
        Version4Dot0Dot1 = 2,
        DeviceCommV5 = 3,
        Version6 = 4,
        V7_0 = 5
    }
}
