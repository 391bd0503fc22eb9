namespace CydaNia.Data.AdminTypes
{
    /// <summary>
    /// The administrator connection a data processor works for. The setup program works for no logged-on
    /// administrator, so it passes a new, empty one.
    /// </summary>
    public class AdminConnectionInfo
    {
    }
}
