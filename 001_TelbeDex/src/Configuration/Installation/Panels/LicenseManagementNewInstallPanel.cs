using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.License;

namespace CydaNia.Configuration.Installation.Panels
{
    /// <summary>
    /// The licence of a new install: the trial licence, or an activation code that the licensing module accepts.
    /// </summary>
    public class LicenseManagementNewInstallPanel : BasePanel
    {
        internal readonly RadioButton Trial = new RadioButton { Text = NonBrandedResources.LabelUseTrialLicense, Checked = true };
        internal readonly RadioButton Code = new RadioButton { Text = NonBrandedResources.LabelActivationCode };
        internal readonly TextBox ActivationCode = new TextBox { Width = 360 };

        public LicenseManagementNewInstallPanel()
            : base(NonBrandedResources.LicenseTitle)
        {
            AddRow(Trial);
            AddRow(Code);
            AddRow(ActivationCode).AutoSize = false;
        }

        /// <summary>The code comes from the master installer: a refusal is not reported, setup shows this screen.</summary>
        public bool IsMasterInstaller { get; set; }

        public bool UseTrialLicense
        {
            get { return Trial.Checked; }
        }

        /// <summary>
        /// Set only when ValidateActivationCode accepts a code. With the trial licence it keeps
        /// whatever it held before.
        /// </summary>
        public PrLicensingModule.PrLicenseInfo PrLicense { get; private set; }

        public PrLicensingModule.PrLicenseProfile PrProfile { get; }

        public int PrState { get; }

        public void SetActiveCode(string activeCode)
        {
            // A null or empty code selects the trial licence. Any other code selects the
            // activation code option with that code filled in.
            ActivationCode.Text = activeCode;
            (string.IsNullOrEmpty(activeCode) ? Trial : Code).Checked = true;
        }

        /// <summary>Leaves this screen as its Back button does, even while it is not shown.</summary>
        public void ClickBackButton()
        {
            RaiseBack();
        }

        public bool ValidateActivationCode()
        {
            // The trial licence needs no check and leaves PrLicense unchanged.
            if (UseTrialLicense)
            {
                return true;
            }
            if (ActivationCode.Text.Length == 0)
            {
                return Refuse(NonBrandedResources.ActivationCodeRequired);
            }
            var validator = new ActivationCodeValidator(ActivationCode.Text);
            if (!validator.Validate())
            {
                return Refuse(NonBrandedResources.ActivationCodeNotValid);
            }
            PrLicense = validator.ValidedLicenseInfo;
            return true;
        }

        /// <summary>
        /// Always returns false. The message is shown only outside the master installer.
        /// </summary>
        private bool Refuse(string message)
        {
            if (!IsMasterInstaller)
            {
                ShowMessage(message);
            }
            return false;
        }
    }
}
