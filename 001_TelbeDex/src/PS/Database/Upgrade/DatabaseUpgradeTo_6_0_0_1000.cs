/*
 * Upgrades the primary and log databases to version 6.0.0.1000 in a single pass, but only when the
 * recorded starting version is older than that. Upgrade is the only public entry point and runs
 * the steps in a fixed order. First it changes the existing tables and registers the Agent
 * application at enterprise and group level. Then it enables a fixed set of applications and
 * rebuilds two application views. After that it inserts the new policy definitions and a matching
 * policy row for each existing group, then adds audit message types, the KPI tables with their
 * default rows, and a Disk table. Every step shares the primary database connection, and the
 * policy helper built on it in the constructor. The log database is used only for the audit
 * messages. Several steps log any exception and rethrow it, so the first failure ends the upgrade
 * at that step.
 */
using System;
using System.Data;
using System.Collections.Generic;
using CydaNia.Diagnostics;
using CydaNia.Configuration.InstallProcesses;

using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.DataProcessor.Application;
using CydaNia.Data.ClientTypes.Communications;
using Policy = CydaNia.Data.ClientTypes.Policy;
using Audit = CydaNia.Data.ClientTypes.Audit;

using IDatabaseClass = CydaNia.IDatabaseClass;

namespace CydaNia.PS.Database.Upgrade
{
    /// <summary>
    /// Upgrader for one schema step. The constructor is internal, so only code in this assembly can
    /// create it, and all work happens later in Upgrade.
    /// </summary>
    class DatabaseUpgradeTo_6_0_0_1000: IDatabaseUpgrader
    {
        // Variables
        private readonly IDatabaseClass _primaryDatabase;
        /// <summary>
        /// Receives only the audit message types added by AddLogMessages; every other statement
        /// goes to the primary database.
        /// </summary>
        private readonly IDatabaseClass _logDatabase;
        /// <summary>
        /// Used once, to report the target version before any change is made.
        /// </summary>
        private readonly MonitoredProcessStatusQueue _processStatusQueue;
        /// <summary>
        /// Version the database is at before this upgrade; Upgrade compares it with 6.0.0.1000 to
        /// decide whether to do anything.
        /// </summary>
        private readonly Version _fromVersion;
        /// <summary>
        /// One shared helper that turns the lists of allowed values into the XML text stored with
        /// each policy definition and each group policy row.
        /// </summary>
        private readonly SerializationHelper _serializationHelper = new SerializationHelper();
        /// <summary>
        /// Assigned only in the constructor. Every policy insert, update and value-index lookup in
        /// this class goes through it, so all of them run against the primary database.
        /// </summary>
        private PolicyUpgradeUtil _policyUtil;

        /// <summary>
        /// Returned by Upgrade whether or not any step ran, so the caller always records this
        /// version as reached.
        /// </summary>
        public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_6_0_0_1000;

        /// <summary>
        /// Only stores its dependencies and builds the policy helper; no database work is done
        /// until Upgrade is called.
        /// </summary>
        internal DatabaseUpgradeTo_6_0_0_1000(IDatabaseClass primaryDatabase,
                                              IDatabaseClass logDatabase,
                                              MonitoredProcessStatusQueue processStatusQueue,
                                              Version fromVersion,
                                              AuditLog auditLog)
        {
            this._primaryDatabase = primaryDatabase;
            this._logDatabase = logDatabase;
            this._processStatusQueue = processStatusQueue;
            this._fromVersion = fromVersion;

            // The policy helper is bound to the primary database, so policy definitions and group
            // policy rows are written there and never to the log database.
            _policyUtil = new PolicyUpgradeUtil(_primaryDatabase);
        }

        /// <summary>
        /// Runs every step for this version in a fixed order and returns LatestVersion. When the
        /// starting version is already 6.0.0.1000 or newer, it changes nothing and still returns
        /// LatestVersion.
        /// </summary>
        public Version Upgrade()
        {
            // Sets the timeout to 5000, in whatever unit SetTimeout uses, before the long series
            // of schema statements that follows on the primary database.
            _primaryDatabase.SetTimeout(5000);

            if (_fromVersion < DatabaseUpgradeFactory.VERSION_6_0_0_1000)
            {
                // Progress is reported before any change, so the status queue shows the target
                // even if a later step fails.
                _processStatusQueue.Invoke(TraceMessage.UpgradingDatabaseTo, DatabaseUpgradeFactory.VERSION_6_0_0_1000);
                // Schema changes to existing tables come first; none of the later steps reads the
                // new columns.
                this.ModifyTable();
                // Registers the Agent application and its enterprise and group rows. It runs
                // before the views are rebuilt, so those views are created over tables that
                // already hold the Agent rows.
                this.UpgradeApplicationIndex();
                // Updates the Enabled and TurnedOn flags for a fixed set of application indexes at
                // enterprise and group level.
                this.EnableApplicationsAvailability();
                // Runs after the Application.Description column has been altered, so both views
                // are rebuilt over the altered column.
                this.RecreateApplicationViews();

                #region New Policy
                // Policy definitions are inserted first, so they exist before any group row that
                // refers to them.
                this.InsertNewPolicy();
                // Adds one row per enterprise or group for each policy defined just above. Parent
                // value indexes are looked up per group, so this must follow InsertNewPolicy.
                this.CreateNewPolicyForExistingGroup();
                #endregion

                // Writes to the log database only, and does not depend on the policy steps.
                this.AddLogMessages();

                // The tables must exist before CreateKPIDefaultData inserts into
                // KeyPerformanceIndicator.
                this.CreateKPITables();
                this.CreateKPIDefaultData();

                // Independent of the KPI tables; it only adds the Disk table.
                this.CreateDiskTable();
            }

            return LatestVersion;
        }

        /// <summary>
        /// Expects none of these columns or the constraint to exist yet, because ALTER TABLE ...
        /// ADD on an existing column or constraint name is an error in SQL Server. The version
        /// check in Upgrade is what keeps this from running twice. There is no catch here, so any
        /// exception from ExecuteCommand passes straight to Upgrade.
        /// </summary>
        private void ModifyTable()
        {
            /* add HostVmId to Device table */
            _primaryDatabase.ExecuteCommand("alter table  CydaNiaDB.dbo.Device add HostVmId nvarchar(255) NULL");

            /* add DomainName to CydaNiaUser table */
            _primaryDatabase.ExecuteCommand("alter table  CydaNiaDB.dbo.CydaNiaUser add DomainName nvarchar(255) DEFAULT '' NOT NULL");
            // Must follow the DomainName column, which SQL Server fills with '' for every existing
            // row because of its default. WITH CHECK validates existing rows, so UserID values
            // must already be unique: two existing rows with UserID "a" would both become ("a",
            // ''), and adding the constraint would fail.
            _primaryDatabase.ExecuteCommand("alter table  CydaNiaDB.dbo.CydaNiaUser WITH CHECK ADD CONSTRAINT OneUserOneDomain UNIQUE ( UserID, DomainName )");

            /* add GroupGUID to Group table */
            _primaryDatabase.ExecuteCommand("alter table  CydaNiaDB.dbo.CydaNiaGroup add GroupGUID UNIQUEIDENTIFIER NOT NULL default newid() UNIQUE");

            /* add EnterpriseGUID to Enterprise table */
            _primaryDatabase.ExecuteCommand("alter table  CydaNiaDB.dbo.Enterprise add EnterpriseGUID UNIQUEIDENTIFIER NOT NULL default newid() UNIQUE");

        }

        /// <summary>
        /// Tightens the Application table, adds the Agent application, then gives every enterprise
        /// and group a disabled Agent row.
        /// </summary>
        private void UpgradeApplicationIndex()
        {
            // Changing the column to NOT NULL requires that no existing Application row has a NULL
            // Description; SQL Server rejects the alter otherwise.
            _primaryDatabase.ExecuteCommand("ALTER TABLE CydaNiaDB.dbo.Application ALTER Column Description nvarchar(255) NOT NULL");
            // add new index value to Application table
            UpgradeHelper.AddApplication(_primaryDatabase, CydaNiaApplication.Agent, false);

            // The enterprise-level row is added before the group-level rows.
            // GroupEnterpriseApplicationsView joins a group's row to its enterprise's row for the
            // same application.
            AlterEnterpriseApplicationsTable();
            AlterGroupApplicationsTable();
        }

        /// <summary>
        /// Adds the Agent application to EnterpriseApplications with Enabled and TurnedOn both
        /// false. Any exception is logged with its full text under the Database category and
        /// rethrown, which stops Upgrade at this step.
        /// </summary>
        private void AlterEnterpriseApplicationsTable()
        {
            try
            {
                // Get setting values from FDE
                DataSet ds = _primaryDatabase.SelectQuery("select Enabled,TurnedOn from EnterpriseApplications where ApplicationIndex = 1");

                // The check keeps the indexers off a null result, a result with no table or an
                // empty table; when rows exist, only the first one is read.
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    DataRow fdeRow = ds.Tables[0].Rows[0];

                    // These are direct unboxing casts: a DBNull in either column throws
                    // InvalidCastException, which the catch below logs and rethrows.
                    bool enabled = (bool)fdeRow["Enabled"];
                    bool turnedOn = (bool)fdeRow["TurnedOn"];
                }

                // In latest PS, the tab is turned off from console side till required features implemented in Agent
                UpgradeHelper.InsertApplicationIntoEnterpriseApplicationsTable(_primaryDatabase, CydaNiaApplication.Agent, enabled: false, turnOn: false);

            }
            catch (System.Exception e)
            {
                // e.ToString() includes the exception type, the message and the stack trace in the
                // log entry.
                Logging.Post(TraceCategory.Database, ActivityLogLevel.Error, TraceMessage.DatabaseUpgradeError, e.ToString());
                // A bare throw keeps the original stack trace for whatever called Upgrade.
                throw;
            }
        }

        /// <summary>
        /// Adds one disabled Agent row to GroupApplication for every row in CydaNiaGroup. With no
        /// groups it returns quietly and inserts nothing. Errors are logged and rethrown, in the
        /// same way as the enterprise step.
        /// </summary>
        private void AlterGroupApplicationsTable()
        {
            try
            {
                // Get all Enterprise Index
                DataSet dsEnum = _primaryDatabase.SelectQuery("SELECT EnterpriseIndex, GroupIndex FROM CydaNiaGroup ");
                // Covers three cases: a null result, no table, or zero rows. All three mean there
                // is nothing to insert, and none is treated as an error.
                if (dsEnum == null || dsEnum.Tables.Count <= 0 || dsEnum.Tables[0].Rows.Count <= 0)
                {
                    return;
                }

                // row data
                ApplicationDataProcessor adp = new ApplicationDataProcessor(_primaryDatabase);
                // Each group row produces exactly one insertion, keyed by its GroupIndex;
                // duplicate rows in the result would produce duplicate insertions.
                foreach (DataRow drEnum in dsEnum.Tables[0].Rows)
                {
                    // Unboxing casts: both columns must hold non-null int values, or the cast
                    // throws into the catch below.
                    int enterpriseIndex = (int)drEnum["EnterpriseIndex"];
                    int groupIndex = (int) drEnum["GroupIndex"];

                    // Fetch applications enabled for this group
                    bool applicationsEnabled = adp.GetApplicationEnabledForGroup(groupIndex, CydaNiaApplication.Finder);

                    // Always inserted with enabled false, whatever the group's other application
                    // settings are.
                    UpgradeHelper.InsertApplicationIntoGroupApplicationsTable(_primaryDatabase, groupIndex, CydaNiaApplication.Agent, enabled: false);
                }
            }
            catch (System.Exception e)
            {
                Logging.Post(TraceCategory.Database, ActivityLogLevel.Error, TraceMessage.DatabaseUpgradeError, e.ToString());
                // Rethrown after logging, so Upgrade stops here and skips the later steps.
                throw;
            }
        }

        /// <summary>
        /// Sets AllowOfflinePasswordChange to "False" for every enterprise and group pair returned
        /// by GetAllGroupsForAllEnterprises. A null group index is passed to the policy helper
        /// unchanged.
        /// </summary>
        private void HidePolicy()
        {
            List<Tuple<int, int?>> allGroups
                = UpgradeHelper.GetAllGroupsForAllEnterprises(_primaryDatabase);

            // The tuple holds the enterprise index and a nullable group index; a null group index
            // is logged as NULL.
            foreach (var enterGroupTuple in allGroups)
            {
                int enterpriseIndex = enterGroupTuple.Item1;
                int? groupIndex = enterGroupTuple.Item2;
                Logging.Debug($"turn off policy Allow Offline Password Change " +
                    $"for enterIndex={enterpriseIndex}, groupIndex={(groupIndex.HasValue ? groupIndex.ToString() : "NULL")}");

                // false.ToString() produces "False" with a capital F; that exact text is the
                // stored value.
                _policyUtil.UpdatePolicyValue(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.AllowOfflinePasswordChange, false.ToString());
            }
        }

        /// <summary>
        /// Inserts every new policy definition into Policy between IDENTITY_INSERT ON and OFF. Each
        /// call names its parent policy where it has one, and parents are inserted before their
        /// children within this method.
        /// </summary>
        void InsertNewPolicy()
        {
            // SQL Server allows explicit values in the Policy identity column only while this is
            // ON. Only one table per session can have it ON at a time.
            _primaryDatabase.ExecuteCommand("SET IDENTITY_INSERT Policy ON");

            #region MAC policies
            #region Encrypt at MCAV
            // Encrypt at MCAV
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.EncryptionKeySecurityComplexity,
                "EncryptionKeySize", // new system name
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.SingleSelection,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>
                {
                    Policy.PolicyValueEnum.KEY_COMPLEXITY_128,
                    Policy.PolicyValueEnum.KEY_COMPLEXITY_256
                }),
                ((int)Policy.PolicyValueEnum.KEY_COMPLEXITY_256).ToString(), // KEY_COMPLEXITY_128 = 130, KEY_COMPLEXITY_256 = 131
                Policy.PolicyIndex.EncryptDevice,
                setLockDown: false);

            // Arguments follow a fixed order: policy index, system name, owning application, data
            // type, enforcer, allowed-values text, default text, optional parent index and
            // optional lock-down flag. This one has the same parent, EncryptDevice, as the
            // key-size policy above.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.EncryptOnlyUsedSpace,
                "EncryptionOnlyUsedSpace", // new system name
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.CheckBox,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<bool>() { true, false }),
                false.ToString(), // entire encryption 
                Policy.PolicyIndex.EncryptDevice,
                setLockDown: false);
            #endregion Encrypt at MCAV

            #region User information
            // User information
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.LoginUserTextChangable,
                "EnableToChangeBGColor",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.NoValue,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<bool>() { true, false }),
                false.ToString(),
                Policy.PolicyIndex.LoginUserBackgroundColor,
                setLockDown: false);

            // Child of LoginUserTextChangable, which is inserted just above it. The allowed-values
            // list holds the bounds 0 and 255. setLockDown is omitted, so the helper's default
            // applies.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.SelectedColorIsRedColor,
                "SetBGColorRed",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.Integer,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<int>() { 0, 255 }), // range: 0 to 255
                "57",
                Policy.PolicyIndex.LoginUserTextChangable);

            // Same shape as the red component; only the index, system name and default differ.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.SelectedColorIsGreenColor,
                "SetBGColorGreen",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.Integer,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<int>() { 0, 255 }), // range: 0 to 255
                "59",
                Policy.PolicyIndex.LoginUserTextChangable);

            // Last of the three colour components, all with the same parent and the same 0 to 255
            // bounds.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.SelectedColorIsBlueColor,
                "SetBGColorBlue",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.Integer,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<int>() { 0, 255 }), // range: 0 to 255
                "63",
                Policy.PolicyIndex.LoginUserTextChangable);
            #endregion User information

            #region Login banner
            // Login banner
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.LoginBannerChangable,
                "EnableToChangeBanner",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.NoValue,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<bool>() { true, false }),
                false.ToString(),
                Policy.PolicyIndex.LoginUserBackgroundColor,
                setLockDown: false);

            // For text types the allowed-values argument holds a bare maximum length, "1024",
            // instead of an XML list, and the default is an empty string.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.SelectedLoginBanner,
                "LoginBanner",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.MultiLineText,
                Policy.PolicyEnforcer.EnforcedByDevice,
                "1024", // max length
                "",
                Policy.PolicyIndex.LoginBannerChangable);
            #endregion Login banner

            #region Add new Agent tab

            // A top-level definition with no parent argument. It is enforced by the console, and
            // its allowed list holds only true. Synchronization and SyncCommandsInterval hang
            // under it.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.Agent,
                "Agent",
                CydaNiaApplication.Agent,
                Policy.PolicyDataType.NoValue,
                Policy.PolicyEnforcer.EnforcedByConsole,
                _serializationHelper.SerializeToXml(new List<bool>() { true }),
                true.ToString(),
                setLockDown: false);

            // Integer with bounds 1 and 7 and default "1"; its parent is the Agent entry inserted
            // just above.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.Synchronization,
                "SyncInterval",
                CydaNiaApplication.Agent,
                Policy.PolicyDataType.Integer,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<int>(){ 1, 7 }),
                "1",
                Policy.PolicyIndex.Agent);

            // Integer with bounds 0 and 30 and default "15", under the same Agent parent.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.SyncCommandsInterval,
                "SyncCommandsInterval",
                CydaNiaApplication.Agent,
                Policy.PolicyDataType.Integer,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<int>() { 0, 30 }),
                "15",
                Policy.PolicyIndex.Agent);
            #endregion

            #region Add new Disk Encryption tab

            // Another top-level definition for the Agent application. Unlike the Agent entry, it
            // is enforced by the device. The three disk policies below hang under it.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.DiskEncryption,
                "Encryption",
                CydaNiaApplication.Agent,
                Policy.PolicyDataType.NoValue,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<bool>() { true }),
                true.ToString(),
                setLockDown: false);

            // Uses the same system name as the Finder policy EncryptOnlyUsedSpace above, but it
            // belongs to the Agent application and has DiskEncryption as its parent. Its default
            // is "True".
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.ManageDiskEncryption,
                "EncryptionOnlyUsedSpace",
                CydaNiaApplication.Agent,
                Policy.PolicyDataType.CheckBox,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<bool>() { true, false }),
                true.ToString(),
                Policy.PolicyIndex.DiskEncryption,
                setLockDown: false);

            // Same key-size choices and default as the Finder key-size policy, but under
            // DiskEncryption. setLockDown is left to the helper's default.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.ManageDiskEncryptionTypes,
                "EncryptionKeySize",
                CydaNiaApplication.Agent,
                Policy.PolicyDataType.SingleSelection,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>
                {
                    Policy.PolicyValueEnum.KEY_COMPLEXITY_128,
                    Policy.PolicyValueEnum.KEY_COMPLEXITY_256
                }),
                ((int)Policy.PolicyValueEnum.KEY_COMPLEXITY_256).ToString(), // KEY_COMPLEXITY_128 = 130, KEY_COMPLEXITY_256 = 131
                Policy.PolicyIndex.DiskEncryption);

            // The allowed list here holds only true, and the default is "True".
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.AllowDiskEncryption,
                "EncryptDevice",
                CydaNiaApplication.Agent,
                Policy.PolicyDataType.CheckBox,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<bool>() { true }),
                true.ToString(),
                Policy.PolicyIndex.DiskEncryption,
                setLockDown: false);
            #endregion
            #endregion MAC policies


            #region Finder
            #region Wifi
            // WIFI
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.WifiLockdown,
                "Wifi",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.NoValue,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(new List<bool>() { true }),
                true.ToString(),
                Policy.PolicyIndex.Network,
                        setLockDown: true);


            // WifiLockdown, just above, is the only definition in this method inserted with
            // setLockDown true. This child is console-enforced, with bounds 0 and 16 and default
            // "1".
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.WifiPriority,
                "Priority",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.Integer,
                Policy.PolicyEnforcer.EnforcedByConsole,
                _serializationHelper.SerializeToXml(new List<int>() { 0, 16 }),
                1.ToString(),
                Policy.PolicyIndex.WifiLockdown);

            // Text type, so the fourth argument is a maximum length of 255 rather than an XML
            // list.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.WifiSSID,
                "SSID",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.Text,
                Policy.PolicyEnforcer.EnforcedByDevice,
                "255", // max length
                "",
                Policy.PolicyIndex.WifiLockdown);

            //security type drop down. default = WPA PSK
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.WifiSecurityType,
                "SecurityType",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.SingleSelection,
                Policy.PolicyEnforcer.EnforcedByDevice,
                _serializationHelper.SerializeToXml(
                    new List<Policy.PolicyValueEnum>
                    {
                        Policy.PolicyValueEnum.WifiSecurityType_Open,
                        Policy.PolicyValueEnum.WifiSecurityType_WEP,
                        Policy.PolicyValueEnum.WifiSecurityType_WPAPSK,
                        Policy.PolicyValueEnum.WifiSecurityType_WPA2PSK,
                        Policy.PolicyValueEnum.WifiSecurityType_WPAEAPPEAP,
                        Policy.PolicyValueEnum.WifiSecurityType_WPA2EAPPEAP,
                        Policy.PolicyValueEnum.WifiSecurityType_WPAEAPTLS,
                        Policy.PolicyValueEnum.WifiSecurityType_WPA2EAPTLS
                    }),
                ((int)Policy.PolicyValueEnum.WifiSecurityType_WPAPSK).ToString(),
                Policy.PolicyIndex.WifiLockdown);

            // Same shape as SSID: text with a maximum length of 255 and an empty default, under
            // WifiLockdown.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.WifiUserName,
                "UserName",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.Text,
                Policy.PolicyEnforcer.EnforcedByDevice,
                "255", // max length
                "",
                Policy.PolicyIndex.WifiLockdown);

            // Last child of WifiLockdown, with the same text shape as SSID and UserName.
            _policyUtil.InsertPolicy(
                Policy.PolicyIndex.WifiPassword,
                "Password",
                CydaNiaApplication.Finder,
                Policy.PolicyDataType.Text,
                Policy.PolicyEnforcer.EnforcedByDevice,
                "255", // max length
                "",
                Policy.PolicyIndex.WifiLockdown);
            #endregion


            #endregion Finder

            // Turned OFF once every definition is inserted, so later inserts into Policy go back
            // to server-generated identity values.
            _primaryDatabase.ExecuteCommand("SET IDENTITY_INSERT Policy OFF");
        }

        /// <summary>
        /// Registers eleven audit message types in the log database, one helper call each.
        /// </summary>
        void AddLogMessages()
        {
            UpgradeHelper.AddLogMessage(_logDatabase, Audit.AuditMessage.AgentInPowerOff);
            UpgradeHelper.AddLogMessage(_logDatabase, Audit.AuditMessage.AgentInBootToFDE);
            UpgradeHelper.AddLogMessage(_logDatabase, Audit.AuditMessage.AgentDiskEncryptionGeneral);
            UpgradeHelper.AddLogMessage(_logDatabase, Audit.AuditMessage.DiskEncryptionGeneral);

            UpgradeHelper.AddLogMessage(_logDatabase, Audit.AuditMessage.AVModified);
            UpgradeHelper.AddLogMessage(_logDatabase, Audit.AuditMessage.AVModifyFailed);

            UpgradeHelper.AddLogMessage(_logDatabase, Audit.AuditMessage.AgentEmailError);
            UpgradeHelper.AddLogMessage(_logDatabase, Audit.AuditMessage.AgentLogonSuccess);
            UpgradeHelper.AddLogMessage(_logDatabase, Audit.AuditMessage.AgentLogonFail);

            UpgradeHelper.AddLogMessage(_logDatabase, Audit.AuditMessage.DeviceLocked);
            UpgradeHelper.AddLogMessage(_logDatabase, Audit.AuditMessage.DeviceLockResult);
        }

        /// <summary>
        /// For every enterprise and group pair, adds the rows for each policy defined in
        /// InsertNewPolicy, using the same allowed values and defaults. A child's parent is given
        /// as the group's own value index for the parent policy. Each index is looked up after the
        /// parent row exists, which fixes the order of the calls below.
        /// </summary>
        void CreateNewPolicyForExistingGroup()
        {
            List<Tuple<int, int?>> allGroups
                = UpgradeHelper.GetAllGroupsForAllEnterprises(_primaryDatabase);

            foreach (var enterGroupTuple in allGroups)
            {
                int enterpriseIndex = enterGroupTuple.Item1;
                int? groupIndex = enterGroupTuple.Item2;
                Logging.Debug($"[CreateNewPolicyForExistingGroup] enterIndex={enterpriseIndex}, groupIndex={(groupIndex.HasValue ? groupIndex.ToString() : "NULL")}");

                #region MCAV
                // Looked up once per group and reused for both encryption children, because
                // EncryptDevice already exists before this upgrade.
                int encryptDevicePolicyValueIndex = _policyUtil.GetPolicyValueIndex(enterpriseIndex,
                    groupIndex, Policy.PolicyIndex.EncryptDevice);
                // Arguments: enterprise, group, policy, parent value index, allowed-values text
                // and default. They must match the definition inserted for the same policy in
                // InsertNewPolicy.
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                Policy.PolicyIndex.EncryptionKeySecurityComplexity,
                    encryptDevicePolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>
                    {
                        Policy.PolicyValueEnum.KEY_COMPLEXITY_128,
                        Policy.PolicyValueEnum.KEY_COMPLEXITY_256
                    }),
                    ((int)Policy.PolicyValueEnum.KEY_COMPLEXITY_256).ToString() // KEY_COMPLEXITY_128 = 130, KEY_COMPLEXITY_256 = 131
                );

                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.EncryptOnlyUsedSpace,
                    encryptDevicePolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<bool>() { true, false }),
                    false.ToString() // entire encryption 
                );
                #endregion

                #region Finder
                // LoginUserBackgroundColor already exists, so its value index is fetched here and
                // reused later for the banner flag.
                int loginUserBackgroundColorPolicyValueIndex = _policyUtil.GetPolicyValueIndex(enterpriseIndex,
                    groupIndex, Policy.PolicyIndex.LoginUserBackgroundColor);

                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.LoginUserTextChangable,
                    loginUserBackgroundColorPolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<bool>() { true, false }),
                    false.ToString()
                );

                // Must come after the LoginUserTextChangable row is inserted above; otherwise
                // there would be no row for this group to look up.
                int loginUserTextChangablePolicyValueIndex = _policyUtil.GetPolicyValueIndex(enterpriseIndex,
                    groupIndex, Policy.PolicyIndex.LoginUserTextChangable);
                // The three colour rows all take the LoginUserTextChangable value index fetched
                // just above.
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.SelectedColorIsRedColor,
                    loginUserTextChangablePolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<int>() { 0, 255 }), // range: 0 to 255
                    "57"
                );
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.SelectedColorIsGreenColor,
                    loginUserTextChangablePolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<int>() { 0, 255 }), // range: 0 to 255
                    "59"
                );
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.SelectedColorIsBlueColor,
                    loginUserTextChangablePolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<int>() { 0, 255 }), // range: 0 to 255
                    "63"
                );

                // Reuses the background-colour value index fetched earlier, matching the parent
                // given to this policy's definition.
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.LoginBannerChangable,
                    loginUserBackgroundColorPolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<bool>() { true, false }),
                    false.ToString()
                );

                // Fetched only after the banner flag row exists for this group.
                int loginBannerChangablePolicyValueIndex = _policyUtil.GetPolicyValueIndex(enterpriseIndex,
                    groupIndex, Policy.PolicyIndex.LoginBannerChangable);
                // Text type: the allowed-values argument is the bare maximum length "1024", and
                // the default is empty.
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.SelectedLoginBanner,
                    loginBannerChangablePolicyValueIndex,
                    "1024", // max length
                    ""
                );
                #endregion

                #region MAC
                // A null parent value index marks a top-level row, matching the Agent definition,
                // which was inserted with no parent.
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.Agent,
                    null,
                    _serializationHelper.SerializeToXml(new List<bool>() { true }),
                    true.ToString()
                );

                // Looked up right after the Agent row is inserted above, and used as the parent
                // for both synchronization rows.
                int agentPolicyValueIndex = _policyUtil.GetPolicyValueIndex(enterpriseIndex,
                    groupIndex, Policy.PolicyIndex.Agent);

                // Bounds 1 and 7 and default "1", the same as the definition.
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.Synchronization,
                    agentPolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<int>(){ 1, 7 }),
                    "1"
                );

                // Bounds 0 and 30 and default "15", the same as the definition.
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.SyncCommandsInterval,
                    agentPolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<int>() { 0, 30 }),
                    "15"
                );

                // Top-level like Agent, so the parent is null; its value index is fetched next for
                // the three disk rows.
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.DiskEncryption,
                    null,
                    _serializationHelper.SerializeToXml(new List<bool>() { true }),
                    true.ToString()
                );

                // Must follow the DiskEncryption insertion; all three disk children use this value
                // index.
                int diskEncryptionPolicyValueIndex = _policyUtil.GetPolicyValueIndex(enterpriseIndex,
                    groupIndex, Policy.PolicyIndex.DiskEncryption);

                // CheckBox with true and false allowed and default "True", under DiskEncryption.
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.ManageDiskEncryption,
                    diskEncryptionPolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<bool>() { true, false }),
                    true.ToString()
                );

                // Same key-size list and default as the Finder key-size rows at the top of the
                // loop body.
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.ManageDiskEncryptionTypes,
                    diskEncryptionPolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>
                    {
                        Policy.PolicyValueEnum.KEY_COMPLEXITY_128,
                        Policy.PolicyValueEnum.KEY_COMPLEXITY_256
                    }),
                    ((int)Policy.PolicyValueEnum.KEY_COMPLEXITY_256).ToString()
                );

                // Last row for this group; the loop then moves to the next enterprise and group
                // pair.
                _policyUtil.InsertGroupPolicyRowsForNewPolicy(enterpriseIndex, groupIndex,
                    Policy.PolicyIndex.AllowDiskEncryption,
                    diskEncryptionPolicyValueIndex,
                    _serializationHelper.SerializeToXml(new List<bool>() { true, false }),
                    true.ToString()
                );
                #endregion
            }
        }

        /// <summary>
        /// Creates twelve KPI tables. Each has an IDENTITY(1,1) clustered primary key and no
        /// declared foreign keys; result and detail rows refer to a submission only through the
        /// SubmittedKPIIndex column. The names are qualified only with [dbo], so the tables go into
        /// the connection's current database. CREATE TABLE fails if a table of the same name
        /// already exists.
        /// </summary>
        private void CreateKPITables()
        {
            //KeyPerformanceIndicator
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[KeyPerformanceIndicator]
                                    (
	                                    KPIIndex int IDENTITY(1,1) NOT NULL,
	                                    KPITag int NOT NULL,
	                                    Active bit NOT NULL,
	                                    ModTimestamp datetime NOT NULL,
                                    CONSTRAINT PK_KeyPerformanceIndicator PRIMARY KEY CLUSTERED ( KPIIndex ASC ))");

            //KPISchedule
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[KPISchedule]
                                    (
	                                    ScheduledIndex int IDENTITY(1,1) NOT NULL,
	                                    EnterpriseIndex int NOT NULL,
										WidgetId int NOT NULL,
										IntervalType int NOT NULL,
										DayOfWeek int NOT NULL,
										DayOfMonth int NOT NULL,
										Hour int NOT NULL,										
										Minute int NOT NULL,
										Status int NOT NULL,
	                                    LastDoneTime datetime NULL,
                                        CurrentDoneTime datetime NULL,
	                                    NextExecutionTime datetime NULL,
	                                    ModTimestamp datetime NULL,
                                    CONSTRAINT PK_KPISchedule PRIMARY KEY CLUSTERED ( ScheduledIndex ASC ))");

            //SubmittedKeyPerformanceIndicator
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[SubmittedKeyPerformanceIndicator]
                                    (
	                                    SubmittedKPIIndex int IDENTITY(1,1) NOT NULL,
	                                    EnterpriseIndex int NOT NULL,
										WidgetId int NOT NULL,
										KPITag int NOT NULL,
										KPIParameters nvarchar(255) NOT NULL,
										ShowSignal bit NOT NULL,
										WarningThreshold int NULL,										
										CritialThreshold int NULL,
	                                    SubmittedTimestamp datetime NULL,
	                                    ModTimestamp datetime NULL,
                                    CONSTRAINT PK_SubmittedKeyPerformanceIndicator PRIMARY KEY CLUSTERED ( SubmittedKPIIndex ASC ))");

            //KeyPerformanceIndicatorResult
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[KeyPerformanceIndicatorResult]
                                    (
	                                    KPIResultIndex int IDENTITY(1,1) NOT NULL,
	                                    SubmittedKPIIndex int NOT NULL,
										Status int NOT NULL,
										ErrorCode int NOT NULL,
                                        LastMeasure int NULL,
										Measure int NULL,
										StartGenerateTimestamp datetime NULL,
										FinishGenerateTimestamp datetime NULL,
	                                    ModTimestamp datetime NULL,
                                    CONSTRAINT PK_KeyPerformanceIndicatorResult PRIMARY KEY CLUSTERED ( KPIResultIndex ASC ))");

            //KPIDetailDeviceNotSyncWithPS
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[KPIDetailDeviceNotSyncWithPS]
                                    (
	                                    DetailIndex int IDENTITY(1,1) NOT NULL,
	                                    SubmittedKPIIndex int NOT NULL,
										DeviceName nvarchar(255) NOT NULL,
										DeviceID nvarchar(255) NOT NULL,
										IPAddress nvarchar(50) NOT NULL,
										ApplicationIndex int NOT NULL,
										GroupName nvarchar(50) NOT NULL,
										LastSyncTime datetime NULL,
                                    CONSTRAINT PK_KPIDetailDeviceNotSyncWithPS PRIMARY KEY CLUSTERED ( DetailIndex ASC ))");

            //KPIDetailFDENotEncrypted
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[KPIDetailFDENotEncrypted]
                                    (
	                                    DetailIndex int IDENTITY(1,1) NOT NULL,
	                                    SubmittedKPIIndex int NOT NULL,
										DeviceName nvarchar(255) NOT NULL,
										DeviceID nvarchar(255) NOT NULL,
										IPAddress nvarchar(50) NOT NULL,
										ApplicationIndex int NOT NULL,
										GroupName nvarchar(50) NOT NULL,
										EncryptionStatus int NOT NULL,
                                    CONSTRAINT PK_KPIDetailFDENotEncrypted PRIMARY KEY CLUSTERED ( DetailIndex ASC ))");

            //KPIDetailDeviceConsecutiveUnsuccessfulLogon
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[KPIDetailDeviceConsecutiveUnsuccessfulLogon]
                                    (
	                                    DetailIndex int IDENTITY(1,1) NOT NULL,
	                                    SubmittedKPIIndex int NOT NULL,
										DeviceName nvarchar(255) NOT NULL,
										DeviceID nvarchar(255) NOT NULL,
										IPAddress nvarchar(50) NOT NULL,
										ApplicationIndex int NOT NULL,
										GroupName nvarchar(50) NOT NULL,
										LastAttemptTimestamp datetime NULL,
										UserID nvarchar(255) NOT NULL,
										UserType int NOT NULL,
										AuthType int NOT NULL,
                                    CONSTRAINT PK_KPIDetailDeviceConsecutiveUnsuccessfulLogon PRIMARY KEY CLUSTERED ( DetailIndex ASC ))");

            //KPIDetailUserConsecutiveUnsuccessfulLogon
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[KPIDetailUserConsecutiveUnsuccessfulLogon]
                                    (
	                                    DetailIndex int IDENTITY(1,1) NOT NULL,
	                                    SubmittedKPIIndex int NOT NULL,
										UserID nvarchar(255) NOT NULL,
										UserType int NOT NULL,
										AuthType int NOT NULL,
										LastAttemptTimestamp datetime NULL,
										DeviceName nvarchar(255) NOT NULL,
										DeviceID nvarchar(255) NOT NULL,
                                    CONSTRAINT PK_KPIDetailUserConsecutiveUnsuccessfulLogon PRIMARY KEY CLUSTERED ( DetailIndex ASC ))");

            //KPIDetailDeviceWithOutdatedPolicy
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[KPIDetailDeviceWithOutdatedPolicy]
                                    (
	                                    DetailIndex int IDENTITY(1,1) NOT NULL,
	                                    SubmittedKPIIndex int NOT NULL,
										DeviceName nvarchar(255) NOT NULL,
										DeviceID nvarchar(255) NOT NULL,
										IPAddress nvarchar(50) NOT NULL,
										ApplicationIndex int NOT NULL,
										GroupName nvarchar(50) NOT NULL,
										PolicyDeployedOn datetime NULL,
										LastSyncTime datetime NULL,
                                    CONSTRAINT PK_KPIDetailDeviceWithOutdatedPolicy PRIMARY KEY CLUSTERED ( DetailIndex ASC ))");

            //KPIDetailLockedDevices
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[KPIDetailLockedDevices]
                                    (
	                                    DetailIndex int IDENTITY(1,1) NOT NULL,
	                                    SubmittedKPIIndex int NOT NULL,
										DeviceName nvarchar(255) NOT NULL,
										DeviceID nvarchar(255) NOT NULL,
										IPAddress nvarchar(50) NOT NULL,
										ApplicationIndex int NOT NULL,
										GroupName nvarchar(50) NOT NULL,
										EventDateTime datetime NULL,
										MessageID nvarchar(10) NOT NULL,
                                    CONSTRAINT PK_KPIDetailLockedDevices PRIMARY KEY CLUSTERED ( DetailIndex ASC ))");

            //KPIDetailDevicesWithoutAnyPolicies
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[KPIDetailDevicesWithoutAnyPolicies]
                                    (
	                                    DetailIndex int IDENTITY(1,1) NOT NULL,
	                                    SubmittedKPIIndex int NOT NULL,
										DeviceName nvarchar(255) NOT NULL,
										DeviceID nvarchar(255) NOT NULL,
										IPAddress nvarchar(50) NOT NULL,
										ApplicationIndex int NOT NULL,
										LastSyncTime datetime NULL,
                                    CONSTRAINT PK_KPIDetailDevicesWithoutAnyPolicies PRIMARY KEY CLUSTERED ( DetailIndex ASC ))");

            //KPIPurge
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[KPIPurge]
                                    (
	                                    PurgeIndex int IDENTITY(1,1) NOT NULL,
	                                    EnterpriseIndex int NOT NULL,
	                                    WidgetId int NOT NULL,
	                                    ModTimestamp datetime NOT NULL,
                                    CONSTRAINT PK_KPIPurge PRIMARY KEY CLUSTERED ( PurgeIndex ASC ))");

        }

        /// <summary>
        /// Seeds KeyPerformanceIndicator with seven active rows, one for each tag from 101 to 107
        /// inclusive. The table was just created, so these rows receive KPIIndex values 1 to 7.
        /// </summary>
        private void CreateKPIDefaultData()
        {
            // {0} is replaced by the tag. The timestamp comes from GetUTCDate on the database
            // server, not from this machine's clock.
            string insertKPIStatement = @"INSERT INTO KeyPerformanceIndicator (KPITag, Active, ModTimestamp) VALUES ({0}, 1, GetUTCDate())";
            // Inclusive bounds: i = 101 produces "VALUES (101, 1, GetUTCDate())", and the last
            // statement uses 107, seven statements in all.
            for (int i = 101; i <= 107; i++)
            {
                _primaryDatabase.ExecuteCommand(string.Format(insertKPIStatement, i));
            }
        }

        /// <summary>
        /// Adds the Disk table. Only DeviceID, DiskID and EncryptionStatus are required;
        /// DiskEncryptionKey is a nullable varbinary(255).
        /// </summary>
        private void CreateDiskTable()
        {
            // Fails if a Disk table already exists in the current database; this step assumes the
            // earlier version check has kept it from running twice.
            _primaryDatabase.ExecuteCommand(@"CREATE TABLE [dbo].[Disk]
                                        (
	                                        DiskIndex int IDENTITY(1,1) NOT NULL,
	                                        DeviceID nvarchar(255) NOT NULL,
	                                        DiskID nvarchar(255) NOT NULL,
	                                        DiskEncryptionKey varbinary(255) NULL,
	                                        DiskSN nvarchar(255) NULL,
	                                        Name nvarchar(255) NULL,
	                                        Model nvarchar(255) NULL,
	                                        Partition nvarchar(255) NULL,
	                                        Size nvarchar(255) NULL,
	                                        Type int NULL,
	                                        EncryptionStatus int NOT NULL,
	                                        ModTimestamp datetime NULL,
                                            CONSTRAINT PK_Disk PRIMARY KEY CLUSTERED ( DiskIndex ASC ))");
        }

        /// <summary>
        /// Drops each view and creates it again, so both views must already exist. DROP VIEW on a
        /// missing view raises an error, which is logged and rethrown. CREATE VIEW has to be the
        /// only statement in its batch, so every drop and create is sent as a separate command.
        /// </summary>
        private void RecreateApplicationViews()
        {
            try
            {
                //recreate view for application listing
                _primaryDatabase.ExecuteCommand(@"DROP VIEW EnterpriseApplicationsView");

                // Inner join, so an enterprise row appears only when its ApplicationIndex also
                // exists in Application; Description comes from the Application table.
                string szCommand = "CREATE VIEW dbo.EnterpriseApplicationsView " +
                                   "AS " +
                                   "SELECT EA.EnterpriseIndex, A.ApplicationIndex, A.ApplicationName, A.ApplicationType, A.Description, EA.Enabled, EA.TurnedOn " +
                                   "FROM   EnterpriseApplications AS EA INNER JOIN " +
                                   "Application AS A ON EA.ApplicationIndex = A.ApplicationIndex";
                _primaryDatabase.ExecuteCommand(szCommand);

                //recreate view for group application
                _primaryDatabase.ExecuteCommand(@"DROP VIEW GroupEnterpriseApplicationsView");
                // Joins each group application row to its group, then to the enterprise row for
                // the same application and that group's enterprise, then to Application. A group
                // row is left out when its enterprise has no EnterpriseApplications row for that
                // application. TurnedOn is taken from the enterprise level.
                szCommand = "CREATE VIEW dbo.GroupEnterpriseApplicationsView " +
                            "AS " +
                            "SELECT G.ApplicationIndex, A.ApplicationName, A.ApplicationType, A.Description, G.Enabled, EA.EnterpriseIndex, G.GroupIndex, EA.TurnedOn " +
                            "FROM   GroupApplication AS G INNER JOIN " +
                            "CydaNiaGroup AS CG ON G.GroupIndex = CG.GroupIndex INNER JOIN " +
                            "EnterpriseApplications AS EA ON G.ApplicationIndex = EA.ApplicationIndex AND CG.EnterpriseIndex = EA.EnterpriseIndex INNER JOIN " +
                            "Application AS A ON G.ApplicationIndex = A.ApplicationIndex";
                _primaryDatabase.ExecuteCommand(szCommand);
            }
            catch (System.Exception e)
            {
                Logging.Post(TraceCategory.Database, ActivityLogLevel.Error, TraceMessage.DatabaseUpgradeError, e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Sets Enabled and TurnedOn at enterprise level, and Enabled at group level, for one fixed
        /// list of application indexes. Errors are logged and rethrown.
        /// </summary>
        private void EnableApplicationsAvailability()
        {
            // With no primary database this returns without doing anything, instead of throwing.
            if (null == _primaryDatabase) return;

            try
            {
                //update the enabled value in the EnterpriseApplications and TurnedOn column from false to true.
                _primaryDatabase.ExecuteCommand(@"UPDATE EnterpriseApplications SET Enabled = 1, TurnedOn = 1 where ApplicationIndex in (1, 7, 13, 14)");

                //update the enabled value in the GroupApplication from false to true.
                _primaryDatabase.ExecuteCommand(@"UPDATE GroupApplication SET Enabled = 1 where ApplicationIndex in (1, 7, 13, 14)");
            }
            catch (System.Exception e)
            {
                // Logged and rethrown like the other steps, so RecreateApplicationViews and the
                // policy steps do not run after a failure here.
                Logging.Post(TraceCategory.Database, ActivityLogLevel.Error, TraceMessage.DatabaseUpgradeError, e.ToString());
                throw;
            }
        }
    }
}
