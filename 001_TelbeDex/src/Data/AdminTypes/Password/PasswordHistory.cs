using System;

namespace CydaNia.Data.AdminTypes.Password
{
    /// <summary>
    /// A password a user had before, kept so that it is not chosen again: a row of the PasswordHistory table.
    /// </summary>
    public class PasswordHistory
    {
        /// <param name="passwordIndex">The UserGroupPassword row the password belonged to.</param>
        /// <param name="encryptedPassword">The password, encrypted with the enterprise's key, in Base64.</param>
        /// <param name="modTimeStamp">When the password was set.</param>
        public PasswordHistory(int passwordIndex, string encryptedPassword, DateTime modTimeStamp)
        {
            // Nothing is checked or converted here; the values are kept exactly as passed.
            PasswordIndex = passwordIndex;
            EncryptedPassword = encryptedPassword;
            ModTimeStamp = modTimeStamp;
        }

        /// <summary>
        /// The setters are private, so a loaded history entry cannot be changed after construction.
        /// </summary>
        public int PasswordIndex { get; private set; }

        public string EncryptedPassword { get; private set; }

        /// <summary>
        /// Its DateTime Kind is whatever the caller passed.
        /// </summary>
        public DateTime ModTimeStamp { get; private set; }
    }
}
