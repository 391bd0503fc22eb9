-- CydaNiaLog (log database), fresh install at version 6.0.0.3000.
-- One batch, run with the new database as the current database. Tables only, no rows:
-- the setup program writes the DatabaseVersion row and the message, category and severity records itself.

CREATE TABLE DatabaseVersion (
    DatabaseVersion nvarchar(50) NOT NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_DatabaseVersion_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE CategoryRecord (
    CategoryID nvarchar(10) NOT NULL,
    DisplayText nvarchar(1024) NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_CategoryRecord_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE MessageRecord (
    MessageID nvarchar(10) NOT NULL,
    DisplayText nvarchar(1024) NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_MessageRecord_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE SeverityRecord (
    SeverityID nvarchar(10) NOT NULL,
    DisplayText nvarchar(1024) NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_SeverityRecord_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE AuditLog (
    AuditLogIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ServerDeviceID nvarchar(255) NULL,
    ServerName nvarchar(255) NULL,
    ServerAddress nvarchar(50) NULL,
    ApplicationName nvarchar(255) NULL,
    ApplicationIndex int NULL,
    PrimaryEnterpriseIndex int NULL,
    EnterpriseName nvarchar(255) NULL,
    PrimaryGroupIndex int NULL,
    GroupName nvarchar(256) NULL,
    PrimaryUserIndex int NULL,
    UserID nvarchar(255) NULL,
    UserDisplayName nvarchar(512) NULL,
    UserType int NULL,
    PrimaryDeviceIndex int NULL,
    DeviceID nvarchar(255) NULL,
    DeviceName nvarchar(255) NULL,
    DeviceTypeDisplay nvarchar(50) NULL,
    DeviceTypeEnum int NULL,
    AdminPrimaryUserIndex int NULL,
    AdminUserID nvarchar(255) NULL,
    MessageID nvarchar(10) NULL,
    CategoryID nvarchar(10) NULL,
    SeverityID nvarchar(10) NULL,
    EventDateTime datetime NULL,
    ConnectionAddress nvarchar(50) NULL,
    AdditionalDataDisplay nvarchar(2048) NOT NULL,
    AdditionalDataID int NULL,
    AdditionalDataSubstitution nvarchar(4000) NULL,
    IntegrityHmac varbinary(32) NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_AuditLog_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE UserRecord (
    PrimaryEnterpriseIndex int NULL,
    PrimaryUserIndex int NULL,
    UserID nvarchar(255) NULL,
    DisplayName nvarchar(512) NULL,
    UserType int NULL,
    ActiveFlag int NULL,
    MigratedLogUserIndex int NULL,
    MigratedLogEnterpriseIndex int NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_UserRecord_ModTimestamp DEFAULT (GETUTCDATE())
);

CREATE TABLE RepairedRecord (
    LogIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DeviceID nvarchar(255) NULL,
    DiskID nvarchar(255) NULL,
    Result nvarchar(1024) NOT NULL,
    RepairedTime datetime NULL,
    ModTimestamp datetime NOT NULL CONSTRAINT DF_RepairedRecord_ModTimestamp DEFAULT (GETUTCDATE())
);
