using System;
using System.Globalization;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.License;
using Xunit;

namespace PolicyServerSetup.Tests.Setup
{
	public class LicenceTests
	{
		private static string Date(int daysFromToday)
		{
			return DateTime.UtcNow.Date.AddDays(daysFromToday).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
		}

		[Fact]
		public void ALicenceWorksUntilItsExpiryPlusItsGracePeriod()
		{
			PrLicensingModule.PrLicenseInfo trial = PrLicenseAnalyzer.TrialLicenseInfo;
			Assert.Equal(DateTime.UtcNow.Date.AddDays(30), PrLicenseAnalyzer.ExpiredDate(trial));
			Assert.True(PrLicenseAnalyzer.isValidLicense(trial));
			Assert.Equal(PrLicenseAnalyzer.DayRemind_forTrialLicense, PrLicenseAnalyzer.DaysToRemind(trial));
			Assert.DoesNotContain(false, PrLicenseAnalyzer.ApplicationsEnableStatus(trial).Values);

			var full = new PrLicensingModule.PrLicenseInfo { AC = "AB12-CD34", ExpirationDate = Date(-1), GracePeriod = "2", Applications = "KeyArmor" };
			Assert.True(PrLicenseAnalyzer.isValidLicense(full));
			full.GracePeriod = "1";
			Assert.False(PrLicenseAnalyzer.isValidLicense(full));
			Assert.Equal(PrLicenseAnalyzer.DayRemind_forFullLicense, PrLicenseAnalyzer.DaysToRemind(full));
			var applications = PrLicenseAnalyzer.ApplicationsEnableStatus(full);
			Assert.True(applications["KeyArmor"]);
			Assert.False(applications["FullDiskEncryption"]);

			Assert.False(PrLicenseAnalyzer.isValidLicense(new PrLicensingModule.PrLicenseInfo()));
		}
	}
}
