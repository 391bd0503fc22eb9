/*
 * Drives the installer wizard panel that collects administrator logons for the primary and log
 * databases, and checks them before the wizard may move on. When the user continues, the panel's
 * own input check runs first. Then one of two paths runs: the SQL Express path checks the .NET 2.0
 * registry entries, fixes both logons to sa on the local SQLEXPRESS instance and runs a password
 * policy check, or the existing-server path runs a database check over both logons. Both checks
 * run inside a modal wait form, and any failure goes to ProcessException, which picks the message
 * box to show.
 */
using System;
using System.Windows.Forms;
using CydaNia.Data.AdminTypes;
using CydaNia.Configuration.Installation.Controls.Forms;
using CydaNia.Configuration.Installation.Controls.Panels;
using CydaNia.Configuration.Installation.Controls.Panels.Controllers;
using CydaNia.Diagnostics;
using CydaNia.PolicyServer.Installation.InstallProcess;
using CydaNia.Configuration.Installation.SqlServer;
using System.ServiceProcess;
using CydaNia.Data.ClientTypes;
using Microsoft.Win32;

namespace CydaNia.PolicyServer.Installation.Controls.Panels.Controllers
{
    /// <summary>
    /// The logon and version properties hold values only after a successful validation; before that
    /// they are null.
    /// </summary>
    public sealed class DatabaseAdminLoginController : BasePanelController
    {
        /// <summary>
        /// Written only by ValidateDatabaseLogon; a failed attempt leaves whatever an earlier
        /// successful attempt stored.
        /// </summary>
        SqlServerLogon dbAdminLogon;
        SqlServerLogon logAdminLogon;
        string dbInstalledVersionText;
        string logInstalledVersionText;
        /// <summary>
        /// Set back to false before each ProcessException call on the SQL Express path. Only a Yes
        /// to the insufficient-privileges warning sets it to true, and it is read right after that
        /// call.
        /// </summary>
        bool forceContinueInstallation;

        /// <summary>
        /// registry key in and values to check for the .NET framework.  We 
        /// can’t just check to see if the .NET directory is there, because 
        /// that is where 1.1 installs… We will check for the value of “2.0” 
        /// in the registry, which is written when the framework is installed
        /// and will tell us that (a) it is installed, and (b) it is 
        /// installed at level 2.0. We can then read the service pack key to 
        /// tell us what SP it is on…
        /// </summary>
        public const string FrameworkRegistryKeyPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727";
        /// <summary>
        /// Both values are read with a default of 0, so a missing value counts the same as not
        /// installed or no service pack.
        /// </summary>
        public const string FrameworkInstalledRegistryValueName = "Install";
        public const string FrameworkServicePackRegistryValueName = "SP";

        /// <summary>
        /// Created once with the controller and shown again by both GoForward and GoBack, so the
        /// user's earlier entries stay in the panel.
        /// </summary>
        readonly DatabaseAdminLogonPanel databaseAdminLogonPanel = new DatabaseAdminLogonPanel();

        /// <summary>
        /// Constructs a DatabaseAdminLoginController object.
        /// </summary>
        public DatabaseAdminLoginController( Control.ControlCollection parentControl, string name )
            : base( parentControl )
        {
            SetupPanel( databaseAdminLogonPanel, name );
        }
        /// <summary>
        /// Database logon for the primary database.
        /// </summary>
        public SqlServerLogon DbAdminLogon
        {
            get { return dbAdminLogon; }
        }
        /// <summary>
        /// Logon for the log database.
        /// </summary>
        public SqlServerLogon LogAdminLogon
        {
            get { return logAdminLogon; }
        }
        /// <summary>
        /// Installed version of the primary database.
        /// </summary>
        public string DbInstalledVersionText
        {
            get { return dbInstalledVersionText; }
        }
        /// <summary>
        /// Installed version of the log database.
        /// </summary>
        public string LogInstalledVersionText
        {
            get { return logInstalledVersionText; }
        }

        /// <summary>
        /// Create new database or use existing
        /// </summary>
        public bool InstallSqlExpress
        {
            // True selects the SQL Express branch in ValidateDatabaseLogon; false selects the
            // check against an existing server.
            get { return databaseAdminLogonPanel.UseSqlExpress; }
        }

        /// <summary>
        /// Use log database server instead of default database server for log database
        /// </summary>
        public bool UseDifferentLogDb
        {
            get { return databaseAdminLogonPanel.UseDifferentLogDbServer; }
        }

        /// <summary>
        /// Moving in either direction only shows the same panel again, so the fields keep their
        /// current state.
        /// </summary>
        public override void GoForward()
        {
            databaseAdminLogonPanel.DisplayPanel();
        }

        /// <summary>
        /// Refreshes and displays the panel.
        /// </summary>
        public override void GoBack()
        {
            databaseAdminLogonPanel.DisplayPanel();
        }

        /// <summary>
        /// Continue is raised only when validation succeeds; otherwise the wizard stays on this
        /// panel so the user can correct the input.
        /// </summary>
        protected override void panel_Continue( object sender, EventArgs args )
        {
            if ( ValidateDatabaseLogon() )
            {
                RaiseContinue( args );
            }
        }

        #region helper functions

        /// <summary>
        /// Returns true only when the panel data is valid and the chosen path's check passes, or
        /// when the user accepts the insufficient-privileges warning. On success it stores the
        /// logons and version texts that the properties expose.
        /// </summary>
        bool ValidateDatabaseLogon()
        {
            bool retVal = false;

            // If the panel's own check fails, this returns false and shows no dialog of its own.
            if ( databaseAdminLogonPanel.ValidateLogonData() )
            {
                if(InstallSqlExpress)
                {
                    // CheckFrameworkVersion20 shows its own error box, so this branch only returns
                    // false.
                    if (!CheckFrameworkVersion20())
                    {
                        //No .NET 2.0
                        return false;
                    }
                    else
                    {
                        // action the dbAdminLogon object for SQLExpress installation
                        dbAdminLogon = databaseAdminLogonPanel.CydaNiaDbLogon;
                        // The SQL Express path always uses sa on the local SQLEXPRESS named
                        // instance, whatever server and user the panel held, and sets both version
                        // texts to the NotInstalled resource.
                        dbAdminLogon.UserName = "sa";
                        dbAdminLogon.Server = @"localhost\SQLEXPRESS";
                        dbInstalledVersionText = NonBrandedResources.NotInstalled;
                        logAdminLogon = databaseAdminLogonPanel.CydaNiaLogLogon;
                        logAdminLogon.UserName = "sa";
                        logAdminLogon.Server = @"localhost\SQLEXPRESS";
                        logInstalledVersionText = NonBrandedResources.NotInstalled;
                        // Only the primary logon's password goes through the policy check; the log
                        // logon's password is not checked here.
                        PasswordPolicyCheckProcess passwordPolicyCheckProcess = new PasswordPolicyCheckProcess(dbAdminLogon.Password);
                        MonitoredProcessWaitForm monitoredProcessWaitForm = new MonitoredProcessWaitForm(
                            parentControl.Owner.FindForm(), passwordPolicyCheckProcess);

                        // Any dialog result other than OK, such as a cancel, counts as a failed
                        // check.
                        if (monitoredProcessWaitForm.ShowDialog() != DialogResult.OK)
                        {
                            // Reset before the call so that a Yes from an earlier attempt cannot
                            // let this attempt through.
                            forceContinueInstallation = false;
                            ProcessException(passwordPolicyCheckProcess.PasswordErrorMessage, passwordPolicyCheckProcess.LastException);
                            // Only a Yes to the insufficient-privileges warning lets the install
                            // go on after a failed check. Every other error leaves retVal false,
                            // although the logons were already stored above.
                            if (forceContinueInstallation)
                            {
                                retVal = true;
                            }
                        }
                        else
                        {
                            retVal = true;
                        }
                    }
                }
                else
                {
                    // Both logons are tested by one process, so a failure in either one fails the
                    // step.
                    DatabaseCheckProcess dbCheckProcess = new DatabaseCheckProcess( databaseAdminLogonPanel.CydaNiaDbLogon
                        , databaseAdminLogonPanel.CydaNiaLogLogon );

                    MonitoredProcessWaitForm monitoredProcessWaitForm = new MonitoredProcessWaitForm(
                        parentControl.Owner.FindForm(), dbCheckProcess );

                    if ( monitoredProcessWaitForm.ShowDialog() != DialogResult.OK )
                    {
                        // On failure the stored logons and version texts are not changed.
                        ProcessException( dbCheckProcess.LastStatusMessage, dbCheckProcess.LastException );
                    }
                    else
                    {
                        // All is well, use the database logons that the process used.
                        dbAdminLogon = databaseAdminLogonPanel.CydaNiaDbLogon;
                        // The installed version texts come from what the check process found on
                        // each server.
                        dbInstalledVersionText = dbCheckProcess.PrimaryDatabaseInstalledVersionText;
                        logAdminLogon = databaseAdminLogonPanel.CydaNiaLogLogon;
                        logInstalledVersionText = dbCheckProcess.LogDatabaseInstalledVersionText;
                        retVal = true;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// private wrapper to display the correct error message to the user.
        /// Only PolicyServerExceptions have a code, so we check that first.
        /// </summary>
        void ProcessException( string lastMsg, Exception exception )
        {
            // The as cast gives null for any other exception type and for a null exception, and
            // both fall through to the generic connection-failed message.
            PolicyServerException psException = exception as PolicyServerException;

            if ( psException != null )
            {
                // A failed or expired sa logon shows the exception's own text under the
                // DatabaseCheckFailed title.
                if ( psException.PsException == PSException.SA_LOGON_FAILED
                    || psException.PsException == PSException.SA_PASSWORD_EXPIRED )
                {
                    MessageBox.Show( parentControl.Owner, exception.Message,
                        NonBrandedResources.DatabaseCheckFailed,
                        MessageBoxButtons.OK, MessageBoxIcon.Error );
                }
                else
                {
                    if (psException.PsException == PSException.SQLEXPRESS_EXISTED)
                    {
                        MessageBox.Show( parentControl.Owner, exception.Message, 
                            NonBrandedResources.SQLExpressExisted,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else if (psException.PsException == PSException.PASSWORD_POLICY_INSUFFICIENT_PRIVILEGES)
                    {
                        // The only case that asks the user a question. Yes sets
                        // forceContinueInstallation, and No leaves it false, which keeps the
                        // wizard on the panel.
                        if (MessageBox.Show(parentControl.Owner,
                                                NonBrandedResources.VerifyPasswordPolicyInsufficientPrivileges,
                                                NonBrandedResources.VerifyPasswordPolicy,
                                                MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            forceContinueInstallation = true;
                        }
                    }
                    else if (psException.PsException == PSException.FILE_COPY_FAIED
                        || psException.PsException == PSException.FILE_COPY_ACCESS_DENIED
                        || psException.PsException == PSException.SQLEXPRESS_EXTRACTION_FAILED
                        || psException.PsException == PSException.SQLEXPRESS_INSTALLATION_FAILED
                        || psException.PsException == PSException.SQLEXPRESS_SILENT_INSTALL_PARAMETERS_INVALID_SYNTAX
                        || psException.PsException == PSException.SQLEXPRESS_SILENT_INSTALL_PARAMETERS_INVALID_VALUE)
                    {
                        // Errors in file copying and in extracting or installing SQL Express share
                        // the general AnError title.
                        MessageBox.Show( parentControl.Owner, psException.Message,
                            NonBrandedResources.AnError,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        // Any other PolicyServerException code shows its own message under
                        // DatabaseCheckFailed.
                        MessageBox.Show( parentControl.Owner, psException.Message,
                            NonBrandedResources.DatabaseCheckFailed,
                            MessageBoxButtons.OK, MessageBoxIcon.Error );
                    }
                }
            }
            else
            {
                // For an exception that is not a PolicyServerException, the exception text is not
                // shown; a fixed resource message appears instead.
                MessageBox.Show( parentControl.Owner,
                    NonBrandedResources.UnexpectedExceptionWhileConfirmingDatabaseCredentials,
                    NonBrandedResources.ConnectionFailed,
                    MessageBoxButtons.OK, MessageBoxIcon.Error );
            }

            // Log last status message if we have it.
            Logging.Post(TraceCategory.LastSqlStatusMessages, exception, TraceMessage.DatabaseCheckProcess_SwitchOnException_2_LastStatusMessages, lastMsg);
        }

        /// <summary>
        /// Returns true only when a service named MSSQL$SQLEXPRESS exists and its status is
        /// Running. If the service is missing, reading Status throws; that exception is logged at
        /// debug level and the result is false.
        /// </summary>
        bool checkSQLExistense()
        {
            bool retValue = false;
            try
            {
                ServiceController sqlController = new ServiceController(@"MSSQL$SQLEXPRESS");
                if (sqlController.Status == ServiceControllerStatus.Running)
                {
                    retValue = true;
                }
            }
            catch (Exception ex)
            {
                Logging.Debug(ex);
            }
            return retValue;
        }

        /// <summary>
        /// disable sql express option
        /// </summary>
        public void DisableSQLExpress()
        {
            // Passes the request on to the panel, which owns the SQL Express option.
            this.databaseAdminLogonPanel.DisableSQLExpress();
        }

        /// <summary>
        /// Returns true only if the v2.0.50727 key exists, its Install value is above 0 and its SP
        /// value is at least 1. For example, Install=1 and SP=0 gives false, while Install=1 and
        /// SP=2 gives true. Each failure throws, and the catch below turns it into an error box and
        /// a false result.
        /// </summary>
        bool CheckFrameworkVersion20()
        {
            bool retValue = true;
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(FrameworkRegistryKeyPath);

                if (key == null)
                {
                    //Microsoft .Net Framework 2.0 have NOT been installed
                    throw new PolicyServerException(PSException.NO_NET2_FRAMEWORK_INSTALLED);
                }

                // The cast throws if the value is not stored as an int; the catch handles that
                // like a missing framework.
                int installed = (int)key.GetValue(FrameworkInstalledRegistryValueName, 0);
                if (installed <= 0)
                {
                    //Microsoft .Net Framework 2.0 have NOT been installed
                    throw new PolicyServerException( PSException.NO_NET2_FRAMEWORK_INSTALLED );
                }

                int sp = (int)key.GetValue(FrameworkServicePackRegistryValueName, 0);
                if (sp < 1)
                {
                    //Microsoft .Net Framework 2.0 service pack has NOT been installed
                    throw new PolicyServerException( PSException.NO_NET2_FRAMEWORK_INSTALLED );
                }
            }
            catch( Exception ex )
            {
                retValue = false;
                // The thrown exception's text is shown under the PolicyServerError title; the
                // caller shows nothing more.
                MessageBox.Show(parentControl.Owner, ex.Message, BrandedResources.PolicyServerError, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return retValue;
        }

        #endregion
    }
}
