// Stand-in for the licensing module's licence-profile store and reader (PrLicensingModule), which cannot be had
// here: this machine keeps no licence profile, and a profile cannot be read (it gives an empty licence).
namespace CydaNia.Data.AdminTypes
{
    public static class PrLicensingModule
    {
        public class PrLicenseInfo : License.PrLicensingModule.PrLicenseInfo
        {
        }

        public class PrLicenseProfile : License.PrLicensingModule.PrLicenseProfile
        {
        }

        public static PrLicenseInfo ConvertProfileToInfo(License.PrLicensingModule.PrLicenseProfile profile)
        {
            return new PrLicenseInfo();
        }

        public static PrLicenseProfile RetrieveLicProfile()
        {
            return new PrLicenseProfile { lic = string.Empty };
        }
    }
}
