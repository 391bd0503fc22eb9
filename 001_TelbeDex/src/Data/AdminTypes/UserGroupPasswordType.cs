namespace CydaNia.Data.AdminTypes
{
    /// <summary>
    /// The UserGroupPassword.PasswordType values, as the administration code names them (see PasswordType).
    /// </summary>
    public enum UserGroupPasswordType
    {
        /// <summary>
        /// Must equal PasswordType.UserPassword, because both name the same stored value.
        /// </summary>
        USER_PASSWORD = 1
    }
}
