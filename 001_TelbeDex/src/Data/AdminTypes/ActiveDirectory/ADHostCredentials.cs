namespace CydaNia.Data.AdminTypes.ActiveDirectory
{
    /// <summary>
    /// The account the Policy Server synchronises with one Active Directory host.
    /// </summary>
    public class ADHostCredentials
    {
        /// <summary>
        /// Either value is null when its registry value is missing or is not a string.
        /// </summary>
        public string UserName { get; set; }

        public string UserPasscode { get; set; }
    }
}
