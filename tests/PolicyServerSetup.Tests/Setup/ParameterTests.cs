/*
 * Checks how InstallParameterHelper reads the setup command line. It covers name=value arguments,
 * database logons with their defaults, an Encrypted value taking the place of its plain form, and
 * the service port and logon. It also covers the exceptions raised for missing, malformed or
 * duplicate parameters.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CydaNia.Configuration.Installation;
using CydaNia.Data.ClientTypes;
using Xunit;

namespace PolicyServerSetup.Tests.Setup
{
	public class ParameterTests
	{
		/// <summary>A value as an *Encrypted argument carries it: a prefix character, then Base64 of the IV and the AES cipher text.</summary>
		private static string Encrypted(string text)
		{
			using (var aes = Aes.Create())
			{
				aes.Key = new byte[32];
				// The text is encoded as UTF-16 before encryption; Aes.Create supplies a random
				// IV.
				byte[] plain = Encoding.Unicode.GetBytes(text);
				byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
				// The IV is put in front of the cipher text. Example: "Secret#1" is 16 bytes,
				// which with the default PKCS7 padding encrypts to 32, so 48 bytes go into Base64.
				return "#" + Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
			}
		}

		[Fact]
		public void TheCommandLineIsReadAsTheCodeReadsIt()
		{
			var parameters = InstallParameterHelper.GetInstallParameterDictionary(new[]
			{
				"install", "PrimaryDbServerName=db,1433", "primarydbadminpassword=a=b",
				"PrimaryDbApplicationPassword=plain", "PrimaryDbApplicationPasswordEncrypted=" + Encrypted("Secret#1")
			});

			var admin = InstallParameterHelper.GetPrimaryAdminDatabaseLogin(parameters);
			var application = InstallParameterHelper.GetPrimaryApplicationDatabaseLogin(parameters);
			var logApplication = InstallParameterHelper.GetLogApplicationDatabaseLogin(parameters, application);
			// The admin user defaults to sa and the application user to madb; the log logon keeps
			// the application logon's server and user.
			Assert.Equal(new[] { "db,1433", "sa", "a=b" }, new[] { admin.Server, admin.UserName, admin.Password });
			Assert.Equal(new[] { "db,1433", "madb", "Secret#1" }, new[] { logApplication.Server, logApplication.UserName, logApplication.Password });
			// No port was given, so 8080 is returned.
			Assert.Equal(8080, InstallParameterHelper.GetTmeeServicePortNumber(parameters));
			Assert.Equal(WindowsLogonType.System, InstallParameterHelper.GetServiceLogin(parameters).Type);

			// "80a" is not a number, so reading the port throws FormatException; a domain without
			// the rest of a service account gives ArgumentNullException.
			var none = InstallParameterHelper.GetInstallParameterDictionary(new[] { "serviceaccountdomain=example", "tmeeserviceportnumber=80a" });
			Assert.Equal("primarydbadminpassword", Assert.Throws<ArgumentNullException>(() => InstallParameterHelper.GetPrimaryAdminDatabaseLogin(none)).ParamName);
			Assert.Throws<FormatException>(() => InstallParameterHelper.GetTmeeServicePortNumber(none));
			Assert.Throws<ArgumentNullException>(() => InstallParameterHelper.GetServiceLogin(none));
			// Names that differ only in case count as duplicates.
			Assert.Throws<ArgumentException>(() => InstallParameterHelper.GetInstallParameterDictionary(new[] { "CertPath=a", "certpath=b" }));
		}
	}
}
