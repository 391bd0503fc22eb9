/*
 * Fills the primary database's Policy table with its starting rows: the constructor ties a policy
 * upgrade helper to the same database, and InstallPolicies runs the insert methods in a fixed
 * order while explicit identity values are allowed.
 */
using System.DirectoryServices;
using System.ServiceProcess;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.PS.Database.Upgrade;

namespace CydaNia.PS.Database.Install
{
    public partial class PolicyInstaller
    {
        private IDatabaseClass _primaryDatabase;
        private PolicyUpgradeUtil _policyUtil;

        private SerializationHelper _serializationHelper = new SerializationHelper();

        public PolicyInstaller(IDatabaseClass primaryDatabase) 
        {
            this._primaryDatabase = primaryDatabase;
            this._policyUtil = new PolicyUpgradeUtil(this._primaryDatabase);
        }

        public void InstallPolicies()
        {
            // Turning identity insert on lets the insert methods supply their own Policy ids; if
            // any insert throws, the OFF command below is never reached.
            this._primaryDatabase.ExecuteCommand("SET IDENTITY_INSERT Policy ON");

            this.InsertCommonPolicies();

            this.InsertFDEPolicies();

            this.InsertFileArmorPolicies();

            this.InsertKeyArmorPolicies();

            this.InsertPolicyServerPolicies();

            this.InsertFDEAZPolicies();

            this._primaryDatabase.ExecuteCommand("SET IDENTITY_INSERT Policy OFF");
        }
   }
}
