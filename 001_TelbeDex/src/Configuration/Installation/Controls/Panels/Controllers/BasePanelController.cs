using System;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Forms;
using CydaNia.Configuration.InstallProcesses;

namespace CydaNia.Configuration.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// Drives one screen of the wizard: puts its panel among the parent's controls and raises Continue, Back
    /// and Exit, with itself as the sender, when the panel's buttons are used.
    /// </summary>
    public abstract class BasePanelController : Control
    {
        protected readonly ControlCollection parentControl;
        private BasePanel _panel;

        protected BasePanelController(ControlCollection parentControl)
        {
            this.parentControl = parentControl;
        }

        public event EventHandler Continue;
        public event EventHandler Back;
        public event EventHandler Exit;

        /// <summary>Shows the screen, coming from the one before it.</summary>
        public virtual void GoForward()
        {
            // _panel is null until SetupPanel has run.
            _panel.DisplayPanel();
        }

        /// <summary>Shows the screen again, coming back from the one after it.</summary>
        public virtual void GoBack()
        {
            _panel.DisplayPanel();
        }

        protected void SetupPanel(BasePanel panel, string name, string title = null)
        {
            _panel = panel;
            panel.Name = name;
            if (title != null)
            {
                panel.Title = title;
            }
            // panel_Continue is virtual, so a subclass can check the screen before Continue is
            // raised.
            panel.Continue += panel_Continue;
            // Re-raised with the controller as the sender, not the panel.
            panel.Back += (sender, args) => Back?.Invoke(this, args);
            panel.Exit += (sender, args) => Exit?.Invoke(this, args);
            // The panel joins the parent's collection, which DisplayPanel walks to hide the other
            // screens.
            parentControl.Add(panel);
        }

        public void RaiseContinue(EventArgs args)
        {
            Continue?.Invoke(this, args);
        }

        protected virtual void panel_Continue(object sender, EventArgs args)
        {
            RaiseContinue(args);
        }

        /// <summary>
        /// Runs a check in the wait form; when it fails, shows why and returns false.
        /// </summary>
        internal bool RunCheck(MonitoredProcess check, string caption)
        {
            // The dialog is owned by the form holding the parent collection's owner.
            using var waitForm = new MonitoredProcessWaitForm(parentControl.Owner.FindForm(), check);
            if (waitForm.ShowDialog() == DialogResult.OK)
            {
                return true;
            }
            // Any result but OK, Abort included, shows the process's LastException message.
            MessageBox.Show(parentControl.Owner, check.LastException.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
}
