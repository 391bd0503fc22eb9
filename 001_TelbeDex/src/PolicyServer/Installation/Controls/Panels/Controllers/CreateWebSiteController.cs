using System;
using System.Windows.Forms;
using CydaNia.Configuration.Installation;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Configuration.Installation.Panels;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// CreateWebSiteController provides the signatures to create IIS website for Policy Server.
    /// </summary>
    public sealed class CreateWebSiteController : BasePanelController
    {
        private readonly CreateWebSitePanel _createWebSitePanel;
        private string webSiteCreateLocationTitle;
        
        public CreateWebSiteController(Control.ControlCollection parentControl, string name, string instructionText = null)
            : base(parentControl)
        {
            _createWebSitePanel = new CreateWebSitePanel(instructionText);
            // The instruction text is fixed when the panel is built and cannot be changed later.
            SetupPanel(_createWebSitePanel, name, null);
        }

        ///<summary>
        /// Read / Write property used to display Create Website panel title for server and enterprise use cases.
        ///</summary>
        public string WebSiteInstallLocationTitle
        {
            get { return webSiteCreateLocationTitle; }
            set { webSiteCreateLocationTitle = value; }
        }

        /// <summary>
        /// Returns the WebSiteName, InstallDirectory, and IISPort.
        /// </summary>
        public WebSite WebSiteInfo { get; set; }

        public void DisablePort()
        {
            _createWebSitePanel.DisablePort();
        }

        public override void GoForward()
        {
            _createWebSitePanel.DisplayPanel();
            // Applied after DisplayPanel on every forward visit, so a title set after GoForward is
            // not shown until the next forward visit.
            _createWebSitePanel.WebSiteCreateLocation = webSiteCreateLocationTitle;
        }

        public override void GoBack()
        {
            _createWebSitePanel.DisplayPanel();
        }

        protected override void panel_Continue(object sender, EventArgs args)
        {
            // On failed validation Continue is not raised and WebSiteInfo keeps its previous
            // value.
            if (ValidateWebSiteParms()) { RaiseContinue(args); }
        }

        private bool ValidateWebSiteParms()
        {
            var returnVal = false;

            if (_createWebSitePanel.ValidateWebSiteData())
            {
                WebSiteInfo = _createWebSitePanel.CreateWebSite;
                returnVal = true;
            }

            return returnVal;
        }

        /// <summary>
        /// Used to specify single valid port number for IIS website
        /// </summary>
        /// <param name="num">port number</param>
        public void SetPort(int num)
        {
            _createWebSitePanel.SetPort(num);
        }

        /// <summary>
        /// Used to specify single port number to ignore for IIS website
        /// <remarks>useful when you already know another website uses common predefined port number</remarks>
        /// </summary>
        /// <param name="num">port number to ignore</param>
        public void SetIgnorePort(int num)
        {
            _createWebSitePanel.SetIgnorePort(num);
        }
    }
}
