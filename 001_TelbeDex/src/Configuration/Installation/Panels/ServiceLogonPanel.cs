/*
 * Lets the user choose the account the Policy Server services run as and returns it as
 * WindowsCredentials. Local system is checked by default. The domain, user name and password boxes
 * matter only when the domain account is chosen.
 */
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;

namespace CydaNia.Configuration.Installation.Panels
{
    /// <summary>
    /// The account the Policy Server services run as: local system, or a domain account.
    /// </summary>
    public class ServiceLogonPanel : BasePanel
    {
        internal readonly RadioButton LocalSystem = new RadioButton { Text = NonBrandedResources.LabelLocalSystem, Checked = true };
        internal readonly RadioButton DomainAccount = new RadioButton { Text = NonBrandedResources.LabelDomainAccount };
        internal readonly TextBox Domain, UserName, Password;

        public ServiceLogonPanel()
            : base(NonBrandedResources.ServiceLogonTitle)
        {
            AddRow(LocalSystem);
            AddRow(DomainAccount);
            Domain = AddTextBox(NonBrandedResources.LabelDomain);
            UserName = AddTextBox(NonBrandedResources.LabelUserName);
            Password = AddTextBox(NonBrandedResources.LabelPassword, true);
        }

        /// <summary>The account chosen, or null when the domain account is not filled in.</summary>
        public WindowsCredentials ServiceLogon
        {
            get
            {
                // While local system is checked, any text left in the domain boxes is ignored.
                if (LocalSystem.Checked)
                {
                    return new WindowsCredentials(WindowsLogonType.System);
                }
                // All three boxes must pass Filled; otherwise the getter returns null, and callers
                // must treat the choice as incomplete.
                return Filled(Domain, UserName, Password)
                    ? new WindowsCredentials(UserName.Text, Password.Text, Domain.Text, WindowsLogonType.Service)
                    : null;
            }
        }
    }
}
