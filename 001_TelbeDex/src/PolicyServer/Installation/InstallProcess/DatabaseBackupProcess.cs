/*
 * Backs up one SQL Server database to a .bak file written into the same directory as the
 * database's file. The process connects to master with the admin logon, asks sp_helpfile for the
 * database's file path, builds the backup path from that directory, the database name and the
 * suffix, and runs BACKUP DATABASE with a 30-minute timeout. The connection is closed in a finally
 * block whichever step throws, and status messages are reported before and after.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text;
using CydaNia.Configuration.Installation.SqlServer;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data;
using CydaNia.Data.AdminTypes;
using CydaNia.Diagnostics;

namespace CydaNia.PolicyServer.Installation.InstallProcess
{
    /// <summary>
    /// Use this to back up a SQL database
    /// </summary>
    public class DatabaseBackupProcess : MonitoredProcess
    {
        #region Fields

        private readonly string _databaseName;
        private readonly string _suffix;
        /// <summary>
        /// Internal and not readonly, so other code in the assembly can replace this connection
        /// before OnProcessRun uses it.
        /// </summary>
        internal IDatabaseClass MasterDatabase;

        private const string GetDatabaseFileNamesCommandFormat = "EXEC {0}.dbo.sp_helpfile";
        /// <summary>
        /// WITH FORMAT writes a new media header, so an existing file at the target path is
        /// overwritten rather than appended to; {1} sits inside quotes and must be escaped.
        /// </summary>
        private const string BackupDatabaseCommandFormat = "BACKUP DATABASE {0} TO DISK = '{1}' WITH FORMAT";
                
        #endregion
        #region Constructors

        public DatabaseBackupProcess(SqlServerLogon adminLogon, string databaseName, string backupSuffix)
            :base( 90, NonBrandedResources.CreatingDatabaseBackup )
        {
            this._databaseName = databaseName;
            // Connects to master rather than the target database, because sp_helpfile is qualified
            // with the database name and BACKUP runs from there.
            MasterDatabase = new SQLDatabase("master", adminLogon.UserName, adminLogon.Password, adminLogon.Server, false);
            _suffix = backupSuffix;
        }
        #endregion
        #region Methods

        protected override void OnProcessRun()
        {
            OnProcessStatus(TraceMessage.BackingUpDatabase, _databaseName);
            try
            {
                MasterDatabase.ConnectToDatabase();
                string databaseFilename = GetDatabaseFilename();
                // For example, a file "C:\Data\CydaNiaDB.mdf", database "CydaNiaDB" and suffix
                // "pre" give "C:\Data\CydaNiaDB.pre.bak".
                string backupFilename = GetBackupFileDirectory(databaseFilename) + "\\" + _databaseName + "." + _suffix + ".bak";
                OnProcessStatus(TraceMessage.ExecutingScript);
                // 1800 seconds is 30 minutes; set just before the backup so a large database is
                // not cut off by a shorter timeout.
                MasterDatabase.SetTimeout(1800);
                MasterDatabase.ExecuteCommand(String.Format(BackupDatabaseCommandFormat, _databaseName, EscapeSqlLiteral(backupFilename)));

            }
            finally
            {
                MasterDatabase.DisconnectFromDatabase();
            }
            OnProcessStatus(TraceMessage.DatabaseBackedUp);
        }

        /// <summary>
        /// Virtual so a subclass can choose another directory; by default the parent directory of
        /// the database file is used.
        /// </summary>
        protected internal virtual string GetBackupFileDirectory( string databaseFileName ){
            return Path.GetDirectoryName( databaseFileName );
        }

        #endregion
        private string GetDatabaseFilename()
        {
            string retval;
            using (DbDataReader reader =
                MasterDatabase.GetDbCommand(String.Format(GetDatabaseFileNamesCommandFormat, _databaseName)).
                    ExecuteReader())
            {
                // Only the first row is used; in sp_helpfile's result, column 2 is the physical
                // file name, and Trim removes padding.
                reader.Read();
                retval = reader.GetString(2).Trim();
            }
            return retval;
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles single quotes so the path stays inside the quoted literal; null passes
            // through unchanged.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
