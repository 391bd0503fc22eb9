/*
 * Runs the whole Policy Server installation as one monitored process. OnProcessRun stops the
 * services, optionally installs SQL Server Express and the FIPS components, and sets up both
 * databases. It then removes earlier web, client web and wireless service products and installs
 * the Windows service, ReportViewer, the client web service, the enterprise license, the
 * certificate, the TMEE service, the VC++ runtime and, when wanted, the management console. Each
 * installer is copied from ResourceBasePath to MsiDirectoryPath or the local application data
 * folder before it runs. The caller must fill in the public logons, target sites, ports and
 * credentials first, because the steps read them directly.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Microsoft.Win32;
using CydaNia.Configuration.Installation;
using CydaNia.Configuration.Installation.Installers;
using CydaNia.Configuration.Installation.Installers.Processes;
using CydaNia.Configuration.Installation.InstallProcess;
using CydaNia.Configuration.Installation.IIs;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Configuration.Installation.Windows;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Configuration.Properties;
using CydaNia.Data;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.Enterprise;
using CydaNia.Data.Types;
using CydaNia.Diagnostics;
using CydaNia.Diagnostics.Properties;
using MALocalization;

namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    /// <summary>
    /// Each InstalledProduct passed to the constructor stands for an earlier install. Its
    /// UninstallArgs are run with " /qn" before its replacement goes in. A null product, or one
    /// with empty UninstallArgs, skips that removal.
    /// </summary>
    public class PolicyServerInstallProcess : MsiInstallProcess
    {
        private readonly InstalledProduct _clientWebServiceInstalledProduct;
        private readonly InstalledProduct _webServiceInstalledProduct;
        private readonly InstalledProduct _windowsServiceInstalledProduct;
        private readonly InstalledProduct _wirelessServiceInstalledProduct;
        private readonly InstalledProduct _mmcInstalledProduct;
        private readonly InstalledProduct _tmeeServiceInstalledProduct;
        /// <summary>
        /// These two lists go to InstallUninstallFips only, and only when IsConsole is false.
        /// </summary>
        private readonly List<InstalledProduct> _mafipsl2CommonProduct;
        private readonly List<InstalledProduct> _tmfipsProduct;
        /// <summary>
        /// When true, the FIPS step is skipped and CheckIfRebootRequired shows no message box.
        /// </summary>
        public bool IsConsole;
        public bool RequireInstallSqlExpress;
        public bool RequireInstallMmc;
        public bool RequireInstallCertificate;
        public WindowsCredentials ServiceLogon { get; set; }
        public CydaNia.PS.InstallProcess.Database.IDatabaseInstallProcess LogDbInstallProcess;
        public CydaNia.PS.InstallProcess.Database.IDatabaseInstallProcess PrimaryDbInstallProcess;
        public SqlServerLogon PrimaryDatabaseAdminLogon { get; set; }
        public SqlServerLogon PrimaryDatabaseLogon { get; set; }
        public SqlServerLogon LogDatabaseAdminLogon { get; set; }
        public SqlServerLogon LogDatabaseLogon { get; set; }
        public IIsWebServer WebServiceTargetSite { get; set; }
        public IIsWebServer ClientWebServiceTargetSite { get; set; }
        public IIsWebServer WirelessServiceTargetSite { get; set; }
        public EnterpriseCredentials EnterpriseCredentials { get; set; }
        public WebSite WebSiteInfo { get; set; }
        private string _msiDirectoryPath;
        private string _resourceBasePath;
        public string CertificatePath;
        public string CertificatePassword;
        /// <summary>
        /// -1 means "not set". A ClientWebServicePort of -1 leaves the client site's port as it is.
        /// TmeeServicePort is sent to the TMEE MSI as its "port" property as it stands, so an unset
        /// value arrives there as "-1".
        /// </summary>
        public int WebServicePort = -1;
        public int ClientWebServicePort = -1;
        public int TmeeServicePort = -1;

         /// <summary>
         /// The 240 and the message passed to the base are used again by ResetWait in OnProcessRun,
         /// which re-arms the same wait after the database steps have replaced it.
         /// </summary>
         public PolicyServerInstallProcess(InstalledProduct windowsServiceInstalledProduct, InstalledProduct webServiceInstalledProduct, InstalledProduct wirelessServiceInstalledProduct, InstalledProduct clientWebServiceInstalledProduct, InstalledProduct mmcInstalledProduct, InstalledProduct tmeeServiceInstalledProduct, List<InstalledProduct> mafipsl2CommonProduct, List<InstalledProduct> tmfipsProduct)
            : base(240,
            MaFormat.FormatEnum(DiagnosticsResources.ResourceManager, TraceMessage.PolicyServer2_InstallProcess, BrandedResources.CydaNiaApplicationPolicyServer))
        {
             _clientWebServiceInstalledProduct = clientWebServiceInstalledProduct;
             _windowsServiceInstalledProduct = windowsServiceInstalledProduct;
             _webServiceInstalledProduct = webServiceInstalledProduct;
             _wirelessServiceInstalledProduct = wirelessServiceInstalledProduct;
             _mmcInstalledProduct = mmcInstalledProduct;
             _tmeeServiceInstalledProduct = tmeeServiceInstalledProduct;
             _mafipsl2CommonProduct = mafipsl2CommonProduct;
             _tmfipsProduct = tmfipsProduct;
        }

        /// <summary>
        /// File names are appended to this value with no separator, so it must end with one. For
        /// example, "C:\Res\" + "ReportViewer.exe" gives "C:\Res\ReportViewer.exe".
        /// </summary>
        public override string ResourceBasePath
        {
            get
            {
                return _resourceBasePath;
            }
            set
            {
                _resourceBasePath = value;
            }
        }

        /// <summary>
        /// A "\\" is inserted before each file name, so this value should not end with a separator.
        /// For example, "C:\Setup\MSIs" becomes "C:\Setup\MSIs\CWSPSInstaller.msi".
        /// </summary>
        public override string MsiDirectoryPath
        {
            get
            {
                return _msiDirectoryPath;
            }
            set
            {
                _msiDirectoryPath = value;
            }
        }

        /// <summary>
        /// The order of the steps matters. The services are stopped first, and the TMEE step
        /// restarts them later. Databases are set up before any step that writes license,
        /// certificate or connection data into them. Old products are removed before the new ones
        /// are installed. Firewall rules are removed early and added again only after setup
        /// completes.
        /// </summary>
        protected override void OnProcessRun()
        {
            StopServices();

            if (RequireInstallSqlExpress)
            {
                InstallSqlExpress();
            }

            if(!IsConsole)
            {
                // Console installs skip the FIPS components entirely.
                InstallUninstallFips(InstallUninstall.Install, _mafipsl2CommonProduct, _tmfipsProduct);
            }

            InstallUninstallCommon(InstallUninstall.Install);

            InstallDatabase();

            // The client web service, web service and wireless products are uninstalled here.
            // InstallClientWebService installs only the client web service again.
            UninstallClientWebService();

            UninstallWebService();

            UninstallWirelessService();

            RemoveRuleFromWindowsFirewall();

            // InstallDatabase has replaced the wait with the database processes' own times, so the
            // overall 240 wait is started again for the remaining steps.
            ResetWait(240, MaFormat.FormatEnum(DiagnosticsResources.ResourceManager, TraceMessage.PolicyServer2_InstallProcess, BrandedResources.CydaNiaApplicationPolicyServer));
            OnProcessStatus(TraceMessage.PolicyServer2_InstallProcess, BrandedResources.CydaNiaApplicationPolicyServer);
            
            InstallWindowsService();

            InstallReportViewer();
            InstallWebSiteAndUpdateSiteSetting();

            InstallClientWebService();

            RegisterAspNet();

            RegisterEnterprise();

            InstallCertificate();

            InstallTmeeService();

            RemoveLegacyMsiFolders();

            OnProcessStatus(TraceMessage.PolicyServer_SetupComplete);
            AddRuleToWindowsFirewall();

            //Install vc_redist_x86
            InstallVS2019_vc_redist_x86();

            // The console is installed when it is asked for, and also when an earlier copy exists,
            // so an upgrade replaces it.
            if (RequireInstallMmc || _mmcInstalledProduct != null)
            {
                InstallMmc();
            }

             OnProcessStatus(TraceMessage.InstallProcessComplete);
        }

        /// <summary>
        /// Each entry in FirewallRuleForAdding becomes a TCP rule, with the entry's key and value
        /// passed to AddPort2WindowsFirewall.
        /// </summary>
        private void AddRuleToWindowsFirewall()
        {
            Firewall firewall = new Firewall();
            foreach (var rule in FirewallRuleForAdding)
            {
                firewall.AddPort2WindowsFirewall(rule.Key, enm_Firewall_Protocol.TCP, rule.Value);
            }
        }

        /// <summary>
        /// This mirrors AddRuleToWindowsFirewall and deletes a TCP rule for each entry in
        /// FirewallRuleForRemoving.
        /// </summary>
        private void RemoveRuleFromWindowsFirewall()
        {
            Firewall firewall = new Firewall();
            foreach (var rule in FirewallRuleForRemoving)
            {
                firewall.DeletePortFromWindowFirewall(rule.Key, enm_Firewall_Protocol.TCP, rule.Value);
            }
        }

        /// <summary>
        /// This runs once the process has completed, so any reboot prompt comes after the final
        /// status message.
        /// </summary>
        protected override void OnProcessAfterComplete()
        {
            CheckIfRebootRequired();
        }

        /// <summary>
        /// Removes the old "CydaNia\MSIs" folder under Program Files together with its contents.
        /// Every exception is swallowed, so a locked or missing folder never stops the install.
        /// </summary>
        private static void RemoveLegacyMsiFolders()
        {
            try
            {
                string targetFolder = string.Format("{0}\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CydaNia");
                string msiDirectoryPath = string.Format("{0}\\MSIs", targetFolder);

                if (Directory.Exists(msiDirectoryPath))
                {
                    Directory.Delete(msiDirectoryPath, true);
                }

                // The parent folder is deleted only when it holds no files and no subfolders, so
                // anything else installed there is kept.
                if (Directory.Exists(targetFolder) && Directory.GetFiles(targetFolder).Length == 0 && Directory.GetDirectories(targetFolder).Length == 0)
                {
                    Directory.Delete(targetFolder);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// RebootRequiredFlag comes from the base process. The modal message box is shown only in
        /// non-console runs.
        /// </summary>
        private void CheckIfRebootRequired()
        {
            if (RebootRequiredFlag && !IsConsole)
            {
                string message = DiagnosticsResources.TraceMessageYouMustRestartForTheConfigChangesToTakeEffect;
                
                OnProcessStatus(TraceMessage.EnterpriseLicenseDetailTwo);

                MessageBox.Show(message, BrandedResources.PolicyServerInstallation);
            }
        }

        /// <summary>
        /// Connects to "master" with the admin logon and makes userName a member of
        /// db_backupoperator in dbName. The connection is closed in finally even when the role
        /// change throws.
        /// </summary>
        private void SetBackupOperatorPermissionInDb(SqlServerLogon dbAdminLogon, string dbName, string userName)
        {
            IDatabaseClass database = new SQLDatabase("master", dbAdminLogon.UserName, dbAdminLogon.Password, dbAdminLogon.Server, false);
            // This call is outside the try, so if connecting fails the exception goes up and no
            // disconnect is attempted.
            database.ConnectToDatabase();
            try
            {
                DatabaseProcess.CreateRoleMembership(database, dbName, userName, "db_backupoperator");
            }
            finally
            {
                database.DisconnectFromDatabase();
            }
        }

        /// <summary>
        /// Extracts SQLEXPR_x86_ENU.exe into MsiDirectoryPath and runs it silently. It creates a
        /// SQLEXPRESS instance in mixed mode, with the primary admin logon's password as the sa
        /// password. A non-zero exit code ends in a PolicyServerException.
        /// </summary>
        internal virtual void InstallSqlExpress()
        {
            OnProcessStatus(CydaNia.Diagnostics.TraceMessage.Installation_InstallingSqlServer);

            const string exeName = "SQLEXPR_x86_ENU.exe";
            string sourceFullPath = _resourceBasePath + exeName;
            string destinationPath = _msiDirectoryPath + "\\" + exeName;
            ExtractFile(sourceFullPath, destinationPath);

            // {0} sits inside double quotes, so the password must be escaped by Windows
            // command-line rules before it is put in.
            const string args = "/ACTION=Install /FEATURES=SQL /INSTANCENAME=SQLEXPRESS /SQLSVCACCOUNT=\"NT AUTHORITY\\SYSTEM\" " +
                                "/SQLSYSADMINACCOUNTS=\"Builtin\\Administrators\" " +
                                "/AGTSVCACCOUNT=\"NT AUTHORITY\\Network Service\" " +
                                "/ISSVCACCOUNT=\"NT AUTHORITY\\NETWORK SERVICE\" " +
                                "/SECURITYMODE=SQL /SAPWD=\"{0}\" " +
                                "/Q";

            // Any run of backslashes before a double quote is doubled, and the quote itself is
            // escaped. A null password becomes empty. For example, a\"b becomes a\\\"b, so after
            // parsing the shell process gets back a\"b.
            string escapedSaPwd = Regex.Replace(PrimaryDatabaseAdminLogon.Password ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so that they do not escape the closing quote after
            // {0}. For example, pass\ becomes pass\\, which parses back to pass\.
            escapedSaPwd = Regex.Replace(escapedSaPwd, @"(\\+)$", "$1$1");
            string argsExplicitSaPwd = string.Format(args, escapedSaPwd);

            int exitCode = base.ExecuteShellProcess(destinationPath, argsExplicitSaPwd);

            // For this one exit code, a restart-required message is shown before the failure below
            // is thrown.
            if (exitCode == -2067919934)
            {
                MessageBox.Show(NonBrandedResources.RestartOSIsRequiredDueToSQLExpressInstallFailed, BrandedResources.PolicyServerInstallation, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            if (exitCode != 0)
            {
                // The command in the exception is built with "***" in place of the password, so
                // the sa password never goes into the error text.
                throw new PolicyServerException(PSException.Installation_InstallFailed, destinationPath + string.Format(args, "***"), exitCode);
            }
        }
        
        /// <summary>
        /// Runs the primary database process, then the log database process, each only when it is
        /// set. Each gets its own wait time and message. After both, the service logons are granted
        /// db_backupoperator on CydaNiaDB and CydaNiaLog. That grant runs even when both processes
        /// are null, so all four logon properties must be set.
        /// </summary>
        internal virtual void InstallDatabase()
        {
            if(PrimaryDbInstallProcess != null)
            {
                this.ResetWait(PrimaryDbInstallProcess.WaitTime, PrimaryDbInstallProcess.WaitMessage);
                this.PrimaryDbInstallProcess.Run(new MonitoredProcessStatusQueue(OnProcessStatus));
            }

            if(LogDbInstallProcess != null)
            {
                this.ResetWait(LogDbInstallProcess.WaitTime, LogDbInstallProcess.WaitMessage);
                this.LogDbInstallProcess.Run(new MonitoredProcessStatusQueue(OnProcessStatus));
            }

            //assign backup operator
            SetBackupOperatorPermissionInDb(PrimaryDatabaseAdminLogon, "CydaNiaDB", PrimaryDatabaseLogon.UserName);
            // The log database uses its own admin logon and its own service logon, separate from
            // the primary ones.
            SetBackupOperatorPermissionInDb(LogDatabaseAdminLogon, "CydaNiaLog", LogDatabaseLogon.UserName);
        }

        /// <summary>
        /// A failure here never stops the install. Bad exit codes and PolicyServerExceptions only
        /// produce a warning box, and the remaining steps go on.
        /// </summary>
        internal virtual void InstallVS2019_vc_redist_x86()
        {
            int exitCode = 0;
            try
            {
                const string exeName = "vc_redist.x86.exe";
                string sourceFullPath = _resourceBasePath + exeName;

                // The runtime is extracted to the local application data folder rather than
                // MsiDirectoryPath, so RemoveLegacyMsiFolders does not touch it.
                string tempPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string extractPath = tempPath + "\\" + exeName;
                ExtractFile(sourceFullPath, extractPath);

                exitCode = base.ExecuteShellProcess(extractPath, "/quiet /norestart");

                // Exit codes 0 and 1638 are both accepted without a message. Any other code shows
                // a warning that includes the number.
                if (exitCode == 0 || exitCode == 1638)
                { }
                else
                {
                    MessageBox.Show("Install vc_redist_x86 failed. The exitcode is: " + exitCode.ToString(), BrandedResources.PolicyServerWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (PolicyServerException ex)
            {
                // Only PolicyServerException is caught here. Any other exception type still goes
                // up to the caller.
                MessageBox.Show("Install vc_redist_x86 encountered exception: "+ex.Message, BrandedResources.PolicyServerWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Skips the install when a ReportViewer registry key is found and its "Install" value is
        /// above 0. Otherwise it extracts ReportViewer.exe and runs it quietly. Each registry
        /// lookup is wrapped separately, so a failed lookup just leaves machine null and moves on
        /// to the next try.
        /// </summary>
        internal virtual void InstallReportViewer()
        {
            RegistryKey machine = null;
            OnProcessStatus(TraceMessage.Installation_InstallingReportViewer);

            try
            {
                // The first lookup that returns a key wins, and the later lookups run only while
                // machine is still null.
                machine = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\ReportViewer\\v2.0.50727");
            }
            catch
            { }

            try
            {
                if (machine == null)
                    machine = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\ReportViewer\\v2.0.50727");
            }
            catch { }

            try
            {
                if (machine == null)
                    machine = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\ReportViewer\\v2.0.50727");
            }
            catch { }

            try
            {
                // When "Install" is missing, the default 0 is used, which counts as not installed.
                if (machine != null && (int)machine.GetValue("Install", 0) > 0)
                    return;

                const string exeName = "ReportViewer.exe";
                string sourceFullPath = _resourceBasePath + exeName;

                string tempPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string extractPath = tempPath + "\\" + exeName;
                ExtractFile(sourceFullPath, extractPath);

                // The exit code is ignored. Only a PolicyServerException from launching produces a
                // warning, and the install continues.
                ExecuteShellProcess(extractPath, "/q:a /c:\"install.exe /q\"");
            }
            catch (PolicyServerException ex)
            {
                MessageBox.Show(ex.Message, BrandedResources.PolicyServerWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The registry handle is closed on every path, including the early return.
                machine?.Close();
            }
        }

        /// <summary>
        /// Removes any earlier Windows service product and extracts the MSI that matches the
        /// machine's bitness. It puts a service account into the local Administrators group and
        /// passes the database connection strings and account through a temporary settings file. It
        /// then installs the MSI silently and starts the service.
        /// </summary>
        internal virtual void InstallWindowsService()
        {
            if (_windowsServiceInstalledProduct != null && !string.IsNullOrEmpty(_windowsServiceInstalledProduct.UninstallArgs))
            {
                OnProcessStatus(TraceMessage.PolicyServerWindowsService_Uninstall);
                ExecuteMsi(_windowsServiceInstalledProduct.UninstallArgs + " /qn");
            }

            OnProcessStatus(TraceMessage.Installation_InstallingPolicyServerWindowsService, ServerInfo.Is64BitMachine() ? "x64" : "x86");

            string msiName = "PolicyServerWindowsServiceSetup" + (ServerInfo.Is64BitMachine() ? "_x64.msi" : ".msi");
            string sourceFullPath = _resourceBasePath + msiName;
            string destinationPath = _msiDirectoryPath + "\\" + msiName;
            ExtractFile(sourceFullPath, destinationPath);

            // The group name is taken from the well-known Administrators SID, so non-English
            // systems get the localized name and not a hard-coded "Administrators".
            string groupName = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value;
            // The domain part is stripped. For example, "BUILTIN\Administrators" gives
            // slashLocation 7, and Substring(8) returns "Administrators". With no backslash,
            // IndexOf returns -1 and Substring(0) keeps the whole name.
            int slashLocation = groupName.IndexOf(@"\");
            string administratorsLocalizedGroupName = groupName.Substring(slashLocation + 1);
            // Only a logon of type Service is added to the group and written into the settings.
            // Other logon types leave the service account fields empty.
            if (ServiceLogon.Type == WindowsLogonType.Service)
            {
                AddLogonToLocalGroup(ServiceLogon, administratorsLocalizedGroupName);
            }
            OnProcessStatus(TraceMessage.ConfiguringPolicyServerWindowsService);

            WindowsServiceSettings winSettings = new WindowsServiceSettings();
            winSettings.DbConnectionString = PrimaryDatabaseLogon.GetConnectionString("CydaNiaDB");
            winSettings.LogConnectionString = LogDatabaseLogon.GetConnectionString("CydaNiaLog");
            if (ServiceLogon.Type == WindowsLogonType.Service)
            {
                winSettings.ServiceAccountDomain = ServiceLogon.Domain;
                winSettings.ServiceAccountUserid = ServiceLogon.Username;
                winSettings.ServiceAccountPassword = ServiceLogon.Password;
            }

            // The settings go to the MSI as a file path in the WindowsServiceSettingsFilePath
            // property, not as command-line values. The file holds the service password, and it is
            // deleted in finally whether or not the MSI succeeds.
            string filePath = Path.Combine(Path.GetTempPath(), "WindowsServiceSettings.bin");
            WindowsServiceSettings.ToFile(filePath, winSettings);
            Dictionary<string, string> msiProperties = new Dictionary<string, string>();
            msiProperties.Add("WindowsServiceSettingsFilePath", filePath);
            try
            {
                InstallMsi_NoUI(destinationPath, msiProperties);
            }
            finally
            {
                File.Delete(filePath);
            }

            // This starts the service that StopServices stopped at the beginning of the run.
            StartService("PolicyServerWindowsService");
            OnProcessStatus(TraceMessage.PolicyServerWindowsServiceInstalledSuccess);
        }

        /// <summary>
        /// Follows the same pattern as InstallWindowsService, but installs the TMEE MSI with an
        /// extra "port" property. It writes the same temporary settings file name, which is safe
        /// here because the earlier step has already deleted its copy.
        /// </summary>
        internal virtual void InstallTmeeService()
        {
            if (_tmeeServiceInstalledProduct != null && !string.IsNullOrEmpty(_tmeeServiceInstalledProduct.UninstallArgs))
            {
                // The Policy Server Windows service is stopped before the old TMEE product is
                // uninstalled, and it is started again below.
                StopService("PolicyServerWindowsService");
                OnProcessStatus(TraceMessage.PolicyServer2_InstallProcess_UninstallTMEEService);
                ExecuteMsi(_tmeeServiceInstalledProduct.UninstallArgs + " /qn");
            }

            OnProcessStatus(TraceMessage.Installation_InstallingTMEEService);

            string msiName = "TMEEService Install" + (ServerInfo.Is64BitMachine() ? "_x64ForPS.msi" : ".msi");

            string sourceFullPath = _resourceBasePath + msiName;
            string destinationPath = _msiDirectoryPath + "\\" + msiName;
            ExtractFile(sourceFullPath, destinationPath);

            WindowsServiceSettings winSettings = new WindowsServiceSettings();
            winSettings.DbConnectionString = PrimaryDatabaseLogon.GetConnectionString("CydaNiaDB");
            winSettings.LogConnectionString = LogDatabaseLogon.GetConnectionString("CydaNiaLog");
            if (ServiceLogon.Type == WindowsLogonType.Service)
            {
                winSettings.ServiceAccountDomain = ServiceLogon.Domain;
                winSettings.ServiceAccountUserid = ServiceLogon.Username;
                winSettings.ServiceAccountPassword = ServiceLogon.Password;
            }

            string filePath = Path.Combine(Path.GetTempPath(), "WindowsServiceSettings.bin");
            WindowsServiceSettings.ToFile(filePath, winSettings);
            Dictionary<string, string> msiProperties = new Dictionary<string, string>();
            // TmeeServicePort is passed as it is, with no -1 check.
            msiProperties.Add("port", TmeeServicePort.ToString());
            msiProperties.Add("WindowsServiceSettingsFilePath", filePath);
            try
            {
                InstallMsi_NoUI(destinationPath, msiProperties);
            }
            finally
            {
                File.Delete(filePath);
            }

            // The Windows service is started again here, because it may have been stopped above
            // during the TMEE uninstall.
            StartService("PolicyServerWindowsService");
            StartService("TMEEService");

            OnProcessStatus(TraceMessage.Configuration_TMEEServiceInstallationIsComplete);
        }

        /// <summary>
        /// Only removes the earlier web service product. OnProcessRun installs no replacement for
        /// it, and InstallWebSiteAndUpdateSiteSetting deletes its IIS site.
        /// </summary>
        internal virtual void UninstallWebService()
        {
            if (_webServiceInstalledProduct != null && !string.IsNullOrEmpty(_webServiceInstalledProduct.UninstallArgs))
            {
                OnProcessStatus(TraceMessage.PolicyServerWebService_Uninstall);
                ExecuteMsi(_webServiceInstalledProduct.UninstallArgs + " /qn");
            }
        }
        
        /// <summary>
        /// Does nothing without WebSiteInfo. Otherwise it creates the site and points
        /// ClientWebServiceTargetSite at the new site's IIS metabase entry.
        /// </summary>
        internal virtual void InstallWebSite()
        {
            if (this.WebSiteInfo == null) { return; }

            Logging.Debug(string.Format("Installing web site: {0} - {1} - {2}", this.WebSiteInfo.SiteName, this.WebSiteInfo.HomeFolder, this.WebSiteInfo.HostName));
            int siteId = WebSite.CreateWebSite(this.WebSiteInfo);
            DirectoryEntry rootWebSiteEntry = new DirectoryEntry("IIS://localhost/W3SVC/" + siteId.ToString());
            this.ClientWebServiceTargetSite = new IIsWebServer(rootWebSiteEntry);
            Logging.Debug("Created new web site.");
        }

        /// <summary>
        /// Skips silently without a target site or install path. Otherwise it installs the client
        /// web service MSI into that site and gives its virtual directory an app pool built from
        /// ServiceLogon with idle timeout 0. Any failure is logged and rethrown.
        /// </summary>
        internal virtual void InstallClientWebService()
        {
            if (ClientWebServiceTargetSite == null || ClientWebServiceTargetSite.InstallTargetPath == null) { return; }

            OnProcessStatus(TraceMessage.Installation_InstallingClientWebService);

            string msiName = "CWSPSInstaller" + (ServerInfo.Is64BitMachine() ? "_x64.msi" : ".msi");

            string sourceFullPath = _resourceBasePath + msiName;
            string destinationPath = _msiDirectoryPath + "\\" + msiName;
            ExtractFile(sourceFullPath, destinationPath);

            try
            {
                // The target site's HostRootAddress is passed to the MSI as its SERVER property.
                InstallWebMsi(destinationPath, this.WebServiceVirtualDirectory, this.ClientWebServiceTargetSite.InstallTargetPath, " SERVER=" + this.ClientWebServiceTargetSite.HostRootAddress + " ");
                Logging.Debug("Installed client web services");
                IIsApplicationPool appPool = GetAppPool(this.ClientWebServiceTargetSite.GetParentService(), ServiceLogon);
                Logging.Debug("Got client web services apps pool");
                this.ClientWebServiceTargetSite.GetRootDirectory().GetSubDirectory(this.WebServiceVirtualDirectory).ApplicationPool = appPool;
                Logging.Debug("Assigned client web services app pool");
                // An IdleTimeout of 0 turns off idle shutdown of the app pool, so the worker
                // process is not stopped between requests.
                appPool.DirectoryEntry.InvokeSet("IdleTimeout", new object[] { 0 });
                appPool.DirectoryEntry.CommitChanges();
                Logging.Debug("Disable idle timeout");

                if (this.ServiceLogon.Type == WindowsLogonType.Service)
                {
                    // The account is first added to IIS_WPG. If that throws, IIS_IUSRS is tried.
                    // If that also fails, the outer catch logs the error and rethrows it.
                    try
                    {
                        AddLogonToLocalGroup(this.ServiceLogon, "IIS_WPG");
                    }
                    catch (Exception)
                    {
                        AddLogonToLocalGroup(this.ServiceLogon, "IIS_IUSRS");
                    }                    
                }
            }
            catch (Exception ex)
            {
                Logging.Debug(ex);
                throw;
            }

            Logging.Debug("Completed client web services installation");
            OnProcessStatus(TraceMessage.Installation_InstalledClientWebService);

        }

        internal virtual void UninstallClientWebService()
        {
            if (_clientWebServiceInstalledProduct != null && !string.IsNullOrEmpty(_clientWebServiceInstalledProduct.UninstallArgs))
            {
                OnProcessStatus(TraceMessage.PolicyServerWebService_Uninstall);
                ExecuteMsi(_clientWebServiceInstalledProduct.UninstallArgs + " /qn");
            }
        }

        internal virtual void UninstallWirelessService()
        {
            if (_wirelessServiceInstalledProduct != null && !string.IsNullOrEmpty(_wirelessServiceInstalledProduct.UninstallArgs))
            {
                OnProcessStatus(TraceMessage.PolicyServerWirelessService_Uninstall);
                ExecuteMsi(_wirelessServiceInstalledProduct.UninstallArgs + " /qn");
            }
        }

        /// <summary>
        /// Does nothing without EnterpriseCredentials. When the administrator name, enterprise name
        /// and password are all empty, the existing enterprise data is updated. Otherwise a new
        /// enterprise license is created with those credentials. Both paths write to CydaNiaDB
        /// through PrimaryDatabaseLogon and copy the profile string and state.
        /// </summary>
        internal virtual void RegisterEnterprise()
        {
            if (this.EnterpriseCredentials != null)
            {
                // All three fields must be empty for the update path. If only one is filled, the
                // create path is taken.
                if (string.IsNullOrEmpty(this.EnterpriseCredentials.AdministratorName) && string.IsNullOrEmpty(this.EnterpriseCredentials.EnterpriseName) && string.IsNullOrEmpty(this.EnterpriseCredentials.Password))
                {
                    CreateEnterpriseLicense roLic = new CreateEnterpriseLicense(
                         this.PrimaryDatabaseLogon, "CydaNiaDB",
                         this.EnterpriseCredentials.AppEnabledList,
                         this.EnterpriseCredentials.ExpirationDate,
                         this.EnterpriseCredentials.GracePeriod,
                         this.EnterpriseCredentials.ActivationCode, this.EnterpriseCredentials.MaxSeats);
                        roLic.PrLicenseProfileStr = this.EnterpriseCredentials.PrLicenseProfileStr;
                        roLic.PrLicenseState = this.EnterpriseCredentials.PrLicenseState;
                    roLic.UpdateEnterpriseData();
                }
                else
                {
                CreateEnterpriseLicense roLic = new CreateEnterpriseLicense(
                         this.PrimaryDatabaseLogon, "CydaNiaDB",
                         this.EnterpriseCredentials.AdministratorName,
                         this.EnterpriseCredentials.Password,
                         this.EnterpriseCredentials.EnterpriseName,
                         this.EnterpriseCredentials.AppEnabledList,
                         this.EnterpriseCredentials.ExpirationDate,
                         this.EnterpriseCredentials.GracePeriod,
                         this.EnterpriseCredentials.ActivationCode, this.EnterpriseCredentials.MaxSeats);
                        roLic.PrLicenseProfileStr = this.EnterpriseCredentials.PrLicenseProfileStr;
                        roLic.PrLicenseState = this.EnterpriseCredentials.PrLicenseState;
                    roLic.CreateLicense();
                }
            }
        }

        /// <summary>
        /// Stops the old web service site and deletes its whole IIS tree, then clears the
        /// reference. It then restarts the client web service site, on ClientWebServicePort when
        /// one is set. ClientWebServiceTargetSite must be set, because it is used here without a
        /// null check.
        /// </summary>
        internal virtual void InstallWebSiteAndUpdateSiteSetting()
        {
            if (this.WebServiceTargetSite != null)
            {
                Logging.Debug("Delete target site");
                this.WebServiceTargetSite.Stop();
                this.WebServiceTargetSite.DirectoryEntry.DeleteTree();
                this.WebServiceTargetSite = null;
            }

            this.ClientWebServiceTargetSite.Stop();

            // -1 keeps the site's current port. For example, 8443 would move the client site to
            // port 8443 before it starts.
            if (this.ClientWebServicePort != -1)
                this.ClientWebServiceTargetSite.Port = this.ClientWebServicePort;
            this.ClientWebServiceTargetSite.Start();
        }

        /// <summary>
        /// Removes any earlier console product, then extracts and silently installs the MMC snap-in
        /// MSI with no extra properties.
        /// </summary>
        internal virtual void InstallMmc()
        {
            if(_mmcInstalledProduct != null && !string.IsNullOrEmpty(_mmcInstalledProduct.UninstallArgs))
            {
                OnProcessStatus(TraceMessage.PolicyServer2_InstallProcess_UninstallCSPSMMC);
                ExecuteMsi(_mmcInstalledProduct.UninstallArgs + " /qn");
            }
            
            OnProcessStatus(TraceMessage.Installation_InstalledManagementConsole);

            const string msiName = "PolicyServerMMCSnapinSetup.msi";
            string sourceFullPath = _resourceBasePath + msiName;
            string destinationPath = _msiDirectoryPath + "\\" + msiName;

            Logging.Debug(sourceFullPath);
            Logging.Debug(destinationPath);

            ExtractFile(sourceFullPath, destinationPath);

            Dictionary<string, string> msiProperties = new Dictionary<string, string>();
            InstallMsi_NoUI(destinationPath, msiProperties);

            OnProcessStatus(TraceMessage.InstalledMMCSnapin);
        }

        /// <summary>
        /// Acts only when RequireInstallCertificate is set. It stores the certificate from
        /// CertificatePath, opened with CertificatePassword, through CydaNiaDB, so the databases
        /// must already exist.
        /// </summary>
        internal virtual void InstallCertificate()
        {
            if(this.RequireInstallCertificate)
            {
                OnProcessStatus(CydaNia.Diagnostics.TraceMessage.Installation_SettingUpCertificate);

                CertificateHelper helper = new CertificateHelper(this.PrimaryDatabaseLogon, "CydaNiaDB");
                helper.UpdateCertificate(this.CertificatePath, this.CertificatePassword);
            }
        }

        /// <summary>
        /// Stops the services under all three names, including the spelling with spaces, so that
        /// both naming forms are covered.
        /// </summary>
        internal virtual void StopServices()
        {
            StopService("TMEEService");
            StopService("PolicyServerWindowsService");
            StopService("PolicyServer Windows Service");
        }
    }
}
