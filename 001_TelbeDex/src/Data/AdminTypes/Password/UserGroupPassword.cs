namespace CydaNia.Data.AdminTypes.Password
{
    /// <summary>
    /// A user's password in an enterprise (no group) or in one of its groups: a row of the UserGroupPassword table.
    /// </summary>
    public class UserGroupPassword
    {
        /// <param name="passwordIndex">The row's key; null for a password not stored yet.</param>
        public UserGroupPassword(int enterpriseIndex, int userIndex, int? passwordIndex)
        {
            EnterpriseIndex = enterpriseIndex;
            UserIndex = userIndex;
            PasswordIndex = passwordIndex;
        }

        /// <summary>
        /// Null until the row is stored; only the constructor sets it.
        /// </summary>
        public int? PasswordIndex { get; private set; }

        public int EnterpriseIndex { get; private set; }

        public int UserIndex { get; private set; }

        /// <summary>
        /// Null for a password of the enterprise itself rather than of one of its groups.
        /// </summary>
        public int? GroupIndex { get; set; }

        public string HashedPassword { get; set; }

        /// <summary>The user's certificate, for PasswordType.PublicKey.</summary>
        public byte[] PublicCert { get; set; }

        public byte[] SpecialValue { get; set; }

        /// <summary>
        /// Left unset it is 0, which no PasswordType member names.
        /// </summary>
        public PasswordType PasswordType { get; set; }

        public bool MustChangePassword { get; set; }
    }
}
