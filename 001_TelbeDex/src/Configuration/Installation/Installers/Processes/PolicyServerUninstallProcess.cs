/*
 * Removes the installed services and their supporting pieces in a fixed order. The Windows
 * services are stopped first so their products can be uninstalled. Each product is then
 * uninstalled, the IIS virtual directories and the application pool are removed, and the firewall
 * rules are deleted. The shared common and FIPS components go last. The installed-product fields
 * come from the constructor and are only read in OnProcessRun.
 */
using System.Collections.Generic;
using CydaNia.Configuration.Installation.IIs;
using CydaNia.Configuration.Installation.Windows;
using CydaNia.Diagnostics;
using CydaNia.Diagnostics.Properties;

namespace CydaNia.Configuration.Installation.Installers.Processes
{
    /// <summary>
    /// Uninstalls the Policy Server MSI.
    /// </summary>
    public class PolicyServerUninstallProcess : MsiUninstallProcess
    {
        readonly InstalledProduct clientWebServicesInstalledProduct;
        readonly InstalledProduct webServiceInstalledProduct;
        readonly InstalledProduct windowsServiceInstalledProduct;
        readonly InstalledProduct wirelessServiceInstalledProduct;
        readonly InstalledProduct _mmcInstalledProduct;
        readonly InstalledProduct _tmeeServiceInstalledProduct;
        /// <summary>
        /// These lists are not uninstalled one by one here but are passed together to
        /// InstallUninstallFips.
        /// </summary>
        readonly List<InstalledProduct> _mafipsl2CommonProduct;
        readonly List<InstalledProduct> _tmfipsProduct;

        public PolicyServerUninstallProcess(InstalledProduct windowsServiceInstalledProduct, InstalledProduct webServiceInstalledProduct, InstalledProduct wirelessServiceInstalledProduct, InstalledProduct clientWebServiceInstalledProduct, InstalledProduct mmcInstalledProduct, InstalledProduct tmeeServiceInstalledProduct, List<InstalledProduct> mafipsl2CommonProduct, List<InstalledProduct> tmfipsProduct)
            : base("PolicyServer Services", null, 45, DiagnosticsResources.TraceMessageUninstallingPolicyServerServices)
        {
            this.windowsServiceInstalledProduct = windowsServiceInstalledProduct;
            this.webServiceInstalledProduct = webServiceInstalledProduct;
            this.wirelessServiceInstalledProduct = wirelessServiceInstalledProduct;
            this.clientWebServicesInstalledProduct = clientWebServiceInstalledProduct;
            _mmcInstalledProduct = mmcInstalledProduct;
            _tmeeServiceInstalledProduct = tmeeServiceInstalledProduct;
            _mafipsl2CommonProduct = mafipsl2CommonProduct;
            _tmfipsProduct = tmfipsProduct;
        }

        protected override void OnProcessRun()
        {
            OnProcessStatus(TraceMessage.UninstallingPolicyServerServices);
            
            StopService("PolicyServerWindowsService");
            // and there may be two instances of the windows service!
            StopService("PolicyServer Windows Service");

            // Stopped here, well before its product is uninstalled further down.
            StopService("TMEEService");

            UninstallProduct(windowsServiceInstalledProduct); 
            UninstallProduct(webServiceInstalledProduct);
			UninstallProduct(clientWebServicesInstalledProduct);            
			UninstallProduct(wirelessServiceInstalledProduct); 
            // Runs after the web service products are gone and before the remaining products and
            // the firewall rules.
            UninstallIisResources();
             
			UninstallProduct(_tmeeServiceInstalledProduct);
            RemoveRuleFromWindowsFirewall();

            UninstallProduct(_mmcInstalledProduct);            
            // Shared components are uninstalled only after all the products above them.
            InstallUninstallCommon(InstallUninstall.Uninstall);
            InstallUninstallFips(InstallUninstall.Uninstall, _mafipsl2CommonProduct, _tmfipsProduct);

            UninstallRemoveResources();

            OnProcessStatus(TraceMessage.UninstallSucceeded);
        }

        private void UninstallIisResources()
        {
            // Binds to the W3SVC node of the local IIS.
            var localhostWebServices = new IIsWebService("localhost");

            // The names are server comments. GetWebServer returns the last server whose comment
            // matches, so two servers that share one comment both resolve to that last server.
            foreach (var webServerName in localhostWebServices.GetIIsWebServerNames())
            {
                var webServer = localhostWebServices.GetWebServer(webServerName);
                
                // Both virtual directories are removed from every web server found.
                RemoveVirtualDirectory(webServer, WebServiceVirtualDirectory);
                RemoveVirtualDirectory(webServer, WirelessServiceVirtualDirectory);
            }

            // The pool is removed once, after every server's directories are gone.
            RemoveApplicationPool(ApplicationPoolName);
        }

        void RemoveRuleFromWindowsFirewall()
        {
            var firewall = new Firewall();

            // Each entry's Key is the port and its Value goes to the third argument; every rule is
            // deleted as TCP.
            foreach (var portToRule in FirewallRuleForRemoving)
            {
                firewall.DeletePortFromWindowFirewall(portToRule.Key, enm_Firewall_Protocol.TCP, portToRule.Value);
            }
        }
    }
}
