/*
 * Upgrades an existing primary database and its log database to the current version inside one
 * transaction on each. Run steps the version forward through the upgraders until none is left. It
 * then reloads reports, fills policy HMACs for old databases, assigns reports to enterprises, and
 * stamps both databases. As a last step it moves AD sync credentials from the registry into policy
 * values. Any exception rolls back both transactions and is rethrown, and every connection is
 * closed at the end.
 */
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.ActiveDirectory;
using CydaNia.Data.AdminTypes.Util;
using CydaNia.Data.Access.Enterprise;
using CydaNia.Data.ClientTypes.Policy;
using CydaNia.Diagnostics;
using CydaNia.Data;
using CydaNia.PolicyServer.Installation.Controls.Panels.Controllers;
using CydaNia.PS.Database.Upgrade;
using System;
using System.Text;
using System.Security.Principal;
using System.Collections.Generic;
using System.Data;
using CydaNia.Data.ClientTypes.Communications;

namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    /// <summary>
    /// Reuses the report and HMAC helpers of the install process but replaces the
    /// create-from-scratch Run.
    /// </summary>
    public class PrimaryDatabaseUpdateProcess : PrimaryDatabaseInstallProcess
    {
        /// <summary>
        /// The database version text from before the upgrade; it is parsed separately for the
        /// upgrade loop, the HMAC check and the migration check.
        /// </summary>
        private readonly string installedVersionText;
        private readonly IDatabaseClass logDatabase;
        /// <summary>
        /// Kept here because the base constructor is given null for this logon.
        /// </summary>
        private readonly SqlServerLogon primaryDatabaseLogon;
        /// <summary>
        /// Stored but not read in the code above.
        /// </summary>
        private readonly SqlServerLogon logDatabaseLogon;
        private readonly string logDatabaseName;

        /// <summary>
        /// Can be null; the account creation and the migration check then treat it as absent.
        /// </summary>
        private readonly IInstallController policyServerInstallController;

        public PrimaryDatabaseUpdateProcess(
            SqlServerLogon adminLogon, 
            SqlServerLogon primaryDatabaseLogon, 
            string databaseName,
            SqlServerLogon logAdmin,
            SqlServerLogon logUser,
            string logDatabaseName, 
            string installedVersionText, IInstallController policyServerInstallController)
            : base(adminLogon, null, databaseName)
        {
            this.primaryDatabaseLogon = primaryDatabaseLogon;
            this.logDatabaseLogon = logUser;
            this.logDatabaseName = logDatabaseName;
            // The log database is connected to with the log admin credentials, not the log user's.
            this.logDatabase = new SQLDatabase(logDatabaseName, logAdmin.UserName, logAdmin.Password, logAdmin.Server, true);
            this.installedVersionText = installedVersionText;
            this.policyServerInstallController = policyServerInstallController;

            waitMessage = NonBrandedResources.PrimaryDatabaseUpdate;
            waitTime = 45;
        }

        public override void Run(MonitoredProcessStatusQueue processStatusQueue)
        {
            statusQueue = processStatusQueue;

            OnProcessStatus(TraceMessage.UPDATE_DATABASE, databaseName);

            try
            {
                this.masterDatabase.ConnectToDatabase();
                this.installedDatabase.ConnectToDatabase();
                this.logDatabase.ConnectToDatabase();

                // Both transactions are opened before any change, so the commit or rollback below
                // covers the upgrade steps and the migration together.
                this.installedDatabase.BeginTransaction();
                this.logDatabase.BeginTransaction();

                // Throws for text that is not a version, and the catch below then rolls back both
                // transactions.
                Version currentVersion = new Version(installedVersionText);

                // The database user is created only when this is the concrete install controller
                // and it says the DB account page is shown.
                if ((policyServerInstallController != null) && (policyServerInstallController is PolicyServerInstallController))
                {
                    if (((PolicyServerInstallController)policyServerInstallController).ShowDbAccountPage)
                    {
                        this.CreateUser(databaseName, primaryDatabaseLogon.UserName, primaryDatabaseLogon.Password);
                        this.CreateRoleMembership(databaseName, primaryDatabaseLogon.UserName, "db_ddladmin");
                    }
                }

                Logging.Post(TraceCategory.CAT_INSTALLATION, ActivityLogLevel.Information, TraceMessage.INSTALL_UPGRADE_APPLIED, string.Format("Current database version is {0}, start to upgrade database.", currentVersion));

                // Each upgrader moves the database up from the version it was given and returns
                // the version reached. The loop stops only when an upgrader returns null.
                var databaseUpgradeFactory = new DatabaseUpgradeFactory(installedDatabase, logDatabase, statusQueue);

                while (currentVersion != null)
                {
                    currentVersion = databaseUpgradeFactory.GetNextDatabaseUpgrader(currentVersion).Upgrade();
                }

                // These steps run after the schema upgrade, so they see the newest tables.
                LoadPolicyServerReports();

                // Uses the original version text, not the loop variable, which is null by this
                // point.
                PopulatePolicyValueHmacs(this.installedVersionText);

                this.AssignAllReportsToAllEnterprisesThatDontAlreadyHaveThem();

                // Both databases are stamped with the version only after every upgrade step above
                // has succeeded.
                OnProcessStatus(TraceMessage.DATABASE_UPGRADED, databaseName, DatabaseUpgradeFactory.CURRENT_VERSION);
                UpdateDatabaseVersion(installedDatabase);
                UpdateDatabaseVersion(logDatabase);

                //MIGRATION
                this.MigrateADSyncDataFromRegistryToDb();

                // The two commits are separate calls, one per database.
                this.installedDatabase.CommitTransaction();
                this.logDatabase.CommitTransaction();
            }
            catch (Exception ex)
            {
                // The exception is logged before the rollback so the cause is recorded even if a
                // rollback throws.
                Logging.Post(TraceCategory.CAT_INSTALLATION, ex);

                this.installedDatabase.RollbackTransaction();
                this.logDatabase.RollbackTransaction();

                // Rethrows the original exception so the caller sees the upgrade failure.
                throw;
            }
            finally
            {
                // All three connections are closed on both the success and the failure path.
                this.masterDatabase.DisconnectFromDatabase();
                this.installedDatabase.DisconnectFromDatabase();
                this.logDatabase.DisconnectFromDatabase();
            }
        }

        /// <summary>
        /// Delegates to the SqlDatabase wrapper over the primary database, inside the open
        /// transaction.
        /// </summary>
        private void AssignAllReportsToAllEnterprisesThatDontAlreadyHaveThem()
        {
            var sqlDatabase = new SqlDatabase(installedDatabase);
            sqlDatabase.AssignAllReportsToAllEnterprisesThatDontAlreadyHaveThem();
        }

        /// <summary>
        /// For DB version, the upgrade path starts from database 2.x -> 3.1 or even 3.2 -> 5.5 etc. for V5 and later.
        /// Any DB version < V5 then must belong to a 2.x or 3.x PS product install. So it must do migration.
        /// </summary>
        /// <returns></returns>
        private bool DoADInfoMigration()
        {
            // Decides on the product version recorded before the upgrade, not the database
            // version, which is only logged here.
            bool doMigration = false;

            Version currentPolicyServerVersionObj = null;
            // No controller or no product means no previous version is known, so no migration is
            // done.
            if (policyServerInstallController != null && policyServerInstallController.PolicyServerProduct != null)
            {
                currentPolicyServerVersionObj = policyServerInstallController.PolicyServerProduct.InstalledVersion;
            }

            Version currentDbVersion = new Version(installedVersionText);
            Logging.Debug("[PrimaryDatabaseUpdateProcess:DoADInfoMigration] DB version before upgrade = " + currentDbVersion.ToString());

            if (currentPolicyServerVersionObj != null)
            {
                Logging.Debug(string.Format("[PrimaryDatabaseUpdateProcess:DoADInfoMigration] PS version before upgrade = {0}", currentPolicyServerVersionObj.ToString()));

                // In Version's four parts (major.minor.build.revision), these have build 0 and
                // build 1, matching the branch tests below.
                var migrationSupportedRelVersion = new Version(5, 0, 0, 3700);
                var migrationSupportedDevVersion = new Version(5, 0, 1, 5085);//for continuous development v5.0.1

                int major = currentPolicyServerVersionObj.Major;
                int build = currentPolicyServerVersionObj.Build;

                // For example, 5.0.1.4000 is below 5.0.1.5085 and migrates, while 5.0.0.3600 falls
                // in the build-0 branch and migrates because it is below 5.0.0.3700.
                if (major == 5 && build == 1)
                {
                    if (currentPolicyServerVersionObj < migrationSupportedDevVersion)
                    {
                        doMigration = true;
                    }

                    Logging.Debug(string.Format("[PrimaryDatabaseUpdateProcess:DoADInfoMigration] PS version = {0}, supporting migration dev version = {1}, doMigration = {2}",
                        currentPolicyServerVersionObj.ToString(),
                        migrationSupportedDevVersion.ToString(),
                        doMigration));
                }
                else if (major == 5 && build == 0)
                {

                    if (currentPolicyServerVersionObj < migrationSupportedRelVersion)
                    {
                        doMigration = true;
                    }

                    Logging.Debug(string.Format("[PrimaryDatabaseUpdateProcess:DoADInfoMigration] PS version = {0}, supporting migration rel version = {1}, doMigration = {2}",
                        currentPolicyServerVersionObj.ToString(),
                        migrationSupportedRelVersion.ToString(),
                        doMigration));
                }
                else if (major == 3)
                {
                    // Every major-3 version migrates whatever its other parts; any major other
                    // than 3 or 5, and any 5.x with a build other than 0 or 1, returns false.
                    doMigration = true;

                    Logging.Debug(string.Format("[PrimaryDatabaseUpdateProcess:DoADInfoMigration] PS version = {0}, doMigration = {1}",
                        currentPolicyServerVersionObj.ToString(),
                        doMigration));
                }
            }
            else
            {
                Logging.Debug("[PrimaryDatabaseUpdateProcess:DoADInfoMigration] currentPolicyServerVersion is null, no need to migrate for fresh installation.");
            }

            // False unless one of the branches above set it.
            return doMigration;
        }

        /// <summary>
        /// Applies the registry AD settings to every enterprise and group pair. Each pair is
        /// converted on its own, so an error in one is logged and the others still run.
        /// </summary>
        private void MigrateADSyncDataFromRegistryToDb()
        {
            if (!DoADInfoMigration())
            {
                return;
            }

            // Each pair is an enterprise index with an optional group index; a null group index is
            // passed through unchanged.
            List<Tuple<int, int?>> allGroupIndexListOfEnterprises = UpgradeHelper.GetAllGroupsForAllEnterprises(this.installedDatabase);
                
            // AdSettingDict == null when doing fresh installation, so there is nothing to fetch from reg and assign to DB
            Dictionary<string, ADHostCredentials> adSettingDict = CryptoApi.GetCredentialsDict();

            // The same dictionary, which may be null or empty, is used for every pair, and each
            // conversion checks that for itself.
            foreach (Tuple<int, int?> pair in allGroupIndexListOfEnterprises)
            {
                int enterpriseIndex = pair.Item1;
                int? groupIndex = pair.Item2;

                Logging.Debug(string.Format("Migrate ADSyncData with enterIndex={0}, groupIndex={1}", enterpriseIndex, (groupIndex.HasValue ? groupIndex.ToString() : "NULL")));

                this.ConvertADSyncSettingToPolicy(enterpriseIndex, groupIndex, adSettingDict);
            }
        }

        /// <summary>
        /// Reads the pair's AD distinguished-name list policy and, for each name that has registry
        /// credentials, writes the sync-enabled, user-name and, if there is one, encrypted password
        /// policies. Any exception is logged as a migration failure and swallowed, so the upgrade
        /// transaction still commits.
        /// </summary>
        private void ConvertADSyncSettingToPolicy(int enterpriseIndex, int? groupIndex, Dictionary<string, ADHostCredentials> adSettingDict)
        {
            try
            {
                SerializationHelper helper = new SerializationHelper();
                PolicyUpgradeUtil policyUpgradeUtil = new PolicyUpgradeUtil(installedDatabase);

                // Only the first row of the first table is read.
                DataSet dsDistinguishedName = policyUpgradeUtil.GetPolicyValue(enterpriseIndex, groupIndex, PolicyIndex.ADDistinguishedNamesList);

                if (dsDistinguishedName.NotEmpty())
                {
                    string sDistinguishedName = (string)dsDistinguishedName.Tables[0].Rows[0]["PolicyValue"];
                    // The stored value is XML for a list of strings; a null or empty result causes
                    // no writes.
                    List<string> distinguishedNameList = helper.DeserializeFromXml<List<string>>(sDistinguishedName);
                    Logging.Debug(string.Format("[ConvertADSyncSettingToPolicy] multiple DN={2} for enterpriseIndex={0}, groupIndex={1}",
                        enterpriseIndex,
                        groupIndex,
                        distinguishedNameList == null ? string.Empty : string.Join("|", distinguishedNameList)));
                   
                    if (distinguishedNameList != null && distinguishedNameList.Count > 0)
                    {
                        // Returns from this pair only; the caller goes on to the next pair.
                        if (adSettingDict == null || adSettingDict.Count == 0)
                        {
                            Logging.Debug("[ConvertADSyncSettingToPolicy] there is no registry of AD sync setting");
                            return;
                        }

                        foreach (string key in distinguishedNameList)
                        {
                            ADHostCredentials adHostCredential = null;
                            // Lookups use the lowercased name, so the registry dictionary keys
                            // have to be lowercase to match; a miss leaves the credential null.
                            adSettingDict.TryGetValue(key.ToLower(), out adHostCredential);

                            // When several names in the list have credentials, each writes the
                            // same three policies, so the last matching name's values remain.
                            if (adHostCredential != null)
                            {
                                Logging.Debug(string.Format("[ConvertADSyncSettingToPolicy] start to do migration for distinguished name={2}, enterpriseIndex={0}, groupIndex={1}",
                                    enterpriseIndex,
                                    groupIndex,
                                    key));

                                //store credential as admin policy
                                policyUpgradeUtil.UpdatePolicyValue(enterpriseIndex, groupIndex, PolicyIndex.ADSynEnabled, true.ToString());

                                policyUpgradeUtil.UpdatePolicyValue(enterpriseIndex, groupIndex, PolicyIndex.ADSyncUserName, adHostCredential.UserName);

                                // An empty passcode writes no password policy; any earlier
                                // password value stays in place.
                                if (!string.IsNullOrEmpty(adHostCredential.UserPasscode))
                                {
                                    EnterpriseDataAccess enterpriseDataAccess = new EnterpriseDataAccess(installedDatabase);
                                    EnterpriseEncryption encryptionHelper = new EnterpriseEncryption(enterpriseDataAccess, enterpriseIndex);
                                    // The passcode is encoded as ASCII, so non-ASCII characters
                                    // become '?' before encryption.
                                    byte[] passcodeBytes = Encoding.ASCII.GetBytes(adHostCredential.UserPasscode);

                                    // Encrypted with this enterprise's encryption, then
                                    // Base64-encoded so the bytes can be stored as a text policy
                                    // value.
                                    string base64CompliantPasscode = Convert.ToBase64String(encryptionHelper.Encrypt(passcodeBytes));

                                    policyUpgradeUtil.UpdatePolicyValue(enterpriseIndex, groupIndex, PolicyIndex.ADSyncPassword, base64CompliantPasscode);
                                }
                            }
                            else
                            {
                                Logging.Debug(string.Format("[ConvertADSyncSettingToPolicy] No AD sync info in registry to migration for distinguished name={2}, enterpriseIndex={0}, groupIndex={1}",
                                    enterpriseIndex,
                                    groupIndex,
                                    key));
                            }
                        }
                    }
                }
                else
                {
                    Logging.Debug(string.Format("[ConvertADSyncSettingToPolicy] enterpriseIndex={0}, groupIndex={1}, distinguished name=NULL so no migration", enterpriseIndex, groupIndex));
                }
            }
            catch (Exception e)
            {
                Logging.Post(TraceCategory.CAT_INSTALLATION, ActivityLogLevel.Error, TraceMessage.INSTALL_DB_MIGRATION_FAILURE, e.ToString());
            }
        }
    }
}
