/*
 * Collects a new web site's name, home folder and port, validates them and hands them out as a
 * WebSite. Callers can preset or lock the port and name one port to refuse. ValidateWebSiteData
 * should pass before CreateWebSite is read.
 */
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Data.AdminTypes;

namespace CydaNia.Configuration.Installation.Panels
{
    /// <summary>
    /// A new IIS web site: its name, home folder and port.
    /// </summary>
    public class CreateWebSitePanel : BasePanel
    {
        internal readonly Label Location;
        internal readonly TextBox SiteName, HomeFolder, Port;
        /// <summary>
        /// -1 stands for no refused port: it lies outside 1 to 65535, so it never matches a port
        /// that passes the range check.
        /// </summary>
        private int _ignorePort = -1;

        public CreateWebSitePanel(string instructionText)
            : base(NonBrandedResources.CreateWebSiteTitle)
        {
            AddRow(new Label { Text = instructionText });
            Location = AddRow(new Label());
            SiteName = AddTextBox(NonBrandedResources.LabelWebSite);
            HomeFolder = AddTextBox(NonBrandedResources.LabelHomeFolder);
            Port = AddTextBox(NonBrandedResources.LabelPort);
        }

        public string WebSiteCreateLocation
        {
            set { Location.Text = value; }
        }

        public WebSite CreateWebSite
        {
            // int.Parse throws on text that is not a number, so this getter relies on
            // ValidateWebSiteData having passed first.
            get { return new WebSite(SiteName.Text, HomeFolder.Text, "", int.Parse(Port.Text), ""); }
        }

        public void DisablePort()
        {
            Port.Enabled = false;
        }

        public void SetPort(int num)
        {
            Port.Text = num.ToString();
        }

        public void SetIgnorePort(int num)
        {
            _ignorePort = num;
        }

        public bool ValidateWebSiteData()
        {
            if (!Filled(SiteName, HomeFolder, Port))
            {
                return false;
            }
            int port;
            // After SetIgnorePort(80), the text "80" is refused just as "0" or "65536" is.
            if (!int.TryParse(Port.Text, out port) || port < 1 || port > 65535 || port == _ignorePort)
            {
                ShowMessage(NonBrandedResources.PortNotValid);
                return false;
            }
            return true;
        }
    }
}
