using CydaNia.Diagnostics;

namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    /// <summary>
    /// Why a password is refused by the password policy of the SQL Server that setup installs.
    /// </summary>
    public static class PsStatusCode
    {
        /// <summary>
        /// Each reason is an alias of a PSException member, so comparing against either name
        /// matches the same value.
        /// </summary>
        public const PSException PsSaveToDbFailSaPasswordPolicy = PSException.PasswordDoesNotMeetSystemPolicy;
        public const PSException PsSaveToDbFailSaPasswordLength = PSException.PasswordTooShort;
        public const PSException PsSaveToDbFailSaPasswordChar = PSException.PasswordNotComplexEnough;
        public const PSException PsSaveToDbFailSaPasswordCharOrder = PSException.PasswordFilterError;
        public const PSException PsSaveToDbFailSaPasswordUsername = PSException.InvalidUserIDPassword;
        public const PSException PsSaveToDbFailSaPasswordHistory = PSException.UnableToSavePassword;
    }
}
