/*
 * Holds the TMEE service settings screen: the port, the certificate path and the password, with
 * Continue allowed only when the panel's own validation passes. The public constructor makes a
 * new-install panel with the given instructions. The private protected constructor lets a derived
 * controller, such as the restore one, supply its own panel, which is why _tmeePanel is visible to
 * derived classes.
 */
using System;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Configuration.Installation.Panels;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// The TMEE service of a new install: its port and the certificate it is set up with.
    /// </summary>
    public class TmeeServiceController : BasePanelController
    {
        private protected readonly TmeeServicePanel _tmeePanel;

        public TmeeServiceController(Control.ControlCollection parentControl, string name, string instructionText)
            : this(parentControl, name, new TmeeServicePanel(false, instructionText))
        {
        }

        private protected TmeeServiceController(Control.ControlCollection parentControl, string name, TmeeServicePanel tmeePanel)
            : base(parentControl)
        {
            _tmeePanel = tmeePanel;
            SetupPanel(_tmeePanel, name);
        }

        public int Port
        {
            // int.Parse throws a FormatException for text such as "" or "12a".
            get { return int.Parse(_tmeePanel.Port.Text); }
            set { _tmeePanel.Port.Text = value.ToString(); }
        }

        public string CertificatePath
        {
            get { return _tmeePanel.CertificatePath.Text; }
        }

        public string CertificatePassword
        {
            get { return _tmeePanel.CertificatePassword.Text; }
        }

        protected override void panel_Continue(object sender, EventArgs args)
        {
            if (_tmeePanel.ValidateTmeeData())
            {
                RaiseContinue(args);
            }
        }
    }
}
