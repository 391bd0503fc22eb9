/*
 * Collects the TMEE service port and, when needed, a certificate file and its password, and checks
 * them in ValidateTmeeData. The restore flag decides whether the certificate is always required or
 * only installed when the user asks for it.
 */
using System.IO;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Data.AdminTypes;

namespace CydaNia.Configuration.Installation.Panels
{
    /// <summary>
    /// The port of the TMEE service and its certificate (a file and its password). When a certificate is
    /// installed already (restore), a new one is installed only if asked for.
    /// </summary>
    public class TmeeServicePanel : BasePanel
    {
        internal readonly TextBox Port, CertificatePath, CertificatePassword;
        internal readonly CheckBox NewCertificate = new CheckBox { Text = NonBrandedResources.LabelInstallNewCertificate, Checked = true };

        public TmeeServicePanel(bool restore, string instructionText = null)
            : base(NonBrandedResources.TmeeServiceTitle)
        {
            AddRow(new Label { Text = instructionText });
            Port = AddTextBox(NonBrandedResources.LabelPort);
            // On a new install the checkbox stays checked but is never added to the panel, so
            // RequireInstallCertificate is always true. On restore the checkbox is shown and
            // starts unchecked.
            if (restore)
            {
                NewCertificate.Checked = false;
                AddRow(NewCertificate);
            }
            CertificatePath = AddTextBox(NonBrandedResources.LabelCertificatePath);
            CertificatePassword = AddTextBox(NonBrandedResources.LabelCertificatePassword, true);
        }

        public bool RequireInstallCertificate
        {
            get { return NewCertificate.Checked; }
        }

        public bool ValidateTmeeData()
        {
            int port;
            if (!int.TryParse(Port.Text, out port) || port < 1 || port > 65535)
            {
                ShowMessage(NonBrandedResources.PortNotValid);
                return false;
            }
            // The path is checked only when a certificate is to be installed. The password box is
            // not checked here at all.
            if (RequireInstallCertificate && !File.Exists(CertificatePath.Text))
            {
                ShowMessage(NonBrandedResources.CertificateNotFound);
                return false;
            }
            return true;
        }
    }
}
