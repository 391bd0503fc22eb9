/*
 * Validates SQL Server logons before installation and reports the installed version of each of two
 * databases. For each non-null logon it connects to master, rejects servers older than 8.0 and
 * logons without the sysadmin flag, then, if the database exists, reads its version text, first
 * from the newest DatabaseVersion row and otherwise from the Enterprise table. An existing
 * database must be at least 3.1.2, must have a version history that never decreases, and must
 * contain no entry newer than DatabaseUpgradeFactory.CURRENT_VERSION; any failed check throws
 * PolicyServerException. The two properties expose the results after the run.
 */
using System;
using System.Data.Common;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.AdminTypes;
using CydaNia.Data;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Diagnostics;
using System.Data;
using CydaNia.PS.Database.Upgrade;

namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    /// <summary>
    /// DatabaseCheckProcess validates the database logons by connecting to the master database, verifying
    /// that each logon has administrative privileges and checking whether the databases exist. For existing
    /// databases, it retrieves and checks their version numbers.
    /// 
    /// </summary>
    public class DatabaseCheckProcess : MonitoredProcess
    {
        #region Fields
        
        /// <summary>
        /// Oldest existing database version accepted; CheckDatabaseVersion rejects anything below
        /// it.
        /// </summary>
        private readonly Version MinimumDatabaseVersion = new Version( "3.1.2" );

        protected readonly SqlServerLogon madbLogon;
        protected readonly SqlServerLogon malogLogon;
        /// <summary>
        /// Both version fields stay null until the run and for a null logon; they hold NotInstalled
        /// when the database is absent.
        /// </summary>
        protected string madbVersionText;
        protected string malogVersionText;

        private const string MinimumSqlVersion = "8.0.0"; // equivalent to SQL version 2000
        private const string CheckAdminCommandFormat = "SELECT 1 FROM syslogins WHERE loginname=N'{0}' AND sysadmin=1";
        private const string DatabaseExistsCommandFormat = "SELECT 1 FROM sysdatabases WHERE name=N'{0}'";
        /// <summary>
        /// Selects the row or rows with the latest ModTimestamp; GetMspDatabaseVersion reads only
        /// the first.
        /// </summary>
        private const string DatabaseVersionCommand = "SELECT * FROM {0}.dbo.DatabaseVersion WHERE ModTimestamp = (SELECT MAX(ModTimestamp) FROM {0}.dbo.DatabaseVersion)";
        private const string AlternateDatabaseVersionCommandFormat = "SELECT DatabaseVersion FROM {0}.dbo.Enterprise";
        /// <summary>
        /// Ascending timestamp order is what IsDatabaseAccumulatively relies on to detect a version
        /// going backwards.
        /// </summary>
        private const string ListDatabaseVersion = "SELECT * FROM {0}.dbo.DatabaseVersion ORDER BY ModTimestamp";
        #endregion

        #region Constructors
        
        public DatabaseCheckProcess( SqlServerLogon madbLogon, SqlServerLogon malogLogon)
            :base( 45, NonBrandedResources.VerifyingDatabaseConnections )
        {
            this.madbLogon = madbLogon;
            this.malogLogon = malogLogon;
        }        
        #endregion
        #region Properties

        public string PrimaryDatabaseInstalledVersionText { get{ return madbVersionText; } }
        public string LogDatabaseInstalledVersionText { get{ return malogVersionText; } }

        #endregion
        #region Methods
        
        protected override void OnProcessRun()
        {
            // A null logon skips that database entirely, leaving its property null.
            if( madbLogon != null ){
                madbVersionText = CheckDatabase( madbLogon, "CydaNiaDB" );
            }
            if( malogLogon != null ){
                malogVersionText = CheckDatabase( malogLogon, "CydaNiaLog" );
            }
        }

        internal virtual string CheckDatabase( SqlServerLogon logon, string databaseName )
        {
            IDatabaseClass dbClass = GetDatabaseClass(logon);
            // NotInstalled is the sentinel that CheckDatabaseVersion reads as a new install,
            // skipping all version checks.
            string versionText = NonBrandedResources.NotInstalled;
            try
            {
                dbClass.ConnectToDatabase();
                
                CheckServerVersion(dbClass);
                CheckAdminPrivileges(dbClass,logon);
                if( CheckDatabaseExists(dbClass, databaseName) )
                {
                    versionText = GetDatabaseVersionText(dbClass, databaseName);
                }

                // Runs even when the database is missing; with the sentinel it does nothing.
                CheckDatabaseVersion( dbClass, databaseName , versionText);
            }
            finally
            {   
                // Runs whether or not a check threw, so the master connection is always closed.
                dbClass.DisconnectFromDatabase();
            }
            return versionText;
        }
        #endregion

        /// <summary>
        /// Walks versions in timestamp order and fails at the first drop, logging a warning: 3.1.2,
        /// 3.2.0, 3.1.5 fails at 3.1.5. An empty table passes, and malformed version text throws
        /// from the Version constructor.
        /// </summary>
        private bool IsDatabaseAccumulatively(DataSet dsVersion, IDatabaseClass databaseClass, string dbName){
            bool dbResult = true;     
            Version version = null;
            Version previousVersion = null;
            foreach ( DataRow dr in dsVersion.Tables[0].Rows)
            {
                version = new Version( dr["DatabaseVersion"].ToString() );
                if( previousVersion != null && previousVersion > version)
                {
                    Logging.Post(TraceCategory.InstallPs, ActivityLogLevel.Warning, TraceMessage.GenericMessage, new object[] { String.Format("Database is messed up, previous version [{0}] is larger than version [{1}]", previousVersion, version) } );
                    dbResult = false;
                    break;
                }           
                previousVersion = version;
            }
            return dbResult;
        }

        /// <summary>
        /// Fails, with a warning, when any recorded version is newer than the version this
        /// installer upgrades to, for example 5.0 recorded against a current version of 4.2.
        /// </summary>
        private bool IsDatabaseLower(DataSet dsVersion, IDatabaseClass databaseClass, string dbName){
            bool dbResult = true;             
            Version version = null;
            foreach ( DataRow dr in dsVersion.Tables[0].Rows)
            {
                version = new Version( dr["DatabaseVersion"].ToString() );
                if(version > DatabaseUpgradeFactory.CURRENT_VERSION)
                {
                    Logging.Post(TraceCategory.InstallPs, ActivityLogLevel.Warning, TraceMessage.GenericMessage, new object[] { String.Format("Original database version [{0}] is newer than currents [{1}]", version, DatabaseUpgradeFactory.CURRENT_VERSION.ToString()) } );
                    dbResult = false;
                    break;
                }                        
            }
            return dbResult;
        }
        protected void CheckDatabaseVersion( IDatabaseClass databaseClass, string dbName, string databaseVersion)
        {
            // if the database already exists...            
            if( databaseVersion != NonBrandedResources.NotInstalled)
            {
                // Null or empty text, for example when neither lookup found a version, is rejected
                // like an old version; "3.1.1" is below 3.1.2 and throws BadDatabaseVersion.
                if(String.IsNullOrEmpty(databaseVersion) || new Version(databaseVersion) < MinimumDatabaseVersion)
                {
                    throw new PolicyServerException(PSException.BadDatabaseVersion, databaseVersion, "Contoso Security");
                }
                // The full history is read once and shared by both consistency checks that follow.
                DataSet dsVersions = databaseClass.SelectQuery( string.Format( ListDatabaseVersion, dbName) );
                if(!IsDatabaseAccumulatively(dsVersions,databaseClass, dbName))
                {               
                    throw new PolicyServerException(PSException.BadDatabaseUpgrade);
                }                
                if(!IsDatabaseLower(dsVersions,databaseClass, dbName))
                {               
                    throw new PolicyServerException(PSException.BadDatabaseUpgrade);
                }                
            }

           

        }
        internal virtual IDatabaseClass GetDatabaseClass(SqlServerLogon logon)
        {
            return new SQLDatabase("master",logon.UserName,logon.Password,
                logon.Server,false );
        }        
        protected void CheckServerVersion(IDatabaseClass databaseClass)
        {
            OnProcessStatus(TraceMessage.CheckingServerVersion);
            // ServerVersion text such as "08.00.2039" parses as 8.0.2039 and passes; anything with
            // major version 7 fails.
            if( new Version(databaseClass.GetConnection().ServerVersion) < new Version(MinimumSqlVersion))
            {
                throw new PolicyServerException( PSException.BadSqlServerVersion );
            }
        }

        protected void CheckAdminPrivileges(IDatabaseClass databaseClass, SqlServerLogon logon)
        {
            OnProcessStatus(TraceMessage.CheckingAdminPrivileges, logon.UserName);
            // A null result means no syslogins row matched the name with sysadmin=1, so the logon
            // lacks server-admin rights.
            if (databaseClass.SelectValue(String.Format(CheckAdminCommandFormat, EscapeSqlLiteral(logon.UserName)), null) == null)
            {
                throw new PolicyServerException(PSException.LackAdminPrivileges);
            }
        }

        protected bool CheckDatabaseExists(IDatabaseClass databaseClass, string databaseName)
        {
            OnProcessStatus(TraceMessage.CheckingDatabaseExists, databaseName );
            // Existence is an exact name match in sysdatabases; the name is escaped for the N'...'
            // literal.
            return databaseClass.SelectValue(String.Format(DatabaseExistsCommandFormat, EscapeSqlLiteral(databaseName)), null) != null;
        }
        
        protected string GetDatabaseVersionText(IDatabaseClass databaseClass, string dbName)
        {            
            OnProcessStatus(TraceMessage.GetDatabaseVersionText);
            // The DatabaseVersion table is tried first; the Enterprise table is used only when
            // that yields null or empty text.
            string versionText = GetMspDatabaseVersion(databaseClass, dbName);
            if (String.IsNullOrEmpty(versionText)){ 
                versionText = GetOldDatabaseVersionText(databaseClass, dbName);
            }   
            return versionText;
        }

        // retrieve the database version based on the old pattern
        protected string GetOldDatabaseVersionText(IDatabaseClass databaseClass, string databaseName)
        {
            string versionText = null;
            // A missing value leaves the result null, which CheckDatabaseVersion then rejects.
            object o = databaseClass.SelectValue(String.Format(AlternateDatabaseVersionCommandFormat, databaseName), null);
            if (o != null) 
                versionText = (string)o;
            return versionText;
        }

        // retrieve the database version based on the new pattern with the SP1 upgrade
        protected string GetMspDatabaseVersion(IDatabaseClass databaseClass, string dbName){
            string ver = null;
            try
            {
                // Any failure here, such as a missing table or an empty result where Rows[0]
                // throws, is caught below and becomes null so the caller falls back.
                DataSet ds = databaseClass.SelectQuery( String.Format( DatabaseVersionCommand, dbName) );
                DataRow dr = ds.Tables[0].Rows[0];             
                // The column may be named Version or DatabaseVersion; if neither is present the
                // result stays null.
                if( ds.Tables[0].Columns.Contains( "Version" ) )
                {
                    ver = dr["Version"].ToString();
                } 
                else if ( ds.Tables[0].Columns.Contains("DatabaseVersion") )
                {
                    ver = dr["DatabaseVersion"].ToString();
                }            
            } 
            catch(Exception)
            {
                ver = null;
            }                           
            return ver;
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles single quotes so names stay inside the quoted literals in the syslogins and
            // sysdatabases queries.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
