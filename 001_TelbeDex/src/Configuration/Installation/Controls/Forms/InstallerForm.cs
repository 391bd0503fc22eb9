using System.Windows.Forms;
using CydaNia.Data.ClientTypes;
using CydaNia.PolicyServer.Installation.Controls.Panels.Controllers;

namespace CydaNia.Configuration.Installation.Controls.Forms
{
    /// <summary>
    /// The main window of the wizard: the install banner above the screens of the install controller.
    /// It closes when the controller exits.
    /// </summary>
    public class InstallerForm : Form
    {
        internal readonly Panel Screens = new Panel { Dock = DockStyle.Fill };

        public InstallerForm(PolicyServerInstallController installController)
        {
            Text = BrandedResources.PolicyServerInstallation;
            Width = 640;
            Height = 520;
            // Screens is added before the banner so it docks last and fills only the space the
            // banner leaves at the top.
            Controls.Add(Screens);
            Controls.Add(new PictureBox { Image = installController.GetInstallBanner(), Dock = DockStyle.Top, Height = 60 });
            installController.MainInstallerForm = this;
            installController.Exit += (sender, args) => Close();
            // Runs last, once the controller already knows this form and its Exit already closes
            // it.
            installController.StartInstallInteractivelyInsideControl(Screens.Controls);
        }

        /// <summary>Enables the close box again once an install or uninstall has ended.</summary>
        public void cmdEnableX_Click()
        {
            ControlBox = true;
        }
    }
}
