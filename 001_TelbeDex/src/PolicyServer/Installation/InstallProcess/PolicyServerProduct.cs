/*
 * Works out which pieces of the server product are installed, then builds the install and
 * uninstall processes from them. The constructor reads the installed-product list under two vendor
 * keys. It picks up each component by display name, with fallbacks for other names and for the
 * other key. It hands every component it found to both processes. Completion handlers on those
 * processes update the shared installedVersion, allowUninstall and allowRestore state and reload
 * the product list. The constructor then finds any client-proxy IIS site first and the web-service
 * site second, so that the web-service search can skip the proxy's site.
 */
using CydaNia.Configuration.Installation.Installers;
using CydaNia.Configuration.Installation.Installers.Processes;
using CydaNia.Configuration.Installation.IIs;
using CydaNia.Configuration.Installation.Windows;
using CydaNia.Configuration;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;

namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    /// <summary>
    /// Adds component discovery, IIS site lookup and port lookup to the base Product; all
    /// discovered components are fixed once the constructor has run.
    /// </summary>
    public class PolicyServerProduct : Product
    {
        /// <summary>
        /// Each component field is null when no entry with any of the names tried is found.
        /// </summary>
        private readonly InstalledProduct _clientWebServiceInstalledProduct;
        private readonly InstalledProduct _webServiceInstalledProduct;
        private readonly InstalledProduct _windowsServiceInstalledProduct;
        private readonly InstalledProduct _wirelessServiceInstalledProduct;
        private readonly InstalledProduct _mmcInstalledProduct;
        private readonly InstalledProduct _tmeeServiceInstalledProduct;
        /// <summary>
        /// Holds the x86 and x64 common FIPS entries; it can hold zero, one or two items but is
        /// never null.
        /// </summary>
        private readonly List<InstalledProduct> _mafipsl2CommonProduct;
        private readonly List<InstalledProduct> _tmfipsProduct;
        /// <summary>
        /// Set by FindPreviousInstalledWebsite; null when no matching site was found or the lookup
        /// threw.
        /// </summary>
        private string _installedWebServiceSiteName;
        private string _installedClientWebServiceSiteName;
        /// <summary>
        /// Looks up the x86 name and then the x64 name and returns whichever are found, in that
        /// order, so the list may be empty.
        /// </summary>
        private List<InstalledProduct> GetInstalledMaFips()
        {
            List<InstalledProduct> installedProducts = new List<InstalledProduct>();

            var mafipsl2CommonSetup86 = GetInstalledProduct("MAFIPSL2CommonSetup");
            if (mafipsl2CommonSetup86 != null)
            {
                installedProducts.Add(mafipsl2CommonSetup86);
            }

            var mafipsl2CommonSetup64 = GetInstalledProduct("MAFIPSL2CommonSetup (x64)");
            if (mafipsl2CommonSetup64 != null)
            {
                installedProducts.Add(mafipsl2CommonSetup64);
            }

            return installedProducts;
        }
        /// <summary>
        /// Uses the same pattern as GetInstalledMaFips: x86 first, then x64, and only the entries
        /// found are added.
        /// </summary>
        private List<InstalledProduct> GetInstalledTmFips()
        {
            List<InstalledProduct> installedProducts = new List<InstalledProduct>();

            var tmFips86 = GetInstalledProduct("TMFIPSSetup");
            if (tmFips86 != null)
            {
                installedProducts.Add(tmFips86);
            }

            var tmFips64 = GetInstalledProduct("TMFIPSSetup (x64)");
            if (tmFips64 != null)
            {
                installedProducts.Add(tmFips64);
            }

            return installedProducts;
        }

        public PolicyServerProduct()
            : base("PolicyServer Services", Assembly.GetExecutingAssembly().GetName().Version)
        {
            // The MMC component and the common FIPS list are read right after this refresh, before
            // the list is reloaded under the second key.
            RefreshProductList("CydaNia");
            _mafipsl2CommonProduct = GetInstalledMaFips();
            // Tries the current name first and falls back to the alternate snap-in name.
            _mmcInstalledProduct = GetInstalledProduct("PolicyServer MMC")
                                    ?? GetInstalledProduct("PolicyServer MMC Snapin");

            // Check the Trend installed products
            RefreshProductList("AlmeZo");

            // If we don't find it under CydaNia then we will check under AlmeZo
            _windowsServiceInstalledProduct = GetInstalledProduct("PolicyServer Windows Service");
            // These four lookups follow the refresh under the second key, so a component
            // registered only under the first key stays null here until the fallback block below.
            _webServiceInstalledProduct = GetInstalledProduct("PolicyServer Web Service");
            _wirelessServiceInstalledProduct = GetInstalledProduct("PolicyServer Wireless Service");
            _clientWebServiceInstalledProduct = GetInstalledProduct("PolicyServer Client Services");

            // Sometime, due to some issue (like MA-32902), PS MMC snapin may be installed with CydaNia product key.
            // Check again here.
            if (_mmcInstalledProduct == null)
            {
                // Runs only when the first-key lookup found nothing, giving the MMC entry a second
                // chance under the second key.
                _mmcInstalledProduct = GetInstalledProduct("PolicyServer MMC")
                                        ?? GetInstalledProduct("PolicyServer MMC Snapin");
            }

            // The TMEE service and the FIPS entries are looked up only under the second key; the
            // fallback block below does not retry them.
            _tmeeServiceInstalledProduct = GetInstalledProduct("TMEEService");
            _tmfipsProduct = GetInstalledTmFips();

            // Old versions due to some situations may got com for trend parts so we are now overriding for 
            // CydaNia if we find any of the services that are installed under the CydaNia com but
            // not under Trend
            if (_webServiceInstalledProduct == null && _windowsServiceInstalledProduct == null)
            {
                // The fallback runs only when both the web service and the Windows service are
                // missing. It reloads the first key's list and re-reads the Windows, web and
                // wireless services. Client services and MMC keep their earlier values.
                RefreshProductList("CydaNia");

                // Old name for PolicyServerWindowsService
                _windowsServiceInstalledProduct = GetInstalledProduct("PolicyServer")
                                                    ?? GetInstalledProduct("PolicyServer Windows Service");

                // These assignments can replace earlier non-null values with null if the entry is
                // absent under the first key.
                _webServiceInstalledProduct = GetInstalledProduct("PolicyServer Web Service");
                _wirelessServiceInstalledProduct = GetInstalledProduct("PolicyServer Wireless Service");
            }

            // Must run after all lookups, because the uninstall and restore flags below depend on
            // it.
            installedVersion = GetInstalledVersion();
            // Both processes receive the same component references, so install and uninstall act
            // on exactly what was discovered here.
            installProcess = new PolicyServerInstallProcess(_windowsServiceInstalledProduct, _webServiceInstalledProduct, _wirelessServiceInstalledProduct, _clientWebServiceInstalledProduct, _mmcInstalledProduct, _tmeeServiceInstalledProduct, _mafipsl2CommonProduct, _tmfipsProduct);
            base.InstallProcess.ProcessComplete += InstallProcessProcessComplete;

            uninstallProcess = new PolicyServerUninstallProcess(_windowsServiceInstalledProduct, _webServiceInstalledProduct, _wirelessServiceInstalledProduct, _clientWebServiceInstalledProduct, _mmcInstalledProduct, _tmeeServiceInstalledProduct, _mafipsl2CommonProduct, _tmfipsProduct);
            base.UninstallProcess.ProcessComplete += UninstallProcessProcessComplete;
            // For example, an installed version of 3.0.8 allows uninstall but not restore, while
            // 3.0.9 allows both.
            allowUninstall = installedVersion >= new Version("3.0.8");
            allowRestore = installedVersion >= new Version("3.0.9");

            // Must come last; the two site names stay null when no previous site is found.
            FindPreviousInstalledWebsite();
        }

        /// <summary>
        /// Returns the base installProcess field cast to the derived type; the cast gives null if
        /// the field holds a different process type.
        /// </summary>
        public PolicyServerInstallProcess InstallProcess
        {
            get { return installProcess as PolicyServerInstallProcess; }
        }

        public new PolicyServerUninstallProcess UninstallProcess
        {
            get { return uninstallProcess as PolicyServerUninstallProcess; }
        }

        /// <summary>
        /// Reads the version straight from the Windows-service entry found by the constructor.
        /// </summary>
        protected override string FallbackVersion
        {
            get { return _windowsServiceInstalledProduct.Version; }
        }

        protected override string PrimaryAssembly
        {
            get { return "PolicyServerWindowService.exe"; }
        }

        protected override string InstalledProductDir
        {
            get { return "PolicyServer"; }
        }

        // The service site name will be found during FindPreviousInstalledWebsite.
        // If the service was not installed, will be null or empty.
        public string InstalledWebServiceSiteName
        {
            get { return _installedWebServiceSiteName; }
        }

        // The client proxy site name will be found during FindPreviousInstalledWebsite.
        // If the client proxy was not installed, will be null or empty.
        public string InstalledClientWebServiceSiteName
        {
            get { return _installedClientWebServiceSiteName; }
        }

       
        public string TMEEServiceFirewallRuleName
        {
            get { return "AlmeZo PolicyServer TMEEService"; }
        }

        /// <summary>
        /// Reads the port value, stored as a string, from the machine registry. A missing key or
        /// empty value gives 0, and "8080" gives 8080. Any exception, such as a non-numeric value
        /// or a non-string registry type, is logged and also gives 0.
        /// </summary>
        public int InstalledTMEEServicePort
        {
            get
            {
                var installedPort = 0;
                try
                {
                    // Opened through the process's default registry view, and the using
                    // declaration disposes the key when the getter returns.
                    using var tmeeServiceSetting = Registry.LocalMachine.OpenSubKey(@"Software\AlmeZo, Inc.\TMEEService");
                    if (tmeeServiceSetting != null)
                    {
                        var port = (string)tmeeServiceSetting.GetValue("port", "0");
                        if (!string.IsNullOrEmpty(port))
                        {
                            installedPort = int.Parse(port);
                        }
                    }
                }
                catch (Exception ex) 
                {
                    Diagnostics.Logging.Debug(ex);
                }
                return installedPort;
            }
        }

        public string ClientWebServiceFirewallRuleName
        {
            get { return "AlmeZo PolicyServer ClientWebService"; }
        }

       
        /// <summary>
        /// Asks local IIS for the port of the client-proxy site found earlier. It returns 0 when no
        /// site name was recorded or IIS no longer has a server by that name.
        /// </summary>
        public int InstalledClientWebServicePort
        {
            get
            {
                if (string.IsNullOrEmpty(_installedClientWebServiceSiteName))
                {
                    return 0;
                }
                var installedPort = 0;
                var installedWebService = new IIsWebService("localhost");
                var installedServer = installedWebService.GetWebServer(_installedClientWebServiceSiteName);
                if (installedServer != null)
                {
                    installedPort = installedServer.Port;
                }
                return installedPort;
            }
        }

        public int ClientWebServiceDefaultPort 
        {
            get { return 80; }
        }

        /// <summary>
        /// A successful install makes the embedded version the installed one and turns off restore.
        /// Uninstall is turned off whether the install succeeded or failed, then the product list
        /// is reloaded.
        /// </summary>
        private void InstallProcessProcessComplete(Configuration.InstallProcesses.MonitoredProcess sender, Diagnostics.TraceRecord e)
        {
            if (e.CallSite.Exception == null)
            {
                installedVersion = embeddedVersion;
                allowRestore = false;
            }
            allowUninstall = false;
            RefreshProductList(CompanyName);
        }

        /// <summary>
        /// Clears the installed version only when uninstall succeeded; the product list is reloaded
        /// either way.
        /// </summary>
        private void UninstallProcessProcessComplete(Configuration.InstallProcesses.MonitoredProcess sender, Diagnostics.TraceRecord e)
        {
            if (e.CallSite.Exception == null)
            {
                installedVersion = null;
            }
            RefreshProductList(CompanyName);
        }

        /// <summary>
        /// The order matters: the client-proxy site name must be known first so that the
        /// web-service search can skip that site.
        /// </summary>
        private void FindPreviousInstalledWebsite()
        {
            _installedClientWebServiceSiteName = FindClientProxyWebsiteName();
            _installedWebServiceSiteName = FindMAWebService2SiteName(_installedClientWebServiceSiteName);
        }

        /// <summary>
        /// Finds the proxy's IIS site from its registry entry and returns the site's display name,
        /// or null if no entry is found. Any exception is logged and also gives null.
        /// </summary>
        private string FindClientProxyWebsiteName()
        {
            string siteName = null;

            try
            {
                // Tries three places in turn: the native path, the Wow6432Node path, and finally
                // the 64-bit registry view, each tried only if the one before found nothing.
                RegistryKey psProxy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\AlmeZo, Inc.\PolicyServer Client Services");

                if (psProxy == null)
                    psProxy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\AlmeZo, Inc.\PolicyServer Client Services");

                // support 32-bit program working in 64-bit OS
                if (psProxy == null)
                {
                    using RegistryKey localMachineRegistryView64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    psProxy = localMachineRegistryView64.OpenSubKey(@"SOFTWARE\AlmeZo, Inc.\PolicyServer Client Services");
                }

                if (psProxy == null)
                {
                    return null;
                }

                // A missing or non-string TARGETSITE value becomes null and ends the lookup.
                string targetSite = psProxy.GetValue("TARGETSITE") as string;
                psProxy.Close();

                if (string.IsNullOrEmpty(targetSite))
                {
                    return null;
                }

                Diagnostics.Logging.Debug("read client web proxy TARGETSITE from registry:" + targetSite);

                targetSite = targetSite.Replace("/LM/", "");

                using DirectoryEntry entry = new DirectoryEntry(string.Format("IIS://localhost/{0}", targetSite));
                // The first ServerComment value is the site's display name; if the property is
                // empty the indexer throws, and the catch turns that into a null result.
                siteName = (string)entry.Properties["ServerComment"][0];

                Diagnostics.Logging.Debug("Find a existed client web proxy in " + siteName);
            }
            catch (Exception ex)
            {
                Diagnostics.Logging.Debug(ex);
            }

            return siteName;
        }

        /// <summary>
        /// Scans local IIS sites in the order GetIIsWebServerNames returns them. It returns the
        /// first site whose root has an MAWebService2 subdirectory, unless that site is ignoreSite.
        /// Passing null or empty for ignoreSite skips no site.
        /// </summary>
        private string FindMAWebService2SiteName(string ignoreSite)
        {
            try
            {
                // try to get old version site name
                IIsWebService service = new IIsWebService("localhost");
                string[] sites = service.GetIIsWebServerNames();
                foreach (string site in sites)
                {
                    var server = service.GetWebServer(site);
                    // If a site has no web server object or root directory, this throws, and the
                    // catch ends the whole scan with null, even when a later site would have
                    // matched.
                    var dir = server.GetRootDirectory().GetSubDirectory("MAWebService2");
                    if (dir != null)
                    {
                        // The site must not be there a client proxy side.
                        if (string.IsNullOrEmpty(ignoreSite) || site.CompareTo(ignoreSite) != 0)
                        {
                            // string.CompareTo is culture-sensitive and case-sensitive, so
                            // ignoreSite only skips a site whose name matches it exactly under the
                            // current culture.
                            Diagnostics.Logging.Debug("Find a existed web service in " + site);
                            return site;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Logging.Debug(ex);
            }

            return null;
        }
    }
}
