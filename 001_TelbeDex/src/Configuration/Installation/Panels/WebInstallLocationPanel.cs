using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Data.AdminTypes;

namespace CydaNia.Configuration.Installation.Panels
{
    /// <summary>
    /// The IIS web site a web service is installed in, the port it is to listen on, and whether the
    /// management console is installed too.
    /// </summary>
    public class WebInstallLocationPanel : BasePanel
    {
        internal readonly Label Location, VirtualDirectory, CurrentPort;
        internal readonly ComboBox Sites = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        internal readonly TextBox NewPort;
        internal readonly CheckBox InstallMmc = new CheckBox { Text = NonBrandedResources.LabelInstallMmc, Checked = true };

        public WebInstallLocationPanel(bool offerMmc, string instructions)
            : base(NonBrandedResources.WebInstallLocationTitle)
        {
            Location = AddRow(new Label());
            AddRow(new Label { Text = instructions });
            VirtualDirectory = AddRow(new Label());
            // The site list is put straight into Fields as a label and a drop-down list.
            // DropDownList lets the user pick only a listed site, not type one.
            Fields.Controls.Add(new Label { Text = NonBrandedResources.LabelWebSite, AutoSize = true });
            Fields.Controls.Add(Sites);
            // CurrentPort and NewPort start hidden, and nothing in this class shows them.
            CurrentPort = AddRow(new Label { Visible = false });
            NewPort = AddTextBox(NonBrandedResources.LabelNewPort);
            NewPort.Visible = false;
            // When offerMmc is false the checkbox is hidden but stays checked, since it starts
            // with Checked = true.
            InstallMmc.Visible = offerMmc;
            AddRow(InstallMmc);
        }
    }
}
