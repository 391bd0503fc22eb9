/*
 * Turns installer arguments of the form name=value into a dictionary with lowercase keys, then
 * reads typed installation settings from it: target IIS sites, a service port, certificate
 * options, SQL Server logons for the primary and log databases, enterprise credentials with
 * license data, and the Windows account for services. Every getter lowercases the resource key
 * name before lookup to match the lowercasing done by GetInstallParameterDictionary, so that
 * dictionary must be built first and passed in. Some credentials may instead arrive base64-encoded
 * and encrypted and go through DecryptParameter, with the encrypted form taking precedence over
 * the plain one. The log-database logins use the matching primary login as their fallback, so the
 * primary one has to be resolved first. Absent settings fall back to built-in defaults or null,
 * except the required primary passwords and a partly given service account, which throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CydaNia.Configuration.Installation.IIs;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.License;
using CydaNia.Data.ClientTypes;
using System.Text;
using CydaNia.Security.Cryptography;

namespace CydaNia.Configuration.Installation
{
    public static class InstallParameterHelper
    {
        /// <summary>
        /// Server name used when no database server parameter is given, and the host of the default
        /// IIS web service.
        /// </summary>
        const string DefaultServerLocation = "localhost";
        /// <summary>
        /// User name for admin logins when neither a plain nor an encrypted admin user name
        /// parameter is supplied.
        /// </summary>
        const string DefaultAdminLoginUser = "sa";
        /// <summary>
        /// User name for application logins when neither a plain nor an encrypted application user
        /// name parameter is supplied.
        /// </summary>
        const string DefaultApplicationLoginUser = "madb";
        
        public const string PrimaryDatabaseName = "CydaNiaDB";
        public const string LogDatabaseName = "CydaNiaLog";

        /// <summary>
        /// IIS site name used by both target-site getters when their parameter is absent.
        /// </summary>
        const string DefaultWebSite = "Default Web Site";

        /// <summary>
        /// Shared key handed to the AES provider for every encrypted parameter in DecryptParameter.
        /// </summary>
        static readonly byte[] parameterCryptoKey = new byte[32];

        public static IIsWebService GetDefaultWebService()
        {
     

            // Always targets the local machine; callers pass the result to the target-site getters
            // to resolve a site.
            return new IIsWebService(DefaultServerLocation);

        }

        public static IIsWebServer GetWebServiceTargetSite(Dictionary<string, string> parameters, IIsWebService webService)
        {


            var webSite = DefaultWebSite;
            
            // Dictionary keys are lowercased when parsed, so the resource name is lowercased here
            // too, or the lookup would miss.
            if (parameters.ContainsKey(NonBrandedResources.WebServiceTargetSiteName.ToLower()))
            {
                

                webSite = parameters[NonBrandedResources.WebServiceTargetSiteName.ToLower()];

                // Only a value that begins with a quote is trimmed, and Trim then strips every
                // leading and trailing quote character, so "My Site" becomes My Site.
                if(webSite.StartsWith("\""))
                    webSite = webSite.Trim(new char[]{'"'});
            }

            // The chosen name, default or supplied, is resolved to a site by the web service.
            return webService.GetWebServer(webSite);

        }

        public static int GetTmeeServicePortNumber(Dictionary<string, string> parameters)
        {
 
            // Port used when the parameter is absent.
            var portNumber = 8080;
            
            if (parameters.ContainsKey(NonBrandedResources.TmeeServicePortNumber.ToLower()))
            {
                

                // Int32.Parse throws FormatException for non-numeric text and OverflowException
                // for values outside the int range.
                portNumber = Int32.Parse(parameters[NonBrandedResources.TmeeServicePortNumber.ToLower()]);
            }

            return portNumber;

        }

        public static bool InstallCertificate(Dictionary<string, string> parameters)
        {
 
            // Certificate installation is on unless the flag says otherwise.
            var install = true;

            if (parameters.ContainsKey(NonBrandedResources.InstallCert.ToLower()))
            {


                // Boolean.Parse accepts True or False in any letter case, ignoring surrounding
                // whitespace; any other text throws FormatException.
                install = Boolean.Parse(parameters[NonBrandedResources.InstallCert.ToLower()]);
            }

            return install;

        }

        public static string GetCertificatePath(Dictionary<string, string> parameters)
        {

            // Stays null when no path is supplied, and callers must handle that.
            string path = null;

            if (parameters.ContainsKey(NonBrandedResources.CertPath.ToLower()))
            {
                

                path = parameters[NonBrandedResources.CertPath.ToLower()];

                // Same quote rule as for site names: a leading quote causes all surrounding quote
                // characters to be stripped.
                if (path.StartsWith("\""))
                    path = path.Trim(new char[] { '"' });

            }

            return path;

        }

        public static string GetCertPassword(Dictionary<string, string> parameters)
        {
 
            // Returned as given; unlike the logon passwords, this parameter has no encrypted form
            // here.
            string certpassword = null;

            if (parameters.ContainsKey(NonBrandedResources.CertPassword.ToLower()))
            {
                certpassword = parameters[NonBrandedResources.CertPassword.ToLower()];
            }
            
            return certpassword;

        }


        /// <summary>
        /// Same lookup, default site and quote handling as GetWebServiceTargetSite, but reads the
        /// wireless service site parameter.
        /// </summary>
        public static IIsWebServer GetWirelessServiceTargetSite(Dictionary<string, string> parameters, IIsWebService webService)
        {


            var webSite = DefaultWebSite;

            if (parameters.ContainsKey(NonBrandedResources.WirelessServiceTargetSiteName.ToLower()))
            {

                webSite = parameters[NonBrandedResources.WirelessServiceTargetSiteName.ToLower()];

                if(webSite.StartsWith("\""))
                    webSite = webSite.Trim(new char[]{'"'});
            }

            return webService.GetWebServer(webSite);

        }


        public static SqlServerLogon GetPrimaryApplicationDatabaseLogin(Dictionary<string, string> parameters)
        {
            // Defaults are set first and later checks overwrite them in order, so an encrypted
            // user name wins over a plain one when both are given.
            var username = DefaultApplicationLoginUser;
            
            var server = DefaultServerLocation;

            if (parameters.ContainsKey(NonBrandedResources.PrimaryDbServerName.ToLower()))
            {
                server = parameters[NonBrandedResources.PrimaryDbServerName.ToLower()];

            }

            if (parameters.ContainsKey(NonBrandedResources.PrimaryDbApplicationUserName.ToLower()))
            {
                username = parameters[NonBrandedResources.PrimaryDbApplicationUserName.ToLower()];
            }

            if(parameters.ContainsKey(NonBrandedResources.PrimaryDbApplicationUserNameEncrypted.ToLower()))
            {
                username = DecryptParameter(parameters[NonBrandedResources.PrimaryDbApplicationUserNameEncrypted.ToLower()]);
            }

            string password;
            // The encrypted password takes precedence over the plain one; with neither present,
            // ArgumentNullException is thrown carrying the lowercased plain parameter name.
            if (parameters.ContainsKey(NonBrandedResources.PrimaryDbApplicationPasswordEncrypted.ToLower()))
                password = DecryptParameter(parameters[NonBrandedResources.PrimaryDbApplicationPasswordEncrypted.ToLower()]);
            else if (parameters.ContainsKey(NonBrandedResources.PrimaryDbApplicationPassword.ToLower()))
                password = parameters[NonBrandedResources.PrimaryDbApplicationPassword.ToLower()];
            else
                throw new ArgumentNullException(NonBrandedResources.PrimaryDbApplicationPassword.ToLower());

            return new SqlServerLogon(server, username, password);

        }

        public static SqlServerLogon GetLogApplicationDatabaseLogin(Dictionary<string, string> parameters, SqlServerLogon primaryApplicationDatabaseLogin)
        {

            // Each field falls back to the matching field of the primary application login, so a
            // log database on the same server with the same account needs no extra parameters.
            string server;
            if (parameters.ContainsKey(NonBrandedResources.LogDbServerName.ToLower()))
                server = parameters[NonBrandedResources.LogDbServerName.ToLower()];
            else
                server = primaryApplicationDatabaseLogin.Server;

            string username;
            // Order of precedence is encrypted, then plain, then the primary login's user name.
            if (parameters.ContainsKey(NonBrandedResources.LogDbApplicationUserNameEncrypted.ToLower()))
                username = DecryptParameter(parameters[NonBrandedResources.LogDbApplicationUserNameEncrypted.ToLower()]);
            else if (parameters.ContainsKey(NonBrandedResources.LogDbApplicationUserName.ToLower()))
                username = parameters[NonBrandedResources.LogDbApplicationUserName.ToLower()];
            else
                username = primaryApplicationDatabaseLogin.UserName;

            string password;
            if (parameters.ContainsKey(NonBrandedResources.LogDbApplicationPasswordEncrypted.ToLower()))
                password = DecryptParameter(parameters[NonBrandedResources.LogDbApplicationPasswordEncrypted.ToLower()]);
            else if (parameters.ContainsKey(NonBrandedResources.LogDbApplicationPassword.ToLower()))
                password = parameters[NonBrandedResources.LogDbApplicationPassword.ToLower()];
            else
                password = primaryApplicationDatabaseLogin.Password;

            return new SqlServerLogon(server, username, password);

        }

        /// <summary>
        /// Resolves the same way as the application login, but uses the admin parameters and the
        /// admin default user, and accepts any IDictionary.
        /// </summary>
        public static SqlServerLogon GetPrimaryAdminDatabaseLogin(IDictionary<string, string> parameters)
        {
            var username = DefaultAdminLoginUser;
            
            var server = DefaultServerLocation;

            if (parameters.ContainsKey(NonBrandedResources.PrimaryDbServerName.ToLower()))
            {
                server = parameters[NonBrandedResources.PrimaryDbServerName.ToLower()];
            }

            if (parameters.ContainsKey(NonBrandedResources.PrimaryDbAdminUserName.ToLower()))
            {
                username = parameters[NonBrandedResources.PrimaryDbAdminUserName.ToLower()];
            }

            if (parameters.ContainsKey(NonBrandedResources.PrimaryDbAdminUserNameEncrypted.ToLower()))
            {
                username = DecryptParameter(parameters[NonBrandedResources.PrimaryDbAdminUserNameEncrypted.ToLower()]);
            }

            string password;
            if (parameters.ContainsKey(NonBrandedResources.PrimaryDbAdminPasswordEncrypted.ToLower()))
                password = DecryptParameter(parameters[NonBrandedResources.PrimaryDbAdminPasswordEncrypted.ToLower()]);
            else if (parameters.ContainsKey(NonBrandedResources.PrimaryDbAdminPassword.ToLower()))
                password = parameters[NonBrandedResources.PrimaryDbAdminPassword.ToLower()];
            else
                throw new ArgumentNullException(NonBrandedResources.PrimaryDbAdminPassword.ToLower());

            return new SqlServerLogon(server, username, password);

        }

        public static SqlServerLogon GetLogAdminDatabaseLogin(IDictionary<string, string> parameters, SqlServerLogon primaryAdminDatabaseLogin)
        {
           var server = DefaultServerLocation;

            if (parameters.ContainsKey(NonBrandedResources.LogDbServerName.ToLower()))
            {
                server = parameters[NonBrandedResources.LogDbServerName.ToLower()];
            }
            else
            {
                // Falls back to the primary admin login's server rather than the default assigned
                // above.
                server = primaryAdminDatabaseLogin.Server;
            }

            string username;
            // Order of precedence is encrypted, then plain, then the primary admin login's value;
            // the password below follows the same order.
            if (parameters.ContainsKey(NonBrandedResources.LogDbAdminUserNameEncrypted.ToLower()))
                username = DecryptParameter(parameters[NonBrandedResources.LogDbAdminUserNameEncrypted.ToLower()]);
            else if (parameters.ContainsKey(NonBrandedResources.LogDbAdminUserName.ToLower()))
                username = parameters[NonBrandedResources.LogDbAdminUserName.ToLower()];
            else
                username = primaryAdminDatabaseLogin.UserName;

            string password;
            if (parameters.ContainsKey(NonBrandedResources.LogDbAdminPasswordEncrypted.ToLower()))
                password = DecryptParameter(parameters[NonBrandedResources.LogDbAdminPasswordEncrypted.ToLower()]);
            else if (parameters.ContainsKey(NonBrandedResources.LogDbAdminPassword.ToLower()))
                password = parameters[NonBrandedResources.LogDbAdminPassword.ToLower()];
            else
                password = primaryAdminDatabaseLogin.Password;

            return new SqlServerLogon(server, username, password);

        }

        public static EnterpriseCredentials GetEnterpriseCredentials(Dictionary<string, string> parameters)
        {
            // Each value stays null when absent; CreateEnterpriseCredentials decides whether that
            // still yields credentials.
            string enterpriseName = null;
            string userName = null;
            string password = null;
            string activationCode = null;

            if (parameters.ContainsKey(NonBrandedResources.EnterpriseName.ToLower()))
                enterpriseName = parameters[NonBrandedResources.EnterpriseName.ToLower()];

            if (parameters.ContainsKey(NonBrandedResources.EntAdminUserName.ToLower()))
                userName = parameters[NonBrandedResources.EntAdminUserName.ToLower()];
            
            if (parameters.ContainsKey(NonBrandedResources.EntAdminPassword.ToLower()))
                password = parameters[NonBrandedResources.EntAdminPassword.ToLower()];

            if (parameters.ContainsKey(NonBrandedResources.ActivationCode.ToLower()))
                activationCode = parameters[NonBrandedResources.ActivationCode.ToLower()];

            return CreateEnterpriseCredentials(enterpriseName, userName, password, activationCode);
        }

        static EnterpriseCredentials CreateEnterpriseCredentials(string enterpriseName, string userName, string password, string activationCode)
        {
            // Enterprise name, user name and password are all required; if any is null or empty,
            // null is returned instead of an exception.
            if (String.IsNullOrEmpty(enterpriseName) ||
                String.IsNullOrEmpty(userName) ||
                String.IsNullOrEmpty(password))
                return null;

            // This starting value stays in place when a supplied activation code fails validation,
            // and isValidLicense below then judges it.
            var licenseInfo = new PrLicensingModule.PrLicenseInfo();

            // An empty or missing activation code selects the trial license.
            if (String.IsNullOrEmpty(activationCode))
                licenseInfo = PrLicenseAnalyzer.TrialLicenseInfo;
            else
            {
                var validator = new ActivationCodeValidator(activationCode);
                if (validator.Validate())
                    licenseInfo = validator.ValidedLicenseInfo;
            }

            // Credentials are built only from a license the analyzer accepts, copying in its
            // enable status, expiry, grace days, AC and seat count; otherwise null is returned, as
            // for missing fields.
            if (PrLicenseAnalyzer.isValidLicense(licenseInfo))
            {
                var applicationEnableStatus = PrLicenseAnalyzer.ApplicationsEnableStatus(licenseInfo);
                var expireDate = PrLicenseAnalyzer.ExpiredDate(licenseInfo);
                int gracePeriodDays = PrLicenseAnalyzer.GracePeriodDays(licenseInfo);
                return new EnterpriseCredentials(enterpriseName, userName, password, applicationEnableStatus,
                                          expireDate, gracePeriodDays, licenseInfo.AC, licenseInfo.SeatsNumber);
            }

            return null;
        }

        public static CydaNia.Data.ClientTypes.WindowsCredentials GetServiceLogin(Dictionary<string, string> parameters)
        {

            // Any one of the five service-account keys switches to an explicit account; with none
            // of them present, services get System credentials.
            if (parameters.ContainsKey(NonBrandedResources.ServiceAccountDomain.ToLower()) ||
                parameters.ContainsKey(NonBrandedResources.ServiceAccountUserName.ToLower()) ||
                parameters.ContainsKey(NonBrandedResources.ServiceAccountUserNameEncrypted.ToLower()) ||
                parameters.ContainsKey(NonBrandedResources.ServiceAccountPassword.ToLower()) ||
                parameters.ContainsKey(NonBrandedResources.ServiceAccountPasswordEncrypted.ToLower()))
            {
                string domain = null;
                string userName = null;
                string password = null;

                if (parameters.ContainsKey(NonBrandedResources.ServiceAccountDomain.ToLower()))
                {
                    domain = parameters[NonBrandedResources.ServiceAccountDomain.ToLower()];
                }

                if (parameters.ContainsKey(NonBrandedResources.ServiceAccountUserName.ToLower()))
                {
                    userName = parameters[NonBrandedResources.ServiceAccountUserName.ToLower()];
                }

                // Encrypted forms are read after the plain ones, so they override them when both
                // are present.
                if (parameters.ContainsKey(NonBrandedResources.ServiceAccountUserNameEncrypted.ToLower()))
                {
                    userName = DecryptParameter(parameters[NonBrandedResources.ServiceAccountUserNameEncrypted.ToLower()]);
                }

                if (parameters.ContainsKey(NonBrandedResources.ServiceAccountPassword.ToLower()))
                {
                    password = parameters[NonBrandedResources.ServiceAccountPassword.ToLower()];
                }

                if (parameters.ContainsKey(NonBrandedResources.ServiceAccountPasswordEncrypted.ToLower()))
                {
                    password = DecryptParameter(parameters[NonBrandedResources.ServiceAccountPasswordEncrypted.ToLower()]);
                }

                // Once any account key is present, domain, user name and password must all be
                // non-empty; for example, a user name and password with no domain throws
                // ArgumentNullException.
                if (String.IsNullOrEmpty(domain) || String.IsNullOrEmpty(userName) || String.IsNullOrEmpty(password))
                    throw new ArgumentNullException();

                return new CydaNia.Data.ClientTypes.WindowsCredentials(userName, password, domain, CydaNia.Data.ClientTypes.WindowsLogonType.NewCredentials);

                
            }

            // Reached only when no service-account parameter is present at all.
            return new CydaNia.Data.ClientTypes.WindowsCredentials(WindowsLogonType.System);
        }

        public static Dictionary<string, string> GetInstallParameterDictionary(string[] args)
        {
            var dictionary = new Dictionary<string, string>();

            // A null args array yields an empty dictionary, so the getters see no parameters.
            if (args != null)
            {
                foreach (var arg in args)
                {
                    // Splits at the first '=', so the value may contain '=': Name=a=b gives key
                    // name and value a=b. Arguments without '=' or starting with it are skipped,
                    // and only the key is lowercased.
                    var equalsIndex = arg.IndexOf("=");
                    if (equalsIndex > 0)
                        dictionary.Add(arg.Substring(0, equalsIndex).ToLower(), arg.Substring(equalsIndex + 1));
                }
            }

            return dictionary;
        }

        static string DecryptParameter(string parameter)
        {
            var crypto = CryptoProvider.Aes;
            // The parameter's first character is dropped before base64 decoding; the rest is
            // decrypted with the shared key and the bytes are read as UTF-16 (Encoding.Unicode).
            // Invalid base64 throws FormatException.
            var decryptedBytes = crypto.Decrypt(Convert.FromBase64String(parameter.Substring(1)), parameterCryptoKey);
            return Encoding.Unicode.GetString(decryptedBytes);
        }

    }
}
