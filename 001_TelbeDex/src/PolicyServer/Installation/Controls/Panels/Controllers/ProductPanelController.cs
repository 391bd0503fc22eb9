/*
 * Drives the product screen. Clicks on its Install, Uninstall and License buttons are raised again
 * as this controller's own events, with the controller as sender. Going forward and going back
 * both just show the product again. It also reports whether SQL Server is installed locally by
 * reading the registry.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Configuration.Installation.Panels;
using CydaNia.PolicyServer.Installation.InstallProcess;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// The product screen: Install (or upgrade), Uninstall, License and Exit.
    /// </summary>
    public sealed class ProductPanelController : BasePanelController
    {
        private readonly ProductPanel _productPanel;

        public event EventHandler Install;
        public event EventHandler Uninstall;
        public event EventHandler License;

        public ProductPanelController(Control.ControlCollection parentControl, string name, PolicyServerProduct product)
            : base(parentControl)
        {
            _productPanel = new ProductPanel(product);
            SetupPanel(_productPanel, name);
            // Because of ?., a click does nothing when no handler is subscribed.
            _productPanel.InstallButton.Click += (sender, args) => Install?.Invoke(this, args);
            _productPanel.UninstallButton.Click += (sender, args) => Uninstall?.Invoke(this, args);
            _productPanel.LicenseButton.Click += (sender, args) => License?.Invoke(this, args);
        }

        /// <summary>A SQL Server instance is installed on this computer.</summary>
        public bool LocalSqlServerAvailable
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                {
                    // InstalledInstances is a multi-string value listing instance names. A missing
                    // key (key is null), a missing value or a value of another type each give
                    // null, so the property is false; it is also false for an empty list.
                    var instances = key?.GetValue("InstalledInstances") as string[];
                    return instances != null && instances.Length > 0;
                }
            }
        }

        public override void GoForward()
        {
            _productPanel.ShowProduct();
        }

        public override void GoBack()
        {
            _productPanel.ShowProduct();
        }
    }
}
