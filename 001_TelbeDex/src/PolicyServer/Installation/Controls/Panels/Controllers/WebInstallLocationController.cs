/*
 * Lets the user pick a site of the local IIS and, optionally, a new port. GoForward lists the site
 * names without IgnoreSites and selects the first one, which raises SelectedIndexChanged.
 * SiteSelected then looks up the site, shows its port and raises TargetSiteSelectionChanged.
 * Continue needs a selected site and, when the port box is shown, a port of at least 1.
 * SiteSelected uses the service that GoForward creates, so GoForward must fill the list before any
 * selection is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Configuration.Installation.IIs;
using CydaNia.Configuration.Installation.Panels;
using CydaNia.Data.AdminTypes;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// The IIS web site a web service goes in (sites to ignore are not offered) and the port it listens on.
    /// </summary>
    public sealed class WebInstallLocationController : BasePanelController
    {
        private readonly WebInstallLocationPanel _locationPanel;
        private IIsWebService _webService;

        public event EventHandler TargetSiteSelectionChanged;

        public WebInstallLocationController(Control.ControlCollection parentControl, bool offerMmc, string name, string instructions)
            : base(parentControl)
        {
            _locationPanel = new WebInstallLocationPanel(offerMmc, instructions);
            SetupPanel(_locationPanel, name);
            _locationPanel.Sites.SelectedIndexChanged += SiteSelected;
        }

        public string VirtualDirectory
        {
            set { _locationPanel.VirtualDirectory.Text = value; }
        }

        public string WebSiteInstallLocation
        {
            set { _locationPanel.Location.Text = value; }
        }

        public List<string> IgnoreSites { get; set; } = new List<string>();

        public IIsWebServer TargetSite { get; private set; }

        /// <summary>The port of the site selected, -1 if none is.</summary>
        public int Port
        {
            get { return TargetSite == null ? -1 : TargetSite.Port; }
        }

        /// <summary>The port asked for, -1 if it is not a number.</summary>
        public int NewPort
        {
            // For example, "8080" gives 8080, and "" or "80a" gives -1. "0" gives 0, which
            // Continue rejects as below 1.
            get { return int.TryParse(_locationPanel.NewPort.Text, out var port) ? port : -1; }
            set { _locationPanel.NewPort.Text = value.ToString(); }
        }

        public bool InstallMmc
        {
            // The check box counts only while it is visible, so a ticked but hidden box reads as
            // false.
            get { return _locationPanel.InstallMmc.Visible && _locationPanel.InstallMmc.Checked; }
        }

        public void ShowPortSetting()
        {
            _locationPanel.CurrentPort.Visible = true;
            _locationPanel.NewPort.Visible = true;
        }

        public void DisableNewPort()
        {
            _locationPanel.NewPort.Enabled = false;
        }

        public void ShowPortIsInUse()
        {
            // The message shows NewPort as parsed, so text that is not a number appears as -1.
            _locationPanel.ShowMessage(string.Format(NonBrandedResources.PortIsInUse, NewPort));
        }

        /// <summary>Offers the web sites of the local IIS.</summary>
        public override void GoForward()
        {
            _webService = new IIsWebService("localhost");
            _locationPanel.Sites.Items.Clear();
            // Except compares names exactly and case-sensitively and also drops duplicate names;
            // ToArray<object> gives the object[] that AddRange takes.
            _locationPanel.Sites.Items.AddRange(_webService.GetIIsWebServerNames().Except(IgnoreSites).ToArray<object>());
            _locationPanel.DisplayPanel();
            if (_locationPanel.Sites.Items.Count > 0)
            {
                // Setting the index raises SelectedIndexChanged, which sets TargetSite; when there
                // are no sites, nothing is selected here.
                _locationPanel.Sites.SelectedIndex = 0;
            }
        }

        protected override void panel_Continue(object sender, EventArgs args)
        {
            if (TargetSite == null)
            {
                _locationPanel.ShowMessage(NonBrandedResources.SelectWebSite);
            }
            else if (_locationPanel.NewPort.Visible && NewPort < 1)
            {
                _locationPanel.ShowMessage(NonBrandedResources.PortNotValid);
            }
            else
            {
                RaiseContinue(args);
            }
        }

        private void SiteSelected(object sender, EventArgs args)
        {
            // The cast holds because the list holds only the string names added in GoForward.
            TargetSite = _webService.GetWebServer((string)_locationPanel.Sites.SelectedItem);
            _locationPanel.CurrentPort.Text = string.Format(NonBrandedResources.LabelCurrentPort, Port);
            TargetSiteSelectionChanged?.Invoke(this, args);
        }
    }
}
