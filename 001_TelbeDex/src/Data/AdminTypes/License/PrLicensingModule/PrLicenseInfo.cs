namespace CydaNia.Data.AdminTypes.License.PrLicensingModule
{
    /// <summary>
    /// A licence as the licensing module describes it. Dates are yyyyMMdd (UTC), numbers are text.
    /// </summary>
    public class PrLicenseInfo
    {
        /// <summary>
        /// The activation code; null or empty makes isValidLicense false whatever the dates say.
        /// </summary>
        public string AC;

        /// <summary>
        /// Must be yyyyMMdd, or ExpiredDate and isValidLicense throw.
        /// </summary>
        public string ExpirationDate;

        /// <summary>Days the licence still works after it expires.</summary>
        public string GracePeriod;

        /// <summary>
        /// A number as text; the trial licence sets "100".
        /// </summary>
        public string SeatsNumber;

        /// <summary>"0": the licence is not enforced.</summary>
        public string LicenseEnforcementFlag;

        /// <summary>The licensed applications: CydaNiaApplication names, comma separated.</summary>
        public string Applications;
    }

    /// <summary>
    /// A licence profile as the licensing module stores it; lic is its text (empty when there is none).
    /// </summary>
    public class PrLicenseProfile
    {
        public string lic;
    }
}
