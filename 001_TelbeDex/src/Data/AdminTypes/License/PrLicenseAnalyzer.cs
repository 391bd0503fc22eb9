using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Module = CydaNia.Data.AdminTypes.PrLicensingModule;

namespace CydaNia.Data.AdminTypes.License
{
    /// <summary>
    /// Reads a licence: the trial licence, when it expires, its grace period, when to remind of its end and the
    /// applications it enables.
    /// </summary>
    public static class PrLicenseAnalyzer
    {
        /// <summary>
        /// DaysToRemind picks one of these two: the trial value only for the exact trial activation
        /// code.
        /// </summary>
        public const int DayRemind_forFullLicense = 30;
        public const int DayRemind_forTrialLicense = 7;

        /// <summary>
        /// Invariant-culture text of eight digits, year then month then day, in both
        /// TrialLicenseInfo and ExpiredDate.
        /// </summary>
        private const string DateFormat = "yyyyMMdd";
        private const int TrialDays = 30;
        /// <summary>
        /// A licence counts as a trial only when AC equals this text exactly, compared
        /// case-sensitively.
        /// </summary>
        private const string TrialActivationCode = "PolicyServer Trial License";
        private static readonly string[] LicensedApplications = { "FullDiskEncryption", "FileArmorOnly", "KeyArmor" };

        /// <summary>A new trial licence: every application, expiring 30 days from today.</summary>
        public static Module.PrLicenseInfo TrialLicenseInfo
        {
            get
            {
                // Each read builds a new object dated from the current UTC day, so two reads
                // either side of midnight UTC differ by a day.
                return new Module.PrLicenseInfo
                {
                    AC = TrialActivationCode,
                    ExpirationDate = DateTime.UtcNow.Date.AddDays(TrialDays).ToString(DateFormat, CultureInfo.InvariantCulture),
                    GracePeriod = "0",
                    SeatsNumber = "100",
                    LicenseEnforcementFlag = "1",
                    Applications = string.Join(",", LicensedApplications)
                };
            }
        }

        /// <summary>
        /// A trial has no stored licence text, so lic is empty rather than null.
        /// </summary>
        public static Module.PrLicenseProfile TrialLicenseProfile
        {
            get { return new Module.PrLicenseProfile { lic = string.Empty }; }
        }

        /// <summary>The licence has an activation code and works today (before its expiry plus its grace period).</summary>
        public static bool isValidLicense(PrLicensingModule.PrLicenseInfo info)
        {
            // The AC check comes first, so an empty code returns false before the date and grace
            // texts are parsed. Otherwise the licence ends at 00:00 UTC of the expiry day plus
            // GracePeriod days, and a grace of "0" ends it when that day starts.
            return !string.IsNullOrEmpty(info.AC) && ExpiredDate(info).AddDays(GracePeriodDays(info)) > DateTime.UtcNow;
        }

        /// <summary>Each licensable application, enabled when the licence names it.</summary>
        public static Dictionary<string, bool> ApplicationsEnableStatus(PrLicensingModule.PrLicenseInfo info)
        {
            // A null Applications enables nothing. Names must match exactly, so "KeyArmor,
            // FileArmorOnly" leaves FileArmorOnly off, because it splits to " FileArmorOnly" with
            // the space.
            string[] licensed = (info.Applications ?? string.Empty).Split(',');
            // Names the licence lists beyond these three are ignored, and the result always has
            // exactly these three keys.
            return LicensedApplications.ToDictionary(application => application, application => licensed.Contains(application));
        }

        /// <summary>The start (UTC) of the day the licence expires.</summary>
        public static DateTime ExpiredDate(PrLicensingModule.PrLicenseInfo info)
        {
            // Together these styles give a Utc-kind value, so it compares like with like against
            // DateTime.UtcNow. Null or non-yyyyMMdd text throws.
            return DateTime.ParseExact(info.ExpirationDate, DateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// Whole days; null or non-integer text throws, and a negative number ends the licence
        /// before its expiry day.
        /// </summary>
        public static int GracePeriodDays(PrLicensingModule.PrLicenseInfo info)
        {
            return int.Parse(info.GracePeriod, CultureInfo.InvariantCulture);
        }

        /// <summary>How many days before its expiry a licence is reminded of.</summary>
        public static int DaysToRemind(PrLicensingModule.PrLicenseInfo info)
        {
            return info.AC == TrialActivationCode ? DayRemind_forTrialLicense : DayRemind_forFullLicense;
        }
    }
}
