using System.Windows.Forms;
using CydaNia.Configuration.Installation.Panels;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// The TMEE service of an install that has its certificate: its port, and a new certificate if one is asked for.
    /// </summary>
    public sealed class RestoreTmeeServiceController : TmeeServiceController
    {
        /// <summary>
        /// Built with true, where the new-install constructor passes false and instruction text.
        /// </summary>
        public RestoreTmeeServiceController(Control.ControlCollection parentControl, string name)
            : base(parentControl, name, new TmeeServicePanel(true))
        {
        }

        public bool RequireInstallCertificate
        {
            get { return _tmeePanel.RequireInstallCertificate; }
        }
    }
}
