// Stand-in for the licensing module's activation-code check (ActivationCodeValidator), which cannot be had here.
// It refuses every activation code: Validate() is false and the licence it gives is empty.
namespace CydaNia.Data.AdminTypes.License
{
    public class ActivationCodeValidator
    {
        public ActivationCodeValidator(string activationCode)
        {
        }

        public AdminTypes.PrLicensingModule.PrLicenseInfo ValidedLicenseInfo { get; } = new AdminTypes.PrLicensingModule.PrLicenseInfo();

        public bool Validate()
        {
            return false;
        }
    }
}
