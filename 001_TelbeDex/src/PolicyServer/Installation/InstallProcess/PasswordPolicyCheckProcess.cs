using System;
using System.Linq;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.AdminTypes;
using CydaNia.Diagnostics;

namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    /// <summary>
    /// Checks a password against the password policy that SQL Server Express applies to its logins
    /// (the Windows complexity rules): 8 characters or more, from three of upper case, lower case, digits and symbols.
    /// </summary>
    public class PasswordPolicyCheckProcess : MonitoredProcess
    {
        private readonly string _password;

        public PasswordPolicyCheckProcess(string password)
            : base(5, NonBrandedResources.VerifyingPasswordPolicy)
        {
            _password = password;
        }

        public string PasswordErrorMessage { get; private set; }

        protected override void OnProcessRun()
        {
            // The last kind counts any character that is neither a letter nor a digit, spaces
            // included. A letter that is neither upper nor lower case counts toward no kind.
            var kinds = new Func<char, bool>[] { char.IsUpper, char.IsLower, char.IsDigit, c => !char.IsLetterOrDigit(c) };
            // Length is checked first, so a short password reports only the length message. A null
            // password throws here.
            if (_password.Length < 8)
            {
                Refuse(PsStatusCode.PsSaveToDbFailSaPasswordLength, NonBrandedResources.PasswordPolicyLength);
            }
            // For example, "abcDEF12" has three kinds and passes, while "abcdefgh" has one and
            // fails.
            if (kinds.Count(kind => _password.Any(kind)) < 3)
            {
                Refuse(PsStatusCode.PsSaveToDbFailSaPasswordChar, NonBrandedResources.PasswordPolicyCharacters);
            }
        }

        /// <summary>
        /// The message is stored before the throw so a caller that catches the exception can still
        /// read it.
        /// </summary>
        private void Refuse(PSException reason, string message)
        {
            PasswordErrorMessage = message;
            throw new PolicyServerException(reason, message);
        }
    }
}
