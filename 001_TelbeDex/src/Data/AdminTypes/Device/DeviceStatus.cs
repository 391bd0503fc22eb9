namespace CydaNia.Data.AdminTypes.Device
{
    /// <summary>
    /// The state of a device (Device.DeviceStatus); 0 is active, 1 the other state of the legacy StatusFlag.
    /// </summary>
    public enum DeviceStatus
    {
        /// <summary>A kill command has been issued to the device.</summary>
        OutForKill = 2,

        /// <summary>The device has confirmed the kill command.</summary>
        Killed = 3
    }
}
