namespace CydaNia.Data.AdminTypes.User
{
    /// <summary>
    /// A user of an enterprise: a row of the CydaNiaUser table.
    /// </summary>
    public class CydaNiaUser
    {
        /// <summary>
        /// Both indexes are 0 until set, and an unset EnterpriseUserType is 0, an ordinary user.
        /// </summary>
        public int UserIndex { get; set; }

        public int EnterpriseIndex { get; set; }

        /// <summary>The user's role in the enterprise (CydaNiaUser.UserType).</summary>
        public UserType EnterpriseUserType { get; set; }
    }
}
