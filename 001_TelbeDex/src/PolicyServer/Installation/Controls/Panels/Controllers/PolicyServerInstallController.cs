/*
 * Runs a Windows Forms install wizard for the policy server. It creates one panel controller per
 * page and chains their Continue, Back and Exit events, so each handler decides which page comes
 * next. Handlers copy the user's choices into the shared PolicyServerProduct.InstallProcess, which
 * the status page runs at the end; uninstall skips the data pages and goes straight to that status
 * page. The fields _dbLogon, _primaryDatabaseProduct, _logDatabaseProduct and the _show* flags
 * carry state between pages: forward handlers set them and Back handlers read them to retrace the
 * route. StartInstallInteractivelyInsideControl must be called first, because it builds the
 * controllers and wires their events before any page is shown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;
using CydaNia.Configuration.Installation;
using CydaNia.Configuration.Installation.Controls.Forms;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Configuration.Installation.Installers;
using CydaNia.Configuration.Installation.IIs;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.License;
using CydaNia.Data.AdminTypes.MasterInstaller;
using CydaNia.Data.ClientTypes;
using CydaNia.Diagnostics;
using CydaNia.Localization.ImageFactory;
using CydaNia.PolicyServer.Installation.InstallProcess;
using CydaNia.PS.Database.Upgrade;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// Implements IInstallController so a host form can embed the wizard and react to Exit; the
    /// host sets MainInstallerForm if the status and exit handlers should re-enable its close
    /// button.
    /// </summary>
    public class PolicyServerInstallController : IInstallController
    {
        /// <summary>
        /// Folder the install and uninstall processes load their resources from; it is copied onto
        /// whichever process the user picks on the product panel.
        /// </summary>
        private readonly string _resourceBasePath;

        /// <summary>
        /// The single product object whose InstallProcess and UninstallProcess collect every
        /// setting the pages gather; an InstalledVersion of null marks a fresh install throughout
        /// this class.
        /// </summary>
        public PolicyServerProduct PolicyServerProduct { get; } = new PolicyServerProduct();

        internal WebInstallLocationController ClientWebServiceInstallLocationController;

        internal CreateDatabaseController CreateDatabaseController;

        internal CreateEnterpriseAdminController CreateEnterpriseAdminController;

        internal DatabaseAdminLoginController DatabaseAdminLogonController;

        internal RestoreUpgradeDatabaseAdminLoginController
            RestoreUpgradeDatabaseAdminLoginController;

        internal DatabaseLogonController DatabaseLogonController;

        internal LogDatabaseLogonController LogDatabaseLogonController;

        internal ProcessStatusController InstallStatusController;

        internal LegalNoticeController LegalNoticeController;

        /// <summary>
        /// Collection every panel is created in; its Owner also serves as the parent for message
        /// boxes and wait dialogs.
        /// </summary>
        internal Control.ControlCollection ParentControl;

        internal ProductPanelController ProductPanelController;

        internal ServiceLogonController ServiceLogonController;

        internal TmeeServiceController TmeeServiceController;

        internal RestoreTmeeServiceController RestoreTmeeServiceController;

        /// <summary>
        /// Log and primary database descriptions, built only when an admin logon page continues;
        /// IsNewInstall, OfferToPerformBackups and SetDatabaseLogons dereference both, so they must
        /// be set before those run.
        /// </summary>
        private DatabaseProduct _logDatabaseProduct;

        private DatabaseProduct _primaryDatabaseProduct;

        internal LicenseManagementNewInstallController LicenseManagementNewInstallController;

        internal LicenseManagementRenewController LicenseManagementRenewController;

        /// <summary>
        /// Set when an upgrade must pass through the database logon page; TmeeServiceBack and
        /// RestoreUpgradeDatabaseAdminLogonContinue read it to choose the next or previous page.
        /// </summary>
        private bool _showDbAccountPage;

        /// <summary>
        /// Set once the upgrade path has sent the user to the restore/upgrade admin logon page, so
        /// Back handlers return there.
        /// </summary>
        private bool _showNonFreshInstallDbAdminAccountPage;

        /// <summary>
        /// Set on a fresh install when the plain database admin logon page was shown, so Back
        /// handlers can return to it or to its log database page.
        /// </summary>
        private bool _showDbAdminAccountPage;

        /// <summary>
        /// Logons taken from the service logon page or the database logon page;
        /// ServiceLogonContinue tests them, and IsCertificateInstalled prefers _dbLogon over the
        /// admin logon.
        /// </summary>
        private SqlServerLogon _dbLogon;

        private SqlServerLogon _logDbLogon;

        /// <summary>
        /// Installed versions below this one get the 312 site-selection handler; installed versions
        /// at or above it get the 313 handler.
        /// </summary>
        private readonly Version _firstPSwithClientProxyVersion = new Version(3, 1, 3, 12730);

        /// <summary>
        /// Registry key read through the 32-bit view; its values let an outer installer skip the
        /// EULA and supply an encrypted activation code in advance.
        /// </summary>
        private const string TMEE_HKLM_SUBKEY = "SOFTWARE\\AlmeZo\\DeploymentKit\\CUP-TMEE";

        private const string TMEE_SKIP_EULA_VALUE_NAME = "Skip_EULA";

        private const string TMEE_LICENSE_KEY_VALUE_NAME = "Product_AC";

        private const string TMEE_SKIP_AC_CHECK_VALUE_NAME = "Skip_AC";

        /// <summary>
        /// Default TMEE port, kept when GetTmeeSerivcePort returns -1; it is replaced by the
        /// previously installed port or by the port entered on either TMEE page.
        /// </summary>
        private int _newTmeeServicePort = 8080;
        /// <summary>
        /// Port found at startup, or -1 when none was found; it is passed to WebSite.IsPortInUse
        /// together with the proxy ports.
        /// </summary>
        private int _oldTmeeServicePort;

        /// <summary>
        /// Static flag raised by the license-only action on the product panel; while it is set,
        /// Continue on the renew page exits the application instead of carrying on.
        /// </summary>
        private static bool _isLicensingOnly;

        /// <summary>
        /// Trial license data from PrLicenseAnalyzer; ProductPanelLicense overwrites its
        /// ExpirationDate, and sometimes its AC, before handing it to the renew page.
        /// </summary>
        private PrLicensingModule.PrLicenseInfo TrialLicenseInfo =
            PrLicenseAnalyzer.TrialLicenseInfo;

        /// <summary>
        /// Only stores the resource path; the page controllers are created later, in
        /// SetupControllers.
        /// </summary>
        public PolicyServerInstallController(string resourceBasePath)
        {
            _resourceBasePath = resourceBasePath;
        }

        /// <summary>
        /// Host form; when it is set, the status and exit handlers call its cmdEnableX_Click.
        /// </summary>
        public InstallerForm MainInstallerForm { get; set; }


        public bool ShowDbAccountPage => _showDbAccountPage;

        #region IInstallController Members

        /// <summary>
        /// Raised through ExitInstallation from the legal notice, product and license pages;
        /// Exit.Invoke throws if nothing is subscribed, so the host must attach a handler before
        /// the user can leave.
        /// </summary>
        public event EventHandler Exit;

        /// <summary>
        /// Entry point: it stores the parent collection, builds and wires the pages, and then
        /// either skips or shows the EULA.
        /// </summary>
        public virtual void StartInstallInteractivelyInsideControl(
            Control.ControlCollection parentControl)
        {
            ParentControl = parentControl;

            // Controllers must exist before SetupFlowEvents attaches handlers to them, so these
            // two calls cannot swap places.
            SetupControllers();

            SetupFlowEvents();

            var skipEula = false;

            // Opening HKLM through the 32-bit registry view reads the key from the 32-bit part of
            // the registry even on 64-bit Windows.
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry32);

            using var tmeeKey = localMachine.OpenSubKey(TMEE_HKLM_SUBKEY);

            if (tmeeKey != null)
            {
                // GetValue returns the default 0 when the value is missing; the (int) cast needs a
                // DWORD value, and any positive value skips the EULA.
                skipEula = (int)tmeeKey.GetValue(TMEE_SKIP_EULA_VALUE_NAME, 0) > 0;
            }

            if (skipEula)
            {
                Logging.Debug("Skip EULA");

                // Raising Continue acts as if the user had accepted, so LegalNoticeContinue moves
                // straight to the product panel and the notice is never shown.
                LegalNoticeController.RaiseContinue(null);
            }
            else
            {
                LegalNoticeController.GoForward();
            }
        }

        /// <summary>
        /// Supplies the banner logo the host form displays above the wizard.
        /// </summary>
        public Image GetInstallBanner()
        {
            return new ImageResolver().GetLogo(CydaNiaLogo.PolicyServerInstall);
        }

        #endregion

        #region Create controllers

        /// <summary>
        /// Creates every page controller under ParentControl with its panel name, reads the
        /// previous TMEE port, and attaches one site-selection handler chosen by the installed
        /// version.
        /// </summary>
        internal virtual void SetupControllers()
        {
            LegalNoticeController = new LegalNoticeController(ParentControl, "legalNotice",
                new ImageResolver().GetEULA());

            ProductPanelController = new ProductPanelController(ParentControl,
                "policyServerInstallPanel", PolicyServerProduct);

            LicenseManagementNewInstallController = new LicenseManagementNewInstallController(
                ParentControl, "newlicensePanel");

            LicenseManagementRenewController = new LicenseManagementRenewController(ParentControl,
                "renewlicensePanel");

            CreateEnterpriseAdminController =
                new CreateEnterpriseAdminController(ParentControl, "createEnterpriseAdmin");

            ServiceLogonController = new ServiceLogonController(ParentControl, "serviceLogon");

            DatabaseAdminLogonController =
                new DatabaseAdminLoginController(ParentControl, "databaseAdminLogon");
            RestoreUpgradeDatabaseAdminLoginController =
                new RestoreUpgradeDatabaseAdminLoginController(ParentControl,
                    "restoreUpgradeDatabaseAdminLogon");

            CreateDatabaseController =
                new CreateDatabaseController(this, ParentControl, "createDatabase");

            DatabaseLogonController =
                new DatabaseLogonController(this, ParentControl, "databaseLogon");

            // The status page runs whatever Process is assigned to it later, which is either the
            // install process or the uninstall process.
            InstallStatusController = new ProcessStatusController(this, ParentControl,
                "installStatus");

            // Proxy location page; its virtual directory comes from the install process, and
            // ShowPortSetting below makes its port controls visible.
            ClientWebServiceInstallLocationController = new WebInstallLocationController(
                ParentControl, true, "webProxyInstallLocation",
                NonBrandedResources.MAWebServiceProxySiteInstallInstructions)
            {
                VirtualDirectory =
                    PolicyServerProduct.InstallProcess.WebServiceVirtualDirectory,
                WebSiteInstallLocation = NonBrandedResources.MAWebServiceProxySiteInstallLocation
            };

            ClientWebServiceInstallLocationController.ShowPortSetting();

            LogDatabaseLogonController =
                new LogDatabaseLogonController(ParentControl, "LogDatabaseLogon");
            // Example: a registry port of 8443 makes both TMEE pages start at 8443; when no port
            // is found (-1), the 8080 default is kept.
            _oldTmeeServicePort = GetTmeeSerivcePort();
            _newTmeeServicePort = _oldTmeeServicePort == -1 ? _newTmeeServicePort : _oldTmeeServicePort;
            RestoreTmeeServiceController = new RestoreTmeeServiceController(ParentControl,
                "RestoreTmeeService") {Port = _newTmeeServicePort};

            TmeeServiceController =
                new TmeeServiceController(ParentControl, "TmeeService", null)
                    {Port = _newTmeeServicePort};
            // Exactly one handler is attached: upgrades from below _firstPSwithClientProxyVersion,
            // upgrades from that version or later, and fresh installs (no installed version) each
            // get their own.
            if (PolicyServerProduct.InstalledVersion != null &&
                PolicyServerProduct.InstalledVersion < _firstPSwithClientProxyVersion)
            {
                ClientWebServiceInstallLocationController.TargetSiteSelectionChanged +=
                    ProxyTargetWebSiteComboBox_SelectionChanged312;
            }
            else if (PolicyServerProduct.InstalledVersion != null &&
                     PolicyServerProduct.InstalledVersion >= _firstPSwithClientProxyVersion)
            {
                Logging.Debug("Upgrade with client proxy");
                ClientWebServiceInstallLocationController.TargetSiteSelectionChanged +=
                    ProxyTargetWebSiteComboBox_SelectionChanged313;
            }
            else
            {
                ClientWebServiceInstallLocationController.TargetSiteSelectionChanged +=
                    ProxyTargetWebSiteComboBox_SelectionChangedFresh;
            }

            // When both site names are recorded, the earlier web service site is looked up on the
            // local IIS and left out of the proxy site list.
            if (!string.IsNullOrEmpty(PolicyServerProduct.InstalledWebServiceSiteName) &&
                !string.IsNullOrEmpty(PolicyServerProduct.InstalledClientWebServiceSiteName))
            {
                // Lookup failures are swallowed; WebServiceTargetSite then stays unset, but
                // IgnoreSites is still applied below.
                try
                {
                    var iis = new IIsWebService("localhost");
                    PolicyServerProduct.InstallProcess.WebServiceTargetSite =
                        iis.GetWebServer(PolicyServerProduct.InstalledWebServiceSiteName);
                }
                catch
                {
                }

                ClientWebServiceInstallLocationController.IgnoreSites =
                    new List<string>() {PolicyServerProduct.InstalledWebServiceSiteName};
            }
        }

        #endregion

        #region Controller events

        /// <summary>
        /// Wires the page graph. Exit on the pages before data gathering ends the wizard through
        /// the Exit event, while Exit on a data-gathering page or the status page returns to the
        /// product panel.
        /// </summary>
        internal virtual void SetupFlowEvents()
        {
            LegalNoticeController.Continue += LegalNoticeContinue;
            LegalNoticeController.Exit += ExitInstallation;

            ProductPanelController.Install += ProductPanelInstall;
            ProductPanelController.Uninstall += ProductPanelUninstall;
            ProductPanelController.License += ProductPanelLicense;
            ProductPanelController.Exit += ExitInstallation;

            LicenseManagementNewInstallController.Continue += LicenseManagementNewInstallContinue;
            LicenseManagementNewInstallController.Back += LicenseManagementNewInstallBack;
            LicenseManagementNewInstallController.Exit += ExitInstallation;

            LicenseManagementRenewController.Continue += LicenseManagementRenewContinue;
            LicenseManagementRenewController.Back += LicenseManagementRenewBack;
            LicenseManagementRenewController.Exit += ExitInstallation;

            CreateEnterpriseAdminController.Back += CreateEnterpriseAdminControllerBack;
            CreateEnterpriseAdminController.Continue += CreateEnterpriseAdminControllerContinue;
            CreateEnterpriseAdminController.Exit += ExitDataGathering;

            ServiceLogonController.Continue += ServiceLogonContinue;
            ServiceLogonController.Back += ServiceLogonBack;
            ServiceLogonController.Exit += ExitDataGathering;

            DatabaseAdminLogonController.Continue += DatabaseAdminLogonContinue;
            DatabaseAdminLogonController.Back += DatabaseAdminLogonBack;
            DatabaseAdminLogonController.Exit += ExitDataGathering;

            RestoreUpgradeDatabaseAdminLoginController.Continue +=
                RestoreUpgradeDatabaseAdminLogonContinue;
            RestoreUpgradeDatabaseAdminLoginController.Back +=
                RestoreUpgradeDatabaseAdminLogonBack;
            RestoreUpgradeDatabaseAdminLoginController.Exit += ExitDataGathering;


            LogDatabaseLogonController.Continue += LogDatabaseLogonContinue;
            LogDatabaseLogonController.Back += LogDatabaseLogonBack;
            LogDatabaseLogonController.Exit += ExitDataGathering;

            CreateDatabaseController.Continue += CreateDatabaseContinue;
            CreateDatabaseController.Back += CreateDatabaseBack;
            CreateDatabaseController.Exit += ExitDataGathering;

            DatabaseLogonController.Continue += DatabaseLogonContinue;
            DatabaseLogonController.Back += DatabaseLogonBack;
            DatabaseLogonController.Exit += ExitDataGathering;

            TmeeServiceController.Continue += TmeeServiceContinue;
            TmeeServiceController.Back += TmeeServiceBack;
            TmeeServiceController.Exit += ExitDataGathering;

            RestoreTmeeServiceController.Continue += RestoreTmeeServiceContinue;
            RestoreTmeeServiceController.Back += RestoreTmeeServiceBack;
            RestoreTmeeServiceController.Exit += ExitDataGathering;

            ClientWebServiceInstallLocationController.Continue += ClientWebServiceInstallContinue;
            ClientWebServiceInstallLocationController.Back += ClientWebServiceInstallBack;
            ClientWebServiceInstallLocationController.Exit += ExitDataGathering;

            InstallStatusController.Back += InstallStatusBack;
            InstallStatusController.Exit += ExitDataGathering;
            InstallStatusController.Continue += InstallStatusContinue;
        }

        #endregion

        #region License Management events

        /// <summary>
        /// Passes either the trial data or the entered license to the enterprise admin page; a
        /// trial license always gets license state 0.
        /// </summary>
        private void LicenseManagementNewInstallContinue(Object sender, EventArgs e)
        {
            CreateEnterpriseAdminController.SetLicenseInfo(
                LicenseManagementNewInstallController.UseTrialLicense
                    ? TrialLicenseInfo
                    : LicenseManagementNewInstallController.PrLicense);
            CreateEnterpriseAdminController.SetLicenseProfile(
                LicenseManagementNewInstallController.UseTrialLicense
                    ? PrLicenseAnalyzer.TrialLicenseProfile
                    : LicenseManagementNewInstallController.PrProfile);
            CreateEnterpriseAdminController.SetLicenseState(
                LicenseManagementNewInstallController.UseTrialLicense
                    ? 0
                    : LicenseManagementNewInstallController.PrState);
            CreateEnterpriseAdminController.GoForward();
        }

        /// <summary>
        /// In license-only mode this closes the application; otherwise the renewed credentials
        /// become the enterprise credentials and the wizard moves to the service logon page.
        /// </summary>
        private void LicenseManagementRenewContinue(Object sender, EventArgs e)
        {
            if (_isLicensingOnly)
            {
                Application.Exit();
                return;
            }
            PolicyServerProduct.InstallProcess.EnterpriseCredentials =
                LicenseManagementRenewController.ValidEnterpriseCredentials;
            ServiceLogonController.GoForward();
        }

        private void LicenseManagementRenewBack(Object sender, EventArgs e)
        {
            ProductPanelController.GoBack();
        }

        private void LicenseManagementNewInstallBack(Object sender, EventArgs e)
        {
            ProductPanelController.GoBack();
        }

        #endregion

        #region Create Enterprise Admin Account events

        /// <summary>
        /// Fresh-install path: stores the new administrator credentials, then moves to the service
        /// logon page.
        /// </summary>
        private void CreateEnterpriseAdminControllerContinue(Object sender, EventArgs e)
        {
            PolicyServerProduct.InstallProcess.EnterpriseCredentials =
                CreateEnterpriseAdminController.EnterpriseAdminCredentials;
            ServiceLogonController.GoForward();
        }

        private void CreateEnterpriseAdminControllerBack(Object sender, EventArgs e)
        {
            LicenseManagementNewInstallController.GoBack();
        }

        #endregion

        #region Product panel events

        /// <summary>
        /// Accepting the EULA shows the product panel, where the user chooses install, uninstall or
        /// license.
        /// </summary>
        private void LegalNoticeContinue(Object sender, EventArgs e)
        {
            ProductPanelController.GoForward();
        }

        /// <summary>
        /// License-only action. With no activation code or with the trial code, it builds trial
        /// info that expires after the remaining days; otherwise it converts the stored license
        /// profile. Either way the renew page opens in license-only mode.
        /// </summary>
        private void ProductPanelLicense(Object sender, EventArgs e)
        {
            // Set before GoForward so that LicenseManagementRenewContinue ends the application
            // rather than continuing into the install.
            _isLicensingOnly = true;
            var daysLeft =
                CreateEnterpriseLicense.GetDaysLeft(null, true);
            var ac = CreateEnterpriseLicense.GetPRAC();
            if (string.IsNullOrEmpty(ac) || ac == TrialLicenseInfo.AC)
            {
                // Example: 10 days left adds ten days to the current UTC time, and the result is
                // formatted as yyyyMMdd with the invariant culture.
                var expiredate = DateTime.UtcNow + new TimeSpan(daysLeft, 0, 0, 0);
                    
                TrialLicenseInfo.ExpirationDate =
                    expiredate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(ac))
                {
                    // With no activation code at all, a fixed label stands in for the AC shown on
                    // the renew page.
                    TrialLicenseInfo.AC = "PolicyServer License";
                }

                LicenseManagementRenewController.PrLicenseInfo = TrialLicenseInfo;
                LicenseManagementRenewController.IsLicensingOnly = _isLicensingOnly;
                LicenseManagementRenewController.GoForward();
            }
            else
            {
                var licProfile = CreateEnterpriseLicense.GetLicenseProfile();
                var licInfo = PrLicensingModule.ConvertProfileToInfo(licProfile);
                LicenseManagementRenewController.PrLicenseInfo = licInfo;
                LicenseManagementRenewController.IsLicensingOnly = _isLicensingOnly;
                LicenseManagementRenewController.GoForward();
            }
        }

        /// <summary>
        /// Fresh install here means no installed version was detected; whether the databases
        /// already exist is checked separately by IsNewInstall.
        /// </summary>
        private bool isFreshInstall()
        {
            if (PolicyServerProduct.InstalledVersion == null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Falls back to PrLicensingModule.RetrieveLicProfile when the profile's lic array is null
        /// or empty; the caller checks the array again afterwards.
        /// </summary>
        private PrLicensingModule.PrLicenseProfile GetLicenseProfile()
        {
            var licProfile = CreateEnterpriseLicense.GetLicenseProfile();
            if (licProfile.lic == null || licProfile.lic.Length == 0)
            {
                licProfile = PrLicensingModule.RetrieveLicProfile();
            }

            return licProfile;
        }

        /// <summary>
        /// Install action: prepares the install process, then either starts the license pages
        /// (fresh install) or checks the existing license and moves to the service logon page
        /// (upgrade).
        /// </summary>
        private void ProductPanelInstall(Object sender, EventArgs e)
        {
            PolicyServerProduct.InstallProcess.ResourceBasePath = _resourceBasePath;

            // The MSI path is the Program Files folder followed by the branded relative path,
            // joined by plain string concatenation.
            PolicyServerProduct.InstallProcess.MsiDirectoryPath =
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                BrandedResources.PolicyServerMsiPath;

            // Assigned now so that the status page runs the install process when the wizard
            // reaches it.
            InstallStatusController.Process = PolicyServerProduct.InstallProcess;

            // A local SQL Server is available, so SQL Express is not offered.
            if (ProductPanelController.LocalSqlServerAvailable)
            {
                DatabaseAdminLogonController.DisableSQLExpress();
            }

            if (isFreshInstall())
            {
                var activeCodeFromMasterInstaller = "";
                // Same 32-bit key as the EULA check; here a positive Skip_AC value means an
                // encrypted activation code is read from Product_AC and decrypted.
                var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry32);

                var tmeeKey = localMachine.OpenSubKey(TMEE_HKLM_SUBKEY);

                if (tmeeKey != null && (int) tmeeKey.GetValue(TMEE_SKIP_AC_CHECK_VALUE_NAME, 0) > 0)
                {
                    activeCodeFromMasterInstaller =
                        EncryptionModule.Decrypt((string) tmeeKey.GetValue(TMEE_LICENSE_KEY_VALUE_NAME, ""));
                }

                Logging.Debug("activeCodeFromMasterInstaller present=" +
                              !string.IsNullOrEmpty(activeCodeFromMasterInstaller));

                // No supplied code: the new-license page is shown normally and the user enters a
                // license.
                if (string.IsNullOrEmpty(activeCodeFromMasterInstaller))
                {
                    Logging.Debug("No master installer");
                    LicenseManagementNewInstallController.MasterInstaller(false);
                    LicenseManagementNewInstallController.ValidateRetForMasterInstaller = false;
                    LicenseManagementNewInstallController.GoForward();
                }
                else
                {
                    Logging.Debug("For master installer");
                    // Master installer mode validates the supplied code without first showing the
                    // page; if validation fails, the mode is turned off, the code is cleared and
                    // the page is shown.
                    LicenseManagementNewInstallController.MasterInstaller(true);
                    LicenseManagementNewInstallController.ValidateRetForMasterInstaller = false;
                    LicenseManagementNewInstallController.SetActiveCode(
                        activeCodeFromMasterInstaller);
                    LicenseManagementNewInstallController.ValidateForMasterInstaller();
                    if (!LicenseManagementNewInstallController.ValidateRetForMasterInstaller)
                    {
                        Logging.Debug("Invalid license");
                        LicenseManagementNewInstallController.MasterInstaller(false);
                        LicenseManagementNewInstallController.SetActiveCode("");
                        LicenseManagementNewInstallController.GoForward();
                    }
                    else
                    {
                        // When the code is valid, this handler does not navigate anywhere itself.
                        Logging.Debug("Valid license");
                    }
                }
            }
            else
            {
                var daysLeft = 0;
                    
                // Upgrade path: a result of -1 skips every license check and goes straight to the
                // service logon page.
                daysLeft = CreateEnterpriseLicense.GetDaysLeft(MainInstallerForm, true);

                if(daysLeft==-1)
                {
                    ServiceLogonController.GoForward();
                    return;
                }
                    
                var ac = CreateEnterpriseLicense.GetPRAC();
                // Missing or trial code: 0 days left shows the expired warning, and 1 up to
                // remindDay days left shows the expiring warning; the wizard continues in every
                // case.
                if (string.IsNullOrEmpty(ac) || ac == TrialLicenseInfo.AC)
                {
                    // The starting value already covers the empty-code case, so only the trial
                    // branch below changes it.
                    var remindDay = PrLicenseAnalyzer.DayRemind_forFullLicense;
                    if (string.IsNullOrEmpty(ac))
                    {
                        remindDay = PrLicenseAnalyzer.DayRemind_forFullLicense;
                    }
                    else if (ac == TrialLicenseInfo.AC)
                    {
                        remindDay = PrLicenseAnalyzer.DayRemind_forTrialLicense;
                    }

                    if (daysLeft == 0)
                    {
                        HandleExpiredLicense();
                    }
                    else if (daysLeft <= remindDay)
                    {
                        // Popup Warning
                        HandleGoingToExpireLicense();
                    }

                    ServiceLogonController.GoForward();
                }
                else
                {
                    // Full license: the info comes from the stored profile or, when no profile
                    // bytes exist, from validating the activation code itself.
                    var licInfo = default(PrLicensingModule.PrLicenseInfo);
                    var licProfile = GetLicenseProfile();
                    if (licProfile.lic != null && licProfile.lic.Length != 0)
                    {
                        licInfo = PrLicensingModule.ConvertProfileToInfo(licProfile);
                        Logging.Debug("licInfo.Ac present = " + !string.IsNullOrEmpty(licInfo.AC));
                        Logging.Debug("licInfo.ExpirationDate = " + licInfo.ExpirationDate);
                        Logging.Debug("licInfo.GracePeriod = " + licInfo.GracePeriod);
                    }
                    else
                    {
                        Logging.Debug(
                            "Cannot get valod license profile from db and registry, so get profile from AC.");
                        var acv = new ActivationCodeValidator(ac);
                        acv.Validate();
                        licInfo = acv.ValidedLicenseInfo;
                        Logging.Debug("licInfo.Ac present = " + !string.IsNullOrEmpty(licInfo.AC));
                        Logging.Debug("licInfo.ExpirationDate = " + licInfo.ExpirationDate);
                        Logging.Debug("licInfo.GracePeriod = " + licInfo.GracePeriod);
                    }

                    // When LicenseEnforcementFlag equals "0", the expiry checks are skipped and
                    // the wizard continues.
                    if (licInfo.LicenseEnforcementFlag == "0")
                    {
                        ServiceLogonController.GoForward();
                    }
                    else
                    {
                        var expireDate = PrLicenseAnalyzer.ExpiredDate(licInfo);
                        var gpDays = PrLicenseAnalyzer.GracePeriodDays(licInfo);
                        var daysReminder = PrLicenseAnalyzer.DaysToRemind(licInfo);
                        // The reminder window starts daysReminder days before expireDate. Example:
                        // an expiry 5 days away with daysReminder 14 puts now past reminderDate,
                        // so the expiring warning appears.
                        var reminderDate = expireDate - new TimeSpan(daysReminder, 0, 0, 0);
                        // Both warnings are informational only; ServiceLogonController.GoForward
                        // follows on every branch, so an expired license does not stop the
                        // upgrade.
                        if (expireDate < DateTime.UtcNow)
                        {
                            HandleExpiredLicense();
                        }
                        else if (DateTime.UtcNow >= reminderDate && DateTime.UtcNow <= expireDate)
                        {
                            // Popup Warning
                            HandleGoingToExpireLicense();
                        }

                        ServiceLogonController.GoForward();
                    }
                }
            }
        }

        /// <summary>
        /// Shows a modal warning only; the caller decides what happens next.
        /// </summary>
        private void HandleExpiredLicense()
        {
            MessageBox.Show(NonBrandedResources.YourLicenseHasExpiredAfterUpgradePleaseRenewYourLicense,
                NonBrandedResources.LicenseRegistration,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        private void HandleGoingToExpireLicense()
        {
            MessageBox.Show(
                NonBrandedResources.YourLicenseIsGoingToExpireSoonAfterUpgradePleaseRenewYourLicense,
                NonBrandedResources.LicenseRegistration,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Uninstall: configures the uninstall process, queues removal of both firewall rules on
        /// the installed ports, and jumps straight to the status page with Back hidden, so no data
        /// pages are visited.
        /// </summary>
        private void ProductPanelUninstall(Object sender, EventArgs e)
        {
            PolicyServerProduct.UninstallProcess.ResourceBasePath = _resourceBasePath;

            PolicyServerProduct.UninstallProcess.MsiDirectoryPath =
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                BrandedResources.PolicyServerMsiPath;

            PolicyServerProduct.UninstallProcess.RemoveFirewallRule(
                PolicyServerProduct.InstalledTMEEServicePort,
                PolicyServerProduct.TMEEServiceFirewallRuleName);
            PolicyServerProduct.UninstallProcess.RemoveFirewallRule(
                PolicyServerProduct.InstalledClientWebServicePort,
                PolicyServerProduct.ClientWebServiceFirewallRuleName);
            InstallStatusController.Process = PolicyServerProduct.UninstallProcess;
            InstallStatusController.GoForward();
            InstallStatusController.HideBackButton();
        }

        #endregion

        #region Enterprise server data gathering

        /// <summary>
        /// On an upgrade, this tests the stored database logons in a wait dialog and then goes
        /// either straight to a TMEE page or to the restore/upgrade admin logon page; a fresh
        /// install goes to the database admin logon page.
        /// </summary>
        private void ServiceLogonContinue(Object sender, EventArgs e)
        {
            PolicyServerProduct.InstallProcess.ServiceLogon = ServiceLogonController.ServiceLogon;

            // If Version is already installed, try to connect to the database.
            if (PolicyServerProduct.InstalledVersion != null)
            {
                SetDbUser(ServiceLogonController.DbLogon, ServiceLogonController.LogDbLogon);

                if (_dbLogon != null && _logDbLogon != null)
                {
                    // The connection check runs inside a modal MonitoredProcessWaitForm, and only
                    // a DialogResult of OK counts as success here.
                    DatabaseCheckProcessForRestoreOrUpgrade connectProcess =
                        new DatabaseCheckProcessForRestoreOrUpgrade(_dbLogon, _logDbLogon);
                    MonitoredProcessWaitForm waitForm =
                        new MonitoredProcessWaitForm(ParentControl.Owner.FindForm(),
                            connectProcess);

                    DialogResult connectResult = waitForm.ShowDialog();
                    // Assume the database logon page is needed unless the checks below clear it.
                    _showDbAccountPage = true;

                    if (connectResult == DialogResult.OK)
                    {
                        _showDbAccountPage = false;

                        // Installs below 3.1.3.99999 always go through the restore/upgrade admin
                        // logon page, even when a backup is possible.
                        Version fLS313UpN1IUpdate2Version = new Version(3, 1, 3, 99999);

                        if (connectProcess.CanDoBackup)
                        {
                            if (PolicyServerProduct.InstalledVersion < fLS313UpN1IUpdate2Version)
                            {
                                _showDbAccountPage = true;
                                _showNonFreshInstallDbAdminAccountPage = true;
                                RestoreUpgradeDatabaseAdminLoginController.GoForward();
                                return;
                            }

                            // Installs below 5.0.0.3000 also need the database logon page later in
                            // the flow.
                            Version tmiNoLongerExistsVersion = new Version(5, 0, 0, 3000);
                            if (PolicyServerProduct.InstalledVersion < tmiNoLongerExistsVersion)
                            {
                                _showDbAccountPage = true;
                            }

                            if (_showDbAccountPage)
                            {
                                _showNonFreshInstallDbAdminAccountPage = true;
                                RestoreUpgradeDatabaseAdminLoginController.GoForward();
                                return;
                            }

                            // Logons work, a backup is possible and the version is new enough.
                            // SetDb... must run before OfferToPerformBackups and
                            // SetDatabaseLogons, which read both database products, and the TMEE
                            // page follows.
                            SetDbDatabaseInstallProcesses(_dbLogon,
                                connectProcess.PrimaryDatabaseInstalledVersionText);
                            SetLogDbDatabaseInstallProcesses(_logDbLogon,
                                connectProcess.LogDatabaseInstalledVersionText);
                            OfferToPerformBackups();
                            SetDatabaseLogons(_dbLogon, _logDbLogon);

                            TmeeServiceControllerGoForward();
                            return;
                        }
                    }
                }
                else
                {
                    _showDbAccountPage = true;
                }

                // Reached when a logon is missing, the check did not return OK, or no backup is
                // possible; all three cases go to the restore/upgrade admin logon page.
                _showNonFreshInstallDbAdminAccountPage = true;
                RestoreUpgradeDatabaseAdminLoginController.GoForward();
                return;
            }

            // Fresh install: this flag lets the Back handlers return to the plain admin logon
            // page.
            _showDbAdminAccountPage = true;
            DatabaseAdminLogonController.GoForward();
        }

        /// <summary>
        /// A certificate already stored in the Enterprise table selects the restore TMEE page;
        /// otherwise the page that asks for a new certificate is shown.
        /// </summary>
        private void TmeeServiceControllerGoForward()
        {
            if (IsCertificateInstalled())
            {
                RestoreTmeeServiceController.GoForward();
            }
            else
            {
                TmeeServiceController.GoForward();
            }
        }

        private void ServiceLogonBack(Object sender, EventArgs e)
        {
            // On a fresh install the previous page is the enterprise admin page.
            if (isFreshInstall())
            {
                CreateEnterpriseAdminController.GoBack();
            }
            else
            {
                ProductPanelController.GoBack();
            }
        }

        /// <summary>
        /// Stores the primary database choice. When the log database shares the server, it is set
        /// from this page too, and the wizard then goes to database creation (both databases new)
        /// or to the backup offer and database logon page.
        /// </summary>
        private void DatabaseAdminLogonContinue(Object sender, EventArgs e)
        {
            PolicyServerProduct.InstallProcess.RequireInstallSqlExpress =
                DatabaseAdminLogonController.InstallSqlExpress;
            SetDbDatabaseInstallProcesses(DatabaseAdminLogonController.DbAdminLogon,
                DatabaseAdminLogonController.DbInstalledVersionText);

            // If the users wants to choose a different server for the log, let them;
            // else do the necessary setup for the log to be done on the primary.
            if (DatabaseAdminLogonController.UseDifferentLogDb)
            {
                LogDatabaseLogonController.GoForward();
            }
            else
            {
                SetLogDbDatabaseInstallProcesses(DatabaseAdminLogonController.LogAdminLogon,
                    DatabaseAdminLogonController.LogInstalledVersionText);
                PolicyServerProduct.InstallProcess.RequireInstallSqlExpress =
                    DatabaseAdminLogonController.InstallSqlExpress;

                // IsNewInstall is true only when both database products report
                // InstallationType.Install.
                if (IsNewInstall())
                {
                    CreateDatabaseController.GoForward();
                }
                else
                {
                    OfferToPerformBackups();
                    _showDbAccountPage = true;
                    DatabaseLogonController.GoForward();
                }
            }
        }

        /// <summary>
        /// Separate log server: the primary database was already set on the admin logon page, so
        /// only the log database is set here.
        /// </summary>
        private void LogDatabaseLogonContinue(Object sender, EventArgs e)
        {
            // Set the log db admin logon to the server chosen in the LogDatabaseLogon screen.
            SetLogDbDatabaseInstallProcesses(LogDatabaseLogonController.LogAdminLogon,
                LogDatabaseLogonController.LogInstalledVersionText);

            if (IsNewInstall())
            {
                CreateDatabaseController.GoForward();
            }
            else
            {
                OfferToPerformBackups();
                _showDbAccountPage = true;
                DatabaseLogonController.GoForward();
            }
        }

        /// <summary>
        /// Replaces _primaryDatabaseProduct on every call, so revisiting the page overwrites the
        /// earlier choice; the name passed is fixed and the version text comes from the page.
        /// </summary>
        private void SetDbDatabaseInstallProcesses(SqlServerLogon login, String dbVersion)
        {
            Logging.Debug("SetDbDatabaseInstallProcesses");
            _primaryDatabaseProduct = new DatabaseProduct("CydaNiaDB", login, dbVersion);

            PolicyServerProduct.InstallProcess.PrimaryDatabaseAdminLogon = login;
        }

        private void SetLogDbDatabaseInstallProcesses(SqlServerLogon login, String dbVersion)
        {
            Logging.Debug("SetLogDbDatabaseInstallProcesses");
            _logDatabaseProduct = new DatabaseProduct("CydaNiaLog", login, dbVersion);

            PolicyServerProduct.InstallProcess.LogDatabaseAdminLogon = login;
        }

        private void DatabaseAdminLogonBack(Object sender, EventArgs e)
        {
            ServiceLogonController.GoBack();
        }

        /// <summary>
        /// Upgrade path: never installs SQL Express, sets both databases from this page and offers
        /// backups, then chooses the next page from _showDbAccountPage.
        /// </summary>
        private void RestoreUpgradeDatabaseAdminLogonContinue(Object sender, EventArgs e)
        {
            PolicyServerProduct.InstallProcess.RequireInstallSqlExpress = false;
            SetDbDatabaseInstallProcesses(RestoreUpgradeDatabaseAdminLoginController.DbAdminLogon,
                RestoreUpgradeDatabaseAdminLoginController.DbInstalledVersionText);
            SetLogDbDatabaseInstallProcesses(RestoreUpgradeDatabaseAdminLoginController.LogAdminLogon,
                RestoreUpgradeDatabaseAdminLoginController.LogInstalledVersionText);
            OfferToPerformBackups();

            if (_showDbAccountPage)
            {
                // The database logon page is prefilled with the servers just chosen for the two
                // admin logons.
                DatabaseLogonController.DefaultDBServerName = _primaryDatabaseProduct.AdminLogon.Server;
                DatabaseLogonController.DefaultLogServerName = _logDatabaseProduct.AdminLogon.Server;

                DatabaseAdminLogonController.DisableSQLExpress();
                DatabaseLogonController.GoForward();
            }
            else
            {
                // _showDbAccountPage is false here only when the connection check in
                // ServiceLogonContinue succeeded, so the logons stored there are reused.
                SetDatabaseLogons(_dbLogon, _logDbLogon);

                TmeeServiceControllerGoForward();
            }
        }

        private void RestoreUpgradeDatabaseAdminLogonBack(Object sender, EventArgs e)
        {
            ServiceLogonController.GoBack();
        }

        private void LogDatabaseLogonBack(Object sender, EventArgs e)
        {
            DatabaseAdminLogonController.GoBack();
        }

        /// <summary>
        /// Builds the application logons from one user name and password, paired with each
        /// database's admin server; both databases get the same credentials.
        /// </summary>
        protected void CreateDatabaseContinue(Object sender, EventArgs e)
        {
            var userName = CreateDatabaseController.UserName;
            var password = CreateDatabaseController.Password;
            var dbLogon =
                new SqlServerLogon(_primaryDatabaseProduct.AdminLogon.Server, userName, password);
            var logLogon =
                new SqlServerLogon(_logDatabaseProduct.AdminLogon.Server, userName, password);
            SetDatabaseLogons(dbLogon, logLogon);

            TmeeServiceControllerGoForward();
        }

        /// <summary>
        /// Returns to the log database page if the user chose a separate log server, otherwise to
        /// the admin logon page.
        /// </summary>
        private void CreateDatabaseBack(Object sender, EventArgs e)
        {
            if (DatabaseAdminLogonController.UseDifferentLogDb)
            {
                LogDatabaseLogonController.GoBack();
            }
            else
            {
                DatabaseAdminLogonController.GoBack();
            }
        }

        /// <summary>
        /// Stores the entered logons first so that IsCertificateInstalled connects with them, then
        /// prepares both database install processes.
        /// </summary>
        private void DatabaseLogonContinue(Object sender, EventArgs e)
        {
            SetDbUser(DatabaseLogonController.DbLogon, DatabaseLogonController.LogLogon);
            SetDatabaseLogons(DatabaseLogonController.DbLogon, DatabaseLogonController.LogLogon);

            TmeeServiceControllerGoForward();
        }

        /// <summary>
        /// Returns to whichever admin page came before; if neither flag is set, nothing happens.
        /// </summary>
        private void DatabaseLogonBack(Object sender, EventArgs e)
        {
            if (_showNonFreshInstallDbAdminAccountPage)
            {
                RestoreUpgradeDatabaseAdminLoginController.GoBack();
            }
            else if (_showDbAdminAccountPage)
            {
                if (DatabaseAdminLogonController.UseDifferentLogDb)
                {
                    LogDatabaseLogonController.GoBack();
                }
                else
                {
                    DatabaseAdminLogonController.GoBack();
                }
            }
        }

        /// <summary>
        /// New-certificate page: a certificate is always installed, using the path and password
        /// entered on that page.
        /// </summary>
        private void TmeeServiceContinue(Object sender, EventArgs e)
        {
            _newTmeeServicePort = TmeeServiceController.Port;
            PolicyServerProduct.InstallProcess.RequireInstallCertificate = true;
            PolicyServerProduct.InstallProcess.CertificatePath = TmeeServiceController.CertificatePath;
            PolicyServerProduct.InstallProcess.CertificatePassword =
                TmeeServiceController.CertificatePassword;

            TmeeServiceContinue();
        }

        /// <summary>
        /// Shared by both TMEE pages: records the port, swaps the firewall rule on the installed
        /// port for one on the new port, then shows the proxy location page.
        /// </summary>
        private void TmeeServiceContinue()
        {
            PolicyServerProduct.InstallProcess.TmeeServicePort = _newTmeeServicePort;

            PolicyServerProduct.InstallProcess.RemoveFirewallRule(
                PolicyServerProduct.InstalledTMEEServicePort,
                PolicyServerProduct.TMEEServiceFirewallRuleName);
            PolicyServerProduct.InstallProcess.AddFirewallRule(_newTmeeServicePort,
                PolicyServerProduct.TMEEServiceFirewallRuleName);

            ClientWebServiceInstallLocationController.GoForward();

            // For upgrades from below 5.0.0, DisableNewPort is called on the proxy page after it
            // is shown, so the port choice there is turned off.
            if (PolicyServerProduct.InstalledVersion != null &&
                PolicyServerProduct.InstalledVersion < new Version(5, 0, 0))
            {
                ClientWebServiceInstallLocationController.DisableNewPort();
            }
        }

        private void TmeeServiceBack(Object sender, EventArgs e)
        {
            TmeeServiceBack();
        }

        /// <summary>
        /// Retraces the route in priority order: new databases, then the database logon page, the
        /// restore/upgrade admin page, the fresh admin page (or its log page), and otherwise the
        /// service logon page.
        /// </summary>
        private void TmeeServiceBack()
        {
            if (IsNewInstall())
            {
                CreateDatabaseController.GoBack();
            }
            else if (ShowDbAccountPage)
            {
                DatabaseLogonController.GoBack();
            }
            else if (_showNonFreshInstallDbAdminAccountPage)
            {
                RestoreUpgradeDatabaseAdminLoginController.GoBack();
            }
            else if (_showDbAdminAccountPage)
            {
                if (DatabaseAdminLogonController.UseDifferentLogDb)
                {
                    LogDatabaseLogonController.GoBack();
                }
                else
                {
                    DatabaseAdminLogonController.GoBack();
                }
            }
            else
            {
                ServiceLogonController.GoBack();
            }
        }

        /// <summary>
        /// Restore page: the page itself decides whether a certificate still has to be installed.
        /// </summary>
        private void RestoreTmeeServiceContinue(Object sender, EventArgs e)
        {
            _newTmeeServicePort = RestoreTmeeServiceController.Port;
            PolicyServerProduct.InstallProcess.RequireInstallCertificate =
                RestoreTmeeServiceController.RequireInstallCertificate;
            PolicyServerProduct.InstallProcess.CertificatePath =
                RestoreTmeeServiceController.CertificatePath;
            PolicyServerProduct.InstallProcess.CertificatePassword =
                RestoreTmeeServiceController.CertificatePassword;

            TmeeServiceContinue();
        }

        private void RestoreTmeeServiceBack(Object sender, EventArgs e)
        {
            TmeeServiceBack();
        }

        /// <summary>
        /// Validates the ports, records the proxy port, swaps the proxy firewall rule, stores the
        /// site and the MMC choice, and then opens the status page.
        /// </summary>
        private void ClientWebServiceInstallContinue(Object sender, EventArgs e)
        {
            if (!ClientWebInstallContinueValidate())
            {
                return;
            }

            // Example: Port 80 and NewPort 8081 stores 8081; when both are 80, -1 is stored.
            if (ClientWebServiceInstallLocationController.Port !=
                ClientWebServiceInstallLocationController.NewPort)
            {
                PolicyServerProduct.InstallProcess.ClientWebServicePort =
                    ClientWebServiceInstallLocationController.NewPort;
            }
            else
            {
                PolicyServerProduct.InstallProcess.ClientWebServicePort = -1;
            }

            var oldProxyPort = ClientWebServiceInstallLocationController.Port;
            var newProxyPort = ClientWebServiceInstallLocationController.NewPort;

            PolicyServerProduct
                    .InstallProcess
                    .RemoveFirewallRule(
                        oldProxyPort,
                        PolicyServerProduct.ClientWebServiceFirewallRuleName);

            PolicyServerProduct
                .InstallProcess
                .AddFirewallRule(
                    newProxyPort,
                    PolicyServerProduct.ClientWebServiceFirewallRuleName);
                

            PolicyServerProduct.InstallProcess.ClientWebServiceTargetSite =
                ClientWebServiceInstallLocationController.TargetSite;
            PolicyServerProduct.InstallProcess.RequireInstallMmc =
                ClientWebServiceInstallLocationController.InstallMmc;

            InstallStatusController.GoForward();
        }

        private void ClientWebServiceInstallBack(Object sender, EventArgs e)
        {
            TmeeServiceControllerGoBack();
        }

        /// <summary>
        /// Mirrors TmeeServiceControllerGoForward, so Back returns to whichever TMEE page was
        /// shown.
        /// </summary>
        private void TmeeServiceControllerGoBack()
        {
            if (IsCertificateInstalled())
            {
                RestoreTmeeServiceController.GoBack();
            }
            else
            {
                TmeeServiceController.GoBack();
            }
        }

        #endregion

        #region Proceed install or uninstall process

        /// <summary>
        /// Re-enables the host form's close button when the sender is the status controller, then
        /// returns to the proxy location page.
        /// </summary>
        private void InstallStatusBack(Object sender, EventArgs e)
        {
            var processStatusController = sender as ProcessStatusController;
            if (MainInstallerForm != null && processStatusController != null)
            {
                MainInstallerForm.cmdEnableX_Click();
            }

            ClientWebServiceInstallLocationController.GoBack();
        }

        /// <summary>
        /// Continue from the status page re-enables the close button in the same way and returns to
        /// the product panel.
        /// </summary>
        private void InstallStatusContinue(Object sender, EventArgs e)
        {
            var processStatusController = sender as ProcessStatusController;
            if (MainInstallerForm != null && processStatusController != null)
            {
                MainInstallerForm.cmdEnableX_Click();
            }

            ProductPanelController.GoBack();
        }

        #endregion

        #region Common events

        /// <summary>
        /// Cancelling any data-gathering page returns to the product panel instead of closing the
        /// wizard; settings already copied onto InstallProcess remain.
        /// </summary>
        private void ExitDataGathering(Object sender, EventArgs e)
        {
            var processStatusController = sender as ProcessStatusController;
            if (MainInstallerForm != null && processStatusController != null)
            {
                MainInstallerForm.cmdEnableX_Click();
            }

            ProductPanelController.GoBack();
        }

        private void ExitInstallation(Object sender, EventArgs e)
        {
            Exit.Invoke(this, null);
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Reads both database products, so it throws if called before both have been set by an
        /// admin logon page.
        /// </summary>
        private bool IsNewInstall()
        {
            // If both databases are fresh installs.
            return (_primaryDatabaseProduct.InstallationType == InstallationType.Install &&
                    _logDatabaseProduct.InstallationType == InstallationType.Install);
        }

        /// <summary>
        /// Both install processes receive the log admin logon and the log logon; the primary
        /// process also receives dbLogon.
        /// </summary>
        private void SetDatabaseLogons(SqlServerLogon dbLogon, SqlServerLogon logLogon)
        {
            Logging.Debug("SetDatabaseLogons");
            // Ready primary db install process

            PolicyServerProduct.InstallProcess.PrimaryDbInstallProcess =
                _primaryDatabaseProduct.GetDbInstallProcess(dbLogon, _logDatabaseProduct.AdminLogon,
                    logLogon,
                    this);

            // Ready log db install process.
            PolicyServerProduct.InstallProcess.LogDbInstallProcess =
                _logDatabaseProduct.GetDbInstallProcess(logLogon, _logDatabaseProduct.AdminLogon,
                    logLogon,
                    this);

            PolicyServerProduct.InstallProcess.PrimaryDatabaseLogon = dbLogon;
            PolicyServerProduct.InstallProcess.LogDatabaseLogon = logLogon;
        }

        /// <summary>
        /// One question covers both databases; the log database is backed up only if the primary
        /// backup succeeded.
        /// </summary>
        private void OfferToPerformBackups()
        {
            if (MessageBox.Show(ParentControl.Owner,
                    string.Format(NonBrandedResources.DoYouWishToBackupBeforePerformingDbOperatiosn,
                        _primaryDatabaseProduct.DatabaseName, _logDatabaseProduct.DatabaseName),
                    BrandedResources.PolicyServerQuestion,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes)
            {
                if (PerformBackup(_primaryDatabaseProduct))
                {
                    PerformBackup(_logDatabaseProduct);
                }
            }
        }

        /// <summary>
        /// Runs the backup modally in a wait form, naming it "install." plus
        /// DatabaseUpgradeFactory.CURRENT_VERSION; a failure is detected only through
        /// LastException.
        /// </summary>
        private bool PerformBackup(DatabaseProduct databaseProduct)
        {
            DatabaseBackupProcess backupProcess = new DatabaseBackupProcess(
                databaseProduct.AdminLogon,
                databaseProduct.DatabaseName,
                "install." + DatabaseUpgradeFactory.CURRENT_VERSION
            );
            var waitForm = new MonitoredProcessWaitForm(ParentControl.Owner.FindForm(), backupProcess);
            waitForm.ShowDialog();
            if (backupProcess.LastException != null)
            {
                DisplayException(backupProcess);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Logs the failure with the process's wait and status messages, then shows the same two
        /// messages in an error box.
        /// </summary>
        private void DisplayException(MonitoredProcess proc)
        {
            Logging.Post(TraceCategory.Application, ActivityLogLevel.Error,
                TraceMessage.Common_DbBackupFailed,
                proc.WaitMessage,
                proc.LastStatusMessage);

            MessageBox.Show(ParentControl.Owner,
                string.Format(
                    NonBrandedResources.PolicyServerBackupDatabaseFailedDueToTimeout,
                    proc.WaitMessage, proc.LastStatusMessage), NonBrandedResources.ProcessFailed,
                MessageBoxButtons.OK,
                MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Fresh install: when the selected site reports a port (not -1), it proposes 80 unless the
        /// TMEE service uses 80. Example: TMEE on 8080 with a site port of 8000 gives NewPort 80;
        /// TMEE on 80 gives NewPort 8000.
        /// </summary>
        private void ProxyTargetWebSiteComboBox_SelectionChangedFresh(object sender, EventArgs args)
        {
            Logging.Debug("ProxyTargetWebSiteComboBox_SelectionChangedFresh");
            if (ClientWebServiceInstallLocationController.Port != -1)
            {
                if (_newTmeeServicePort != 80)
                {
                    ClientWebServiceInstallLocationController.NewPort = 80;
                }
                else
                {
                    ClientWebServiceInstallLocationController.NewPort =
                        ClientWebServiceInstallLocationController.Port;
                }
            }
               
        }

        /// <summary>
        /// Upgrades from before the client proxy version use the same port rule as fresh installs.
        /// </summary>
        private void ProxyTargetWebSiteComboBox_SelectionChanged312(object sender, EventArgs args)
        {
            Logging.Debug("ProxyTargetWebSiteComboBox_SelectionChanged312");
            if (ClientWebServiceInstallLocationController.Port != -1)
            {
                if (_newTmeeServicePort != 80)
                {
                    ClientWebServiceInstallLocationController.NewPort = 80;
                }
                else
                {
                    ClientWebServiceInstallLocationController.NewPort =
                        ClientWebServiceInstallLocationController.Port;
                }
            }
        }

        /// <summary>
        /// Rejects NewPort when it equals the TMEE port or when WebSite.IsPortInUse reports it
        /// busy, given the old proxy port and the old TMEE port; the page then shows its in-use
        /// message and Continue stops.
        /// </summary>
        private bool ClientWebInstallContinueValidate()
        {
            var oldProxyPort = ClientWebServiceInstallLocationController.Port;
            var newProxyPort = ClientWebServiceInstallLocationController.NewPort;
            
            if (_newTmeeServicePort
                == ClientWebServiceInstallLocationController.NewPort ||
                WebSite
                .IsPortInUse(newProxyPort.ToString(),
                oldProxyPort.ToString(),
                _oldTmeeServicePort.ToString())
                                )
            {
                ClientWebServiceInstallLocationController.ShowPortIsInUse();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Upgrades that already have a client proxy keep the selected site's own port.
        /// </summary>
        private void ProxyTargetWebSiteComboBox_SelectionChanged313(object sender, EventArgs args)
        {
            Logging.Debug("ProxyTargetWebSiteComboBox_SelectionChanged313");
            if (ClientWebServiceInstallLocationController.Port != -1)
            {
                ClientWebServiceInstallLocationController.NewPort =
                    ClientWebServiceInstallLocationController.Port;
            }
        }

        /// <summary>
        /// Returns false when both databases are new. Otherwise it returns true only if every
        /// Enterprise row has a non-empty Certificate, so an empty table gives true; query
        /// exceptions give false, and the finally block always disconnects.
        /// </summary>
        private bool IsCertificateInstalled()
        {
            if (IsNewInstall())
            {
                return false;
            }

            // Uses _dbLogon when it is set, otherwise the primary admin logon, with the connection
            // string for the primary database.
            var database =
                new SQLDatabase((_dbLogon ?? _primaryDatabaseProduct.AdminLogon).GetConnectionString("CydaNiaDB"));
            database.ConnectToDatabase();
            try
            {
                var ds = database.SelectQuery("Select Certificate FROM Enterprise");
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // A DBNull value makes the string cast throw, and the catch below turns that
                    // into false.
                    if (String.IsNullOrEmpty((String)row["Certificate"]))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                database.DisconnectFromDatabase();
            }
        }

        /// <summary>
        /// Reads the port from the TMEE service registry key. A missing key or value, or text that
        /// cannot be parsed, leaves -1, and the IIS port of the installed web service site is then
        /// used when both site names are known.
        /// </summary>
        private int GetTmeeSerivcePort()
        {
            int port = -1;
            try
            {
                string tmeeServiceKey = "SOFTWARE\\AlmeZo, Inc.\\TMEEService";
                port = int.Parse(Registry.LocalMachine.OpenSubKey(tmeeServiceKey).GetValue("port").ToString());
            }
            catch (Exception)
            {
                Logging.Debug("No port nubmer found");
            }
            if (port == -1 && !String.IsNullOrEmpty(PolicyServerProduct.InstalledWebServiceSiteName) &&
                !String.IsNullOrEmpty(PolicyServerProduct.InstalledClientWebServiceSiteName))
            {
                IIsWebService iis = new IIsWebService("localhost");
                var webServer = iis.GetWebServer(PolicyServerProduct.InstalledWebServiceSiteName);
                if (webServer != null)
                {
                    port = webServer.Port;
                }
            }
            return port;
        }

        /// <summary>
        /// Only records the logons; the connection check and IsCertificateInstalled read them
        /// later.
        /// </summary>
        private void SetDbUser(SqlServerLogon primaryDbLogon, SqlServerLogon logDbLogon)
        {
            Logging.Debug("SetDbUser");
            _dbLogon = primaryDbLogon;
            _logDbLogon = logDbLogon;
        }
        #endregion
    }
}
