-- CydaNiaDB (primary database), fresh install at version 6.0.0.3000.
-- One batch, run with the new database as the current database. Tables only, no rows:
-- the setup program writes the DatabaseVersion row and the standard data itself.

CREATE TABLE DatabaseVersion (
    DatabaseVersion nvarchar(50) NOT NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_DatabaseVersion_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE Application (
    ApplicationIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ApplicationName nvarchar(255) NULL,
    Description nvarchar(255) NOT NULL,
    ApplicationType nvarchar(50) NULL,
    Enabled bit NULL,
    Icon image NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_Application_ModTimestamp DEFAULT (GETUTCDATE())
);

-- PolicyIndex repeats: the install writes a few indexes under two applications.
CREATE TABLE Policy (
    PolicyIndex int IDENTITY(1,1) NOT NULL,
    ApplicationIndex int NOT NULL,
    PolicyName nvarchar(1024) NOT NULL,
    LegacyPolicyName nvarchar(1024) NULL,
    PolicyDataType int NOT NULL,
    PolicyRange nvarchar(4000) NULL,
    PolicyDefaultValue nvarchar(4000) NULL,
    PolicyEnforcer int NULL,
    PolicyParentId int NULL,
    PolicyMultipleValue bit NOT NULL,
    PolicySubType nvarchar(20) NULL,
    IsInHerited bit NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_Policy_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE Attributes (
    AttributeIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AttributeName nvarchar(255) NULL,
    AttributeId int NULL,
    AttributeIdSubstitution nvarchar(255) NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_Attributes_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE Enterprise (
    EnterpriseIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EnterpriseName nvarchar(255) NULL,
    DeviceID nvarchar(255) NULL,
    DatabaseVersion nvarchar(50) NULL,
    SmtpServerAddress nvarchar(255) NULL,
    FromEmailAddress nvarchar(50) NULL,
    Certificate varchar(8000) NULL,
    PRAC varchar(1024) NULL,
    PrLicenseProfile varchar(1024) NULL,
    PrState int NULL,
    EnterpriseGUID uniqueidentifier NOT NULL CONSTRAINT DF_Enterprise_EnterpriseGUID DEFAULT (NEWID()),
    CONSTRAINT UQ_Enterprise_EnterpriseGUID UNIQUE (EnterpriseGUID)
);

CREATE TABLE EnterpriseApplications (
    EnterpriseIndex int NOT NULL,
    ApplicationIndex int NOT NULL,
    Enabled bit NOT NULL,
    TurnedOn bit NOT NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_EnterpriseApplications_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE EnterpriseAdminApps (
    EnterpriseAdminAppsIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AdminAppsIndex int NOT NULL,
    EnterpriseIndex int NOT NULL,
    Enabled bit NOT NULL CONSTRAINT DF_EnterpriseAdminApps_Enabled DEFAULT (0),
    ModTimestamp datetime NOT NULL CONSTRAINT DF_EnterpriseAdminApps_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE EnterprisePolicyConfiguration (
    PolicyIndex int NULL
);

CREATE TABLE EnterpriseReport (
    EnterpriseIndex int NOT NULL,
    ReportIndex int NOT NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_EnterpriseReport_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE AlertRecipients (
    RecipientEmails ntext NULL,
    FromEmailAddress nchar(50) NULL,
    SmtpServerAddress nchar(50) NULL,
    EnterpriseIndex int NOT NULL PRIMARY KEY
);

CREATE TABLE CydaNiaGroup (
    GroupIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EnterpriseIndex int NULL,
    GroupName nvarchar(256) NOT NULL,
    Description nvarchar(255) NULL,
    DEPTH int NULL,
    IsUnicodeSupported bit NULL,
    GroupGUID uniqueidentifier NOT NULL CONSTRAINT DF_CydaNiaGroup_GroupGUID DEFAULT (NEWID()),
    CONSTRAINT UQ_CydaNiaGroup_GroupGUID UNIQUE (GroupGUID)
);

CREATE TABLE GroupApplication (
    GroupIndex int NOT NULL,
    ApplicationIndex int NOT NULL,
    Enabled bit NOT NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_GroupApplication_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE GroupPolicy (
    ValueIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EnterpriseIndex int NULL,
    GroupIndex int NULL,
    PolicyIndex int NOT NULL,
    ArrayIndex int NULL,
    ComplexParentIndex int NULL,
    PolicyValue nvarchar(4000) NULL,
    PolicyValueHmac varbinary(32) NULL,
    PolicyRange nvarchar(4000) NULL,
    PolicyActivated bit NULL CONSTRAINT DF_GroupPolicy_PolicyActivated DEFAULT (1),
    PolicyUserType int NOT NULL CONSTRAINT DF_GroupPolicy_PolicyUserType DEFAULT (0),
    PolicyCopiedFromParent bit NOT NULL CONSTRAINT DF_GroupPolicy_PolicyCopiedFromParent DEFAULT (0),
    PolicyCreatorID nvarchar(255) NULL,
    EnterpriseControlled bit NOT NULL CONSTRAINT DF_GroupPolicy_EnterpriseControlled DEFAULT (0),
    ModTimestamp datetime NOT NULL CONSTRAINT DF_GroupPolicy_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE GroupPolicyFile (
    FileIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ValueIndex int NOT NULL,
    FileName nvarchar(255) NULL,
    Status int NULL,
    FileSize int NULL,
    FileBlock image NULL,
    FileBlockHmac varbinary(32) NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_GroupPolicyFile_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE CydaNiaUser (
    UserIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EnterpriseIndex int NULL,
    UserID nvarchar(255) NULL,
    DomainName nvarchar(255) NOT NULL CONSTRAINT DF_CydaNiaUser_DomainName DEFAULT (''),
    FirstName nvarchar(255) NULL,
    LastName nvarchar(255) NULL,
    UserType int NULL,
    CanOnlyBeInOneGroup bit NULL,
    AdminX9dot9TokenSN nvarchar(255) NULL,
    Freeze bit NULL,
    EmployeeID nvarchar(255) NULL,
    EmailAddress nvarchar(255) NULL,
    UserFileFolderKey varbinary(255) NULL,
    CreateDate datetime NULL CONSTRAINT DF_CydaNiaUser_CreateDate DEFAULT (GETUTCDATE()),
    IsDeleted bit NOT NULL CONSTRAINT DF_CydaNiaUser_IsDeleted DEFAULT (0),
    DirectoryObjectID nvarchar(255) NULL,
    LastLoginDeviceName nvarchar(255) NULL,
    LastLoginTime datetime NULL,
    AllowInstallToEnterprise bit NOT NULL CONSTRAINT DF_CydaNiaUser_AllowInstallToEnterprise DEFAULT (0),
    NetBIOSName varchar(255) NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_CydaNiaUser_ModTimestamp DEFAULT (GETUTCDATE()),
    CONSTRAINT OneUserOneDomain UNIQUE (UserID, DomainName)
);

CREATE TABLE UsersGroups (
    MemberIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UserIndex int NULL,
    GroupIndex int NULL,
    UserType int NULL,
    AllowInstall bit NOT NULL CONSTRAINT DF_UsersGroups_AllowInstall DEFAULT (0),
    ExternallyManaged bit NOT NULL CONSTRAINT DF_UsersGroups_ExternallyManaged DEFAULT (0),
    LastLoginDeviceIndex int NULL,
    LastLoginTime datetime NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_UsersGroups_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE UsersGroupsExternallyDeleted (
    UserIndex int NOT NULL,
    GroupIndex int NOT NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_UsersGroupsExternallyDeleted_ModTimestamp DEFAULT (GETUTCDATE()),
    CONSTRAINT UsersGroupsExternallyDeleted_PK PRIMARY KEY (UserIndex, GroupIndex)
);

CREATE TABLE UserGroupPassword (
    PasswordIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EnterpriseIndex int NOT NULL,
    UserIndex int NOT NULL,
    GroupIndex int NULL,
    HashedPassword nvarchar(255) NULL,
    HashedDomainPassword nvarchar(255) NULL,
    PublicCert nvarchar(4000) NULL,
    EDSecretKey varbinary(1000) NULL,
    SpecialValue varbinary(1000) NULL,
    MustChangePassword bit NOT NULL,
    PasswordType int NOT NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_UserGroupPassword_ModTimestamp DEFAULT (GETUTCDATE()),
    CONSTRAINT uc_UserGroupPassword UNIQUE (EnterpriseIndex, UserIndex, GroupIndex)
);

CREATE TABLE PasswordHistory (
    PasswordIndex int NOT NULL,
    HashedPassword nvarchar(255) NOT NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_PasswordHistory_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE Device (
    DeviceIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EnterpriseIndex int NULL,
    DeviceName nvarchar(255) NULL,
    DeviceID nvarchar(255) NULL,
    DeviceType int NOT NULL CONSTRAINT DF_Device_DeviceType DEFAULT (0),
    DeviceParentId nvarchar(255) NULL,
    CommEncryptionKey varbinary(255) NULL,
    DeviceEncryptionKey varbinary(255) NULL,
    CanOnlyBeInOneGroup bit NULL,
    CollectAttributes bit NULL,
    X9Dot9DESKey varbinary(255) NULL,
    ServerTime nvarchar(50) NULL,
    NotifyViaSMS bit NULL,
    MobileSoftwareInstalled bit NULL,
    ClientCommVersion nvarchar(30) NULL CONSTRAINT DF_Device_ClientCommVersion DEFAULT ('0.0.0.0'),
    ApplicationIndex int NULL,
    DeviceStatus int NOT NULL CONSTRAINT DF_Device_DeviceStatus DEFAULT (0),
    EncryptionStatus int NOT NULL CONSTRAINT DF_Device_EncryptionStatus DEFAULT (0),
    IsDeleted bit NOT NULL CONSTRAINT DF_Device_IsDeleted DEFAULT (0),
    EndpointID nvarchar(128) NULL,
    OfficeScanID nvarchar(128) NULL,
    RecoveryKey varbinary(255) NULL,
    HostVmId nvarchar(255) NULL,
    LastSync datetime NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_Device_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE DeviceAttributes (
    DeviceIndex int NULL,
    AttributeIndex int NULL,
    AttributeValue nvarchar(4000) NULL,
    ApplicationIndex int NULL
);

CREATE TABLE DevicesGroups (
    DeviceIndex int NULL,
    GroupIndex int NULL
);

CREATE TABLE DeviceSnapshot (
    DeviceIndex int NOT NULL,
    EnterpriseIndex int NOT NULL,
    DeviceName nvarchar(255) NULL,
    DeviceID nvarchar(255) NULL,
    DeviceType int NOT NULL CONSTRAINT DF_DeviceSnapshot_DeviceType DEFAULT (0),
    DeviceParentId nvarchar(255) NULL,
    CommEncryptionKey varbinary(255) NULL,
    DeviceEncryptionKey varbinary(255) NULL,
    CanOnlyBeInOneGroup bit NULL,
    CollectAttributes bit NULL,
    X9Dot9DESKey varbinary(255) NULL,
    ServerTime nvarchar(50) NULL,
    NotifyViaSMS bit NULL,
    MobileSoftwareInstalled bit NULL,
    ClientCommVersion nvarchar(30) NULL CONSTRAINT DF_DeviceSnapshot_ClientCommVersion DEFAULT ('0.0.0.0'),
    ApplicationIndex int NULL,
    DeviceStatus int NOT NULL CONSTRAINT DF_DeviceSnapshot_DeviceStatus DEFAULT (0),
    EncryptionStatus int NOT NULL CONSTRAINT DF_DeviceSnapshot_EncryptionStatus DEFAULT (0),
    EndpointID nvarchar(128) NULL,
    OfficeScanID nvarchar(128) NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_DeviceSnapshot_ModTimestamp DEFAULT (GETUTCDATE()),
    LastSync datetime NULL
);

CREATE TABLE Disk (
    DiskIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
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
    EncryptionType int NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_Disk_ModTimestamp DEFAULT (GETUTCDATE()),
    CONSTRAINT UniqueDiskId UNIQUE (DiskID)
);

CREATE TABLE EndpointDiff (
    DiffIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EnterpriseIndex int NOT NULL,
    EndpointID nvarchar(128) NULL,
    Action int NOT NULL,
    BlobEntityType int NOT NULL
);

CREATE TABLE TmcmClients (
    TmcmIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TmcmId nvarchar(50) NOT NULL,
    LastSyncTime datetime NULL
);

CREATE TABLE LogAlert (
    LogAlertIndex int IDENTITY(0,1) NOT NULL PRIMARY KEY,
    Name nchar(50) NOT NULL,
    EnterpriseIndex int NOT NULL,
    GroupIndex int NULL,
    AlertWindowMinutes int NOT NULL,
    EventThresholdCount int NOT NULL,
    RecipientEmails ntext NOT NULL,
    MessageIDs ntext NOT NULL CONSTRAINT DF_LogAlert_MessageIDs DEFAULT (''),
    SeverityIDs ntext NOT NULL CONSTRAINT DF_LogAlert_SeverityIDs DEFAULT (''),
    LastAuditLogIndex int NOT NULL,
    InProgressLock bit NOT NULL CONSTRAINT DF_LogAlert_InProgressLock DEFAULT (0)
);

CREATE TABLE PDAType (
    PDATYPEINDEX int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PDAType varchar(255) NOT NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_PDAType_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE PDADevice (
    PDADEVICEINDEX int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PDATYPEINDEX int NOT NULL,
    PDADeviceName varchar(255) NOT NULL,
    HeaderTag varchar(255) NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_PDADevice_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE PDASoftware (
    PDASOFTWAREINDEX int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ApplicationIndex int NOT NULL,
    PDATYPEINDEX int NOT NULL,
    FileName varchar(255) NOT NULL,
    MAVersion varchar(50) NULL,
    FileSize int NULL,
    FileBlock image NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_PDASoftware_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE PolicyServerAdminApps (
    AdminAppsIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ApplicationName nvarchar(255) NOT NULL,
    MainAssembly nvarchar(255) NULL,
    Version nvarchar(50) NULL,
    FileSize int NULL,
    FileBlock image NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_PolicyServerAdminApps_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE PolicyServerSettings (
    PolicyServerIndex int NOT NULL PRIMARY KEY,
    ParameterName nvarchar(255) NOT NULL,
    ParameterDescription nvarchar(1024) NULL,
    ParameterType nvarchar(50) NULL,
    ParameterRange nvarchar(255) NULL,
    ParameterValue nvarchar(4000) NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_PolicyServerSettings_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE ServicePack (
    ApplicationIndex int NULL,
    Status int NOT NULL
);

CREATE TABLE Reports (
    ReportIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ReportName nvarchar(255) NULL,
    ReportDescription nvarchar(1024) NULL,
    ReportRDLC image NULL,
    ReportQuery nvarchar(4000) NULL,
    ReportTag int NOT NULL CONSTRAINT DF_Reports_ReportTag DEFAULT (0),
    ReportVersion int NOT NULL CONSTRAINT DF_Reports_ReportVersion DEFAULT (0),
    ReportCategory int NOT NULL CONSTRAINT DF_Reports_ReportCategory DEFAULT (1),
    Active bit NOT NULL CONSTRAINT DF_Reports_Active DEFAULT (1),
    TargetDatabase int NULL
);

CREATE TABLE ScheduledReports (
    ScheduledIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IntervalType int NULL,
    RecipientEmails ntext NULL
);

CREATE TABLE SubmittedReports (
    SubmittedReportIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EnterpriseIndex int NULL,
    ReportIndex int NULL,
    ScheduledIndex int NULL,
    Status int NULL,
    ErrorStatus nvarchar(1024) NULL,
    SubmittedTimestamp datetime NULL,
    StartedTimestamp datetime NULL,
    FinishedTimestamp datetime NULL,
    ReportDataSet varbinary(max) NULL
);

CREATE TABLE KeyPerformanceIndicator (
    KPIIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    KPITag int NOT NULL,
    Active bit NOT NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_KeyPerformanceIndicator_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE KPISchedule (
    ScheduledIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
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
    ModTimestamp datetime NOT NULL CONSTRAINT DF_KPISchedule_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE SubmittedKeyPerformanceIndicator (
    SubmittedKPIIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EnterpriseIndex int NOT NULL,
    WidgetId int NOT NULL,
    KPITag int NOT NULL,
    KPIParameters nvarchar(255) NOT NULL,
    ShowSignal bit NOT NULL,
    WarningThreshold int NULL,
    CritialThreshold int NULL,
    SubmittedTimestamp datetime NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_SubmittedKeyPerformanceIndicator_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE KeyPerformanceIndicatorResult (
    KPIResultIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SubmittedKPIIndex int NOT NULL,
    Status int NOT NULL,
    ErrorCode int NOT NULL,
    LastMeasure int NULL,
    Measure int NULL,
    StartGenerateTimestamp datetime NULL,
    FinishGenerateTimestamp datetime NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_KeyPerformanceIndicatorResult_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE KPIDetailDeviceNotSyncWithPS (
    DetailIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SubmittedKPIIndex int NOT NULL,
    DeviceName nvarchar(255) NOT NULL,
    DeviceID nvarchar(255) NOT NULL,
    IPAddress nvarchar(50) NOT NULL,
    ApplicationIndex int NOT NULL,
    GroupName nvarchar(50) NOT NULL,
    LastSyncTime datetime NULL
);

CREATE TABLE KPIDetailFDENotEncrypted (
    DetailIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SubmittedKPIIndex int NOT NULL,
    DeviceName nvarchar(255) NOT NULL,
    DeviceID nvarchar(255) NOT NULL,
    IPAddress nvarchar(50) NOT NULL,
    ApplicationIndex int NOT NULL,
    GroupName nvarchar(50) NOT NULL,
    EncryptionStatus int NOT NULL
);

CREATE TABLE KPIDetailDeviceConsecutiveUnsuccessfulLogon (
    DetailIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SubmittedKPIIndex int NOT NULL,
    DeviceName nvarchar(255) NOT NULL,
    DeviceID nvarchar(255) NOT NULL,
    IPAddress nvarchar(50) NOT NULL,
    ApplicationIndex int NOT NULL,
    GroupName nvarchar(50) NOT NULL,
    LastAttemptTimestamp datetime NULL,
    UserID nvarchar(255) NOT NULL,
    UserType int NOT NULL,
    AuthType int NOT NULL
);

CREATE TABLE KPIDetailUserConsecutiveUnsuccessfulLogon (
    DetailIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SubmittedKPIIndex int NOT NULL,
    UserID nvarchar(255) NOT NULL,
    UserType int NOT NULL,
    AuthType int NOT NULL,
    LastAttemptTimestamp datetime NULL,
    DeviceName nvarchar(255) NOT NULL,
    DeviceID nvarchar(255) NOT NULL
);

CREATE TABLE KPIDetailDeviceWithOutdatedPolicy (
    DetailIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SubmittedKPIIndex int NOT NULL,
    DeviceName nvarchar(255) NOT NULL,
    DeviceID nvarchar(255) NOT NULL,
    IPAddress nvarchar(50) NOT NULL,
    ApplicationIndex int NOT NULL,
    GroupName nvarchar(50) NOT NULL,
    PolicyDeployedOn datetime NULL,
    LastSyncTime datetime NULL
);

CREATE TABLE KPIDetailLockedDevices (
    DetailIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SubmittedKPIIndex int NOT NULL,
    DeviceName nvarchar(255) NOT NULL,
    DeviceID nvarchar(255) NOT NULL,
    IPAddress nvarchar(50) NOT NULL,
    ApplicationIndex int NOT NULL,
    GroupName nvarchar(50) NOT NULL,
    EventDateTime datetime NULL,
    MessageID nvarchar(10) NOT NULL
);

CREATE TABLE KPIDetailDevicesWithoutAnyPolicies (
    DetailIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SubmittedKPIIndex int NOT NULL,
    DeviceName nvarchar(255) NOT NULL,
    DeviceID nvarchar(255) NOT NULL,
    IPAddress nvarchar(50) NOT NULL,
    ApplicationIndex int NOT NULL,
    LastSyncTime datetime NULL
);

CREATE TABLE KPIPurge (
    PurgeIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EnterpriseIndex int NOT NULL,
    WidgetId int NOT NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_KPIPurge_ModTimestamp DEFAULT (GETUTCDATE())
);
