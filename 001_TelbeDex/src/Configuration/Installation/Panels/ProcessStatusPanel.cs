using System.Drawing;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Data.AdminTypes;

namespace CydaNia.Configuration.Installation.Panels
{
    /// <summary>
    /// The status lines of a running install or uninstall, and its failure if it fails.
    /// </summary>
    public class ProcessStatusPanel : BasePanel
    {
        internal readonly ListBox StatusLines = new ListBox { Width = 560, Height = 240 };
        internal readonly Label Failure = new Label { ForeColor = Color.Red };

        public ProcessStatusPanel()
            : base(NonBrandedResources.InstallStatusTitle)
        {
            AddRow(StatusLines).AutoSize = false;
            AddRow(Failure);
            // On this screen the continue button ends the wizard, so it reads Finish.
            ContinueButton.Text = NonBrandedResources.ButtonFinish;
        }

        /// <summary>Enables the buttons once the process has ended, or disables them while it runs.</summary>
        public void EnableButtons(bool enabled)
        {
            // Every control in Buttons is switched, including any added later, so nothing can be
            // clicked while the process runs.
            foreach (Control button in Buttons.Controls)
            {
                button.Enabled = enabled;
            }
        }
    }
}
