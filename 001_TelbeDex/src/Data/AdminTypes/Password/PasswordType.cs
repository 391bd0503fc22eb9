namespace CydaNia.Data.AdminTypes.Password
{
    /// <summary>
    /// How a user proves who they are in a group (UserGroupPassword.PasswordType); 0 is no password of their own.
    /// </summary>
    public enum PasswordType
    {
        /// <summary>
        /// No member is 0, so a stored 0 (no password of their own) casts to an unnamed value.
        /// </summary>
        UserPassword = 1,
        PublicKey = 2
    }
}
