/*
 * Writes licence data into a chosen primary database and reads licence data from the installed
 * server's database. Both public write methods go through Write, which connects with the
 * SqlServerLogon, runs the given steps in one transaction, commits or rolls back, and then
 * disconnects. CreateLicense adds an enterprise, its administrator, the administrator's password
 * and application rows before WriteLicense. UpdateEnterpriseData only changes application flags
 * before WriteLicense. PrLicenseProfileStr and PrLicenseState must be set beforehand, because
 * WriteLicense reads them. The static readers use ReadInstalled, which opens a fresh connection
 * from the connection string in the registry.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Data.Access.User;
using CydaNia.Data.AdminTypes.Password;
using CydaNia.Data.ClientTypes;
using Microsoft.Win32;

namespace CydaNia.Data.AdminTypes
{
    /// <summary>
    /// Writes an enterprise, its administrator and its licence into the primary database: the activation code,
    /// licence profile and state on the Enterprise row, the licensed applications in EnterpriseApplications, and
    /// the expiry date, grace period and seats in PolicyServerSettings. The static members read the licence back
    /// from the installed Policy Server's database (the connection string its TMEE service keeps in the registry).
    /// </summary>
    public class CreateEnterpriseLicense
    {
        /// <summary>
        /// Expiry dates are written by WriteLicense and parsed by GetDaysLeft as eight-digit text
        /// in this format.
        /// </summary>
        private const string DateFormat = "yyyyMMdd";
        private const string InstalledServiceKey = @"Software\AlmeZo, Inc.\TMEEService";

        private readonly SqlServerLogon _logon;
        private readonly string _databaseName;
        private readonly string _adminName;
        private readonly string _password;
        private readonly string _enterpriseName;
        /// <summary>
        /// Keys are CydaNiaApplication member names, turned into numbers by ApplicationIndex;
        /// values become the Enabled flag.
        /// </summary>
        private readonly Dictionary<string, bool> _appEnabled;
        private readonly DateTime _expiration;
        private readonly int _gracePeriod;
        private readonly string _activationCode;
        private readonly string _maxSeats;

        /// <summary>A new licence for the enterprises there are.</summary>
        public CreateEnterpriseLicense(SqlServerLogon logon, string databaseName, Dictionary<string, bool> appEnabled,
            DateTime expiration, int gracePeriod, string activationCode, string maxSeats)
        {
            // This form leaves the enterprise name, administrator name and password null.
            // CreateLicense reads those fields, while UpdateEnterpriseData does not.
            _logon = logon;
            _databaseName = databaseName;
            _appEnabled = appEnabled;
            _expiration = expiration;
            _gracePeriod = gracePeriod;
            _activationCode = activationCode;
            _maxSeats = maxSeats;
        }

        /// <summary>A new enterprise with its administrator and licence.</summary>
        public CreateEnterpriseLicense(SqlServerLogon logon, string databaseName, string adminName, string password, string enterpriseName,
            Dictionary<string, bool> appEnabled, DateTime expiration, int gracePeriod, string activationCode, string maxSeats)
            : this(logon, databaseName, appEnabled, expiration, gracePeriod, activationCode, maxSeats)
        {
            _adminName = adminName;
            _password = password;
            _enterpriseName = enterpriseName;
        }

        /// <summary>
        /// WriteLicense copies this into every Enterprise row; a null value is sent as a String
        /// parameter.
        /// </summary>
        public string PrLicenseProfileStr { get; set; }

        public int PrLicenseState { get; set; }

        /// <summary>Creates the enterprise, its administrator and its licence.</summary>
        public void CreateLicense()
        {
            Write(database =>
            {
                // SCOPE_IDENTITY in the same batch returns the identity this insert just created.
                // The enterprise's DeviceID is a freshly generated GUID.
                int enterpriseIndex = database.SelectValue<int>(
                    "INSERT INTO Enterprise (EnterpriseName, DeviceID) VALUES (@Name, @DeviceID); SELECT CAST(SCOPE_IDENTITY() AS int)",
                    Parameters(database, "@Name", _enterpriseName, "@DeviceID", Guid.NewGuid().ToString()));
                int userIndex = database.SelectValue<int>(
                    "INSERT INTO CydaNiaUser (EnterpriseIndex, UserID, UserType) VALUES (@EnterpriseIndex, @UserID, @UserType); SELECT CAST(SCOPE_IDENTITY() AS int)",
                    Parameters(database, "@EnterpriseIndex", enterpriseIndex, "@UserID", _adminName, "@UserType", (int)UserType.Administrator));
                // The administrator's password row has no group, so GetUserGroupPassword finds it
                // with a null group index. It is written on the same connection, inside the
                // transaction.
                new UserGroupPasswordDataAccess(database).CreateUserGroupPassword(new UserGroupPassword(enterpriseIndex, userIndex, null)
                {
                    HashedPassword = Hash(_password),
                    PasswordType = PasswordType.UserPassword
                });
                foreach (KeyValuePair<string, bool> application in _appEnabled)
                {
                    // One @Enabled value fills both Enabled and TurnedOn, so a licensed
                    // application starts switched on.
                    database.ExecuteCommand("INSERT INTO EnterpriseApplications (EnterpriseIndex, ApplicationIndex, Enabled, TurnedOn) VALUES (@EnterpriseIndex, @ApplicationIndex, @Enabled, @Enabled)",
                        Parameters(database, "@EnterpriseIndex", enterpriseIndex, "@ApplicationIndex", ApplicationIndex(application.Key), "@Enabled", application.Value));
                }
                WriteLicense(database);
            });
        }

        /// <summary>Gives the enterprises there are the new licence.</summary>
        public void UpdateEnterpriseData()
        {
            Write(database =>
            {
                foreach (KeyValuePair<string, bool> application in _appEnabled)
                {
                    // There is no enterprise filter, so every enterprise's row for this
                    // application gets the new flag.
                    database.ExecuteCommand("UPDATE EnterpriseApplications SET Enabled = @Enabled WHERE ApplicationIndex = @ApplicationIndex",
                        Parameters(database, "@ApplicationIndex", ApplicationIndex(application.Key), "@Enabled", application.Value));
                }
                WriteLicense(database);
            });
        }

        /// <summary>
        /// Days left of the installed licence (counting its grace period when asked); 0 when it has expired,
        /// -1 when there is no installed licence or it cannot be read (shown to the owner).
        /// </summary>
        public static int GetDaysLeft(IWin32Window owner, bool withGracePeriod)
        {
            try
            {
                // A missing setting and a missing installed connection string both give null here,
                // and so the result is -1.
                string expiration = ReadInstalled("SELECT ParameterValue FROM PolicyServerSettings WHERE ParameterName = 'LicenseExpirationDate'");
                if (expiration == null)
                {
                    return -1;
                }
                DateTime end = DateTime.ParseExact(expiration, DateFormat, CultureInfo.InvariantCulture);
                if (withGracePeriod)
                {
                    // If the grace-period setting is missing, int.Parse receives null and throws.
                    // The catch below then shows the error and returns -1.
                    end = end.AddDays(int.Parse(ReadInstalled("SELECT ParameterValue FROM PolicyServerSettings WHERE ParameterName = 'LicenseGracePeriod'"), CultureInfo.InvariantCulture));
                }
                // Counts days between UTC calendar dates, with zero as the lowest result. Expiry
                // in ten days with a five-day grace period gives 15 with grace and 10 without; an
                // expiry three days ago gives 0.
                return Math.Max(0, (end - DateTime.UtcNow.Date).Days);
            }
            catch (Exception e)
            {
                MessageBox.Show(owner, e.Message, BrandedResources.PolicyServerError);
                return -1;
            }
        }

        /// <summary>The installed licence's activation code; null when there is none.</summary>
        public static string GetPRAC()
        {
            // When there are several enterprises, the one with the lowest index supplies the code.
            return ReadInstalled("SELECT TOP 1 PRAC FROM Enterprise ORDER BY EnterpriseIndex");
        }

        /// <summary>The installed licence's profile (lic is empty when there is none).</summary>
        public static PrLicensingModule.PrLicenseProfile GetLicenseProfile()
        {
            return new PrLicensingModule.PrLicenseProfile
            {
                lic = ReadInstalled("SELECT TOP 1 PrLicenseProfile FROM Enterprise ORDER BY EnterpriseIndex") ?? string.Empty
            };
        }

        private void Write(Action<IDatabaseClass> write)
        {
            IDatabaseClass database = new SQLDatabase(_databaseName, _logon.UserName, _logon.Password, _logon.Server, false);
            database.ConnectToDatabase();
            try
            {
                // Everything the callback writes is committed together. On any exception the
                // transaction is rolled back and the exception rethrown, and the connection is
                // closed in both cases.
                database.BeginTransaction();
                write(database);
                database.CommitTransaction();
            }
            catch
            {
                database.RollbackTransaction();
                throw;
            }
            finally
            {
                database.DisconnectFromDatabase();
            }
        }

        private void WriteLicense(IDatabaseClass database)
        {
            // There is no WHERE clause: every Enterprise row gets the same activation code,
            // profile and state. This is how UpdateEnterpriseData relicenses all enterprises at
            // once.
            database.ExecuteCommand("UPDATE Enterprise SET PRAC = @AC, PrLicenseProfile = @Profile, PrState = @State",
                Parameters(database, "@AC", _activationCode, "@Profile", PrLicenseProfileStr, "@State", PrLicenseState));

            var settings = new Dictionary<string, string>
            {
                { "LicenseExpirationDate", _expiration.ToString(DateFormat, CultureInfo.InvariantCulture) },
                { "LicenseGracePeriod", _gracePeriod.ToString(CultureInfo.InvariantCulture) },
                { "LicenseMaxSeats", _maxSeats }
            };
            foreach (KeyValuePair<string, string> setting in settings)
            {
                // Each setting is replaced by deleting rows of that name and inserting one new
                // row. Its PolicyServerIndex is one more than the highest remaining, or 1 on an
                // empty table. Every value is stored with type 'String'.
                database.ExecuteCommand(
                    "DELETE FROM PolicyServerSettings WHERE ParameterName = @Name; " +
                    "INSERT INTO PolicyServerSettings (PolicyServerIndex, ParameterName, ParameterType, ParameterValue) " +
                    "SELECT ISNULL(MAX(PolicyServerIndex), 0) + 1, @Name, 'String', @Value FROM PolicyServerSettings",
                    Parameters(database, "@Name", setting.Key, "@Value", setting.Value));
            }
        }

        private static int ApplicationIndex(string applicationName)
        {
            // Enum.Parse here is case-sensitive. An unknown name throws ArgumentException, which
            // rolls back the whole write inside Write.
            return (int)Enum.Parse(typeof(CydaNiaApplication), applicationName);
        }

        private static string Hash(string password)
        {
            using (var sha = SHA256.Create())
            {
                // The password's UTF-16LE bytes (Encoding.Unicode) are hashed with SHA-256, giving
                // 32 bytes, which are stored as 44 Base64 characters.
                return Convert.ToBase64String(sha.ComputeHash(Encoding.Unicode.GetBytes(password)));
            }
        }

        /// <summary>Pairs of name and value as parameters (strings as text, bools as bits, ints as ints).</summary>
        private static List<DbParameter> Parameters(IDatabaseClass database, params object[] namesAndValues)
        {
            // Arguments alternate between name and value. Any value that is neither int nor bool,
            // null included, is sent as String. An odd count throws IndexOutOfRangeException on
            // the last name.
            var parameters = new List<DbParameter>();
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                object value = namesAndValues[i + 1];
                MAParameterDataType type = value is int ? MAParameterDataType.Int : value is bool ? MAParameterDataType.Boolean : MAParameterDataType.String;
                parameters.Add(database.GetDbParameter((string)namesAndValues[i], type, value));
            }
            return parameters;
        }

        /// <summary>The first value a query gives in the installed Policy Server's database; null when there is none.</summary>
        private static string ReadInstalled(string sql)
        {
            string connectionString;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InstalledServiceKey))
            {
                // A missing registry key or value gives null, and then no database is contacted.
                connectionString = key == null ? null : key.GetValue("DbConnectionString") as string;
            }
            if (string.IsNullOrEmpty(connectionString))
            {
                return null;
            }

            IDatabaseClass database = new SQLDatabase(connectionString);
            database.ConnectToDatabase();
            try
            {
                // A missing row (null) and a NULL column (DBNull) both return null. Any other
                // value is returned as text via ToString.
                object value = database.SelectValue(sql);
                return value == null || value is DBNull ? null : value.ToString();
            }
            finally
            {
                database.DisconnectFromDatabase();
            }
        }
    }
}
