using System;
using System.Collections.Generic;
using CydaNia.Data.ClientTypes;

namespace CydaNia.Configuration.Installation
{
    /// <summary>
    /// Sets up complete picture of enterprise sign-in credentials.
    /// All properties are optional. If "sign in" doesn't use some piece of information the other apps require,
    /// then it should return "default" values which we can then fill in for when activation doesn't actually use
    /// the activation code or maximum seats.
    /// </summary>
    public class EnterpriseCredentials
    {
        public EnterpriseCredentials() { }
        /// <summary>
        /// EnterpriseName, AdministratorName and Password stay null with this overload.
        /// </summary>
        public EnterpriseCredentials(Dictionary<string, bool> appEnabledList, DateTime expirationDate, int gracePeriod, string activationCode, string maxSeats)
        {
            this.AppEnabledList = appEnabledList;
            this.ExpirationDate = expirationDate;
            this.GracePeriod = gracePeriod;
            this.ActivationCode = activationCode;
            this.MaxSeats = maxSeats;
        }

        /// <summary>
        /// "Sign In" has username and password, that's it.
        /// </summary>
        /// <param name="enterpriseName"></param>
        /// <param name="administratorName"></param>
        /// <param name="password"></param>
        public EnterpriseCredentials(string enterpriseName, string administratorName, string password)
        {
            // Licence fields keep their defaults here: AppEnabledList and ActivationCode null,
            // ExpirationDate DateTime.MinValue, GracePeriod 0.
            this.EnterpriseName = enterpriseName;
            this.AdministratorName = administratorName;
            this.Password = password;
        }

        public EnterpriseCredentials(string enterpriseName, string administratorName, string password, Dictionary<string, bool> appEnabledList, DateTime expirationDate, int gracePeriod, string activationCode, string maxSeats)
        {
            this.EnterpriseName = enterpriseName;
            this.AdministratorName = administratorName;
            this.Password = password;
            this.AppEnabledList = appEnabledList;
            this.ExpirationDate = expirationDate;
            this.GracePeriod = gracePeriod;
            this.ActivationCode = activationCode;
            this.MaxSeats = maxSeats;
        }

        public string EnterpriseName { get; set; }
        public string AdministratorName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// The caller's dictionary is stored by reference, so later changes to it show up here.
        /// </summary>
        public Dictionary<string, bool> AppEnabledList { get; set; }
        public DateTime ExpirationDate { get; set; }
        public int GracePeriod { get; set; }
        public string ActivationCode { get; set; }
        public string MaxSeats { get; set; }
        /// <summary>
        /// No constructor sets this or PrLicenseState; they are assigned only through the setters.
        /// </summary>
        public string PrLicenseProfileStr { get; set; }
        public int PrLicenseState { get; set; }
    }
}
