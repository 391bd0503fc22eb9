/*
 * Collects the login and password for the database login that setup creates, and checks them
 * before setup goes on. Callers read the boxes through UserName and Password, and
 * ValidateLogonData must pass before those values are used. When a check fails, the method shows
 * the reason through ShowMessage and returns false.
 */
using System;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Data.AdminTypes;

namespace CydaNia.Configuration.Installation.Panels
{
    /// <summary>
    /// The application login that setup creates for the new databases.
    /// </summary>
    public class CreateDatabaseLogonPanel : BasePanel
    {
        internal readonly TextBox Login, PasswordBox, Confirmation;

        public CreateDatabaseLogonPanel()
            : base(NonBrandedResources.CreateDatabaseTitle)
        {
            Login = AddTextBox(NonBrandedResources.LabelLogin);
            PasswordBox = AddTextBox(NonBrandedResources.LabelPassword, true);
            Confirmation = AddTextBox(NonBrandedResources.LabelConfirmPassword, true);
        }

        public string UserName
        {
            get { return Login.Text; }
        }

        public string Password
        {
            get { return PasswordBox.Text; }
        }

        public bool ValidateLogonData(string dbAdminUserName, string logAdminUserName)
        {
            // Confirmation is not among the boxes passed to Filled; an empty confirmation next to
            // a filled password is caught by the mismatch check below instead.
            if (!Filled(Login, PasswordBox))
            {
                return false;
            }
            if (PasswordBox.Text != Confirmation.Text)
            {
                ShowMessage(NonBrandedResources.PasswordsDoNotMatch);
                return false;
            }
            // The names are compared ignoring case, so "SA" is refused when the database
            // administrator is "sa".
            if (string.Equals(UserName, dbAdminUserName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(UserName, logAdminUserName, StringComparison.OrdinalIgnoreCase))
            {
                ShowMessage(NonBrandedResources.LoginMustDifferFromAdministrator);
                return false;
            }
            return true;
        }
    }
}
