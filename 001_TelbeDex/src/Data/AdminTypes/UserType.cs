namespace CydaNia.Data.AdminTypes
{
    /// <summary>
    /// The role of a user in the enterprise (CydaNiaUser.UserType) or in a group (UsersGroups.UserType); 0 is an
    /// ordinary user.
    /// </summary>
    public enum UserType
    {
        /// <summary>
        /// An ordinary user is 0, which has no member; such values still cast.
        /// </summary>
        Administrator = 1,
        HelpDesk = 2,
        Authorized = 3
    }
}
