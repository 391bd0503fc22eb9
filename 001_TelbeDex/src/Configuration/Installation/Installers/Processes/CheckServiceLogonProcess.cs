/*
 * Runs as a monitored install step that checks the service logon account by opening an LDAP
 * connection to that account's domain with basic authentication, and fails the step with a
 * domain-user validation error when no connection is made.
 */
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;
using CydaNia.Diagnostics;
using C = CydaNia.DirectoryServices;

namespace CydaNia.Configuration.Installation.Installers.Processes
{
    /// <summary>
    /// Verifies that the service logon credentials can connect to the domain directory.
    /// </summary>
    public class CheckServiceLogonProcess : MonitoredProcess
    {
        private readonly WindowsCredentials _serviceLogon;

        /// <summary>
        /// Registers the step under the first service-logon step number with its status text.
        /// </summary>
        public CheckServiceLogonProcess(WindowsCredentials serviceLogon) : base((int)ProcessSteps.SetServiceLogonFirstPass, NonBrandedResources.VerifyingServiceLogonPermissions)
        {
            _serviceLogon = serviceLogon;
        }

        private void ValidateCredentials()
        {
            var server = new C.LdapServer(_serviceLogon.Domain, C.LdapConstants.LDAP_NO_LIMIT, C.AuthenticationType.Basic, "", _serviceLogon.Username, _serviceLogon.Password);
            // The server is disposed on both paths, before returning or throwing.
            if (server.IsConnected())
            {
                server.Dispose();
                return;
            }
            server.Dispose();
            throw new PolicyServerException(PSException.DOMAIN_USER_VALIDATION);
        }

        protected override void OnProcessRun()
        {
            // Status is reported first, so progress shows even if validation throws.
            OnProcessStatus(TraceMessage.STOP_SERVICE_LOGON);
            ValidateCredentials();
        }
    }
}
