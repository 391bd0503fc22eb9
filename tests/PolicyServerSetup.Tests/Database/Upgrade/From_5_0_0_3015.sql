-- CydaNiaDB and CydaNiaLog at 5.0.0.3015, holding what the steps to 6.0.0.3000 read and change: enterprise 1 (its certificate installed, its
-- DeviceID keys the policy HMACs) and its group 7, users, a device, applications with their views, the parent policies
-- that new policies hang under, policies 265 and 295-301 whose ranges and values the steps rewrite, the log tables.
CREATE TABLE DatabaseVersion (DatabaseVersion nvarchar(50) NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO DatabaseVersion VALUES ('5.0.0.3015', '2019-06-01');
CREATE TABLE Enterprise (EnterpriseIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseName nvarchar(255) NULL, DeviceID nvarchar(255) NULL, Certificate varchar(8000) NULL);
INSERT INTO Enterprise (EnterpriseName, DeviceID, Certificate) VALUES ('Default', 'A3C5E9F1-0000-4000-8000-000000000001', 'installed');
CREATE TABLE CydaNiaGroup (GroupIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseIndex int NOT NULL, GroupName nvarchar(256) NOT NULL);
SET IDENTITY_INSERT CydaNiaGroup ON;
INSERT INTO CydaNiaGroup (GroupIndex, EnterpriseIndex, GroupName) VALUES (7, 1, 'Laptops');
SET IDENTITY_INSERT CydaNiaGroup OFF;
CREATE TABLE CydaNiaUser (UserIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseIndex int NOT NULL, UserID nvarchar(255) NOT NULL, UserType int NOT NULL);
INSERT INTO CydaNiaUser (EnterpriseIndex, UserID, UserType) VALUES (1, 'admin', 1), (1, 'jdoe', 3);
CREATE TABLE Device (DeviceIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseIndex int NOT NULL, DeviceName nvarchar(255) NULL, DeviceID nvarchar(255) NULL);
INSERT INTO Device (EnterpriseIndex, DeviceName, DeviceID) VALUES (1, 'LAPTOP-01', 'D0000000-0000-4000-8000-000000000001');
CREATE TABLE Application (ApplicationIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, ApplicationName nvarchar(255) NOT NULL, ApplicationType int NULL,
    Description nvarchar(255) NULL, Enabled bit NOT NULL DEFAULT 1, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
SET IDENTITY_INSERT Application ON;
INSERT INTO Application (ApplicationIndex, ApplicationName, ApplicationType, Description) VALUES
    (1, 'Full Disk Encryption', 1, 'Full Disk Encryption'), (7, 'FileArmor', 1, 'FileArmor'), (22, 'Finder', 1, 'Finder');
SET IDENTITY_INSERT Application OFF;
CREATE TABLE EnterpriseApplications (EnterpriseIndex int NOT NULL, ApplicationIndex int NOT NULL, Enabled bit NOT NULL, TurnedOn bit NOT NULL,
    ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO EnterpriseApplications (EnterpriseIndex, ApplicationIndex, Enabled, TurnedOn) VALUES (1, 1, 0, 0), (1, 7, 0, 0), (1, 22, 1, 0);
CREATE TABLE GroupApplication (GroupIndex int NOT NULL, ApplicationIndex int NOT NULL, Enabled bit NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO GroupApplication (GroupIndex, ApplicationIndex, Enabled) VALUES (7, 1, 0), (7, 22, 1);
GO
CREATE VIEW EnterpriseApplicationsView AS SELECT EA.EnterpriseIndex, A.ApplicationIndex, A.ApplicationName, A.Description, EA.Enabled
    FROM EnterpriseApplications AS EA INNER JOIN Application AS A ON EA.ApplicationIndex = A.ApplicationIndex;
GO
CREATE VIEW GroupEnterpriseApplicationsView AS SELECT G.ApplicationIndex, A.ApplicationName, A.ApplicationType, A.Description, G.Enabled,
    EA.EnterpriseIndex, G.GroupIndex, EA.TurnedOn
    FROM GroupApplication AS G INNER JOIN EnterpriseApplications AS EA ON G.ApplicationIndex = EA.ApplicationIndex
    INNER JOIN Application AS A ON G.ApplicationIndex = A.ApplicationIndex;
GO
CREATE TABLE Policy (PolicyIndex int IDENTITY(1,1) NOT NULL, ApplicationIndex int NOT NULL, PolicyName nvarchar(1024) NOT NULL, LegacyPolicyName nvarchar(1024) NULL,
    PolicyDataType int NOT NULL, PolicyRange nvarchar(4000) NULL, PolicyDefaultValue nvarchar(4000) NULL, PolicyEnforcer int NULL,
    PolicyParentId int NULL, PolicyMultipleValue bit NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
SET IDENTITY_INSERT Policy ON;
INSERT INTO Policy (PolicyIndex, ApplicationIndex, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyParentId, PolicyMultipleValue) VALUES
    (43, 22, 'EncryptDevice', 48, '', 'True', NULL, 0),
    (265, 15, 'ACTIVE_DIRECTORY_GROUP', 23, '512', '', NULL, 0),
    (267, 23, 'POLICIES', 49, '', 'True', NULL, 0),
    (275, 22, 'LoginUserBackgroundColor', 49, '', 'True', NULL, 0),
    (288, 22, 'Network', 49, '', 'True', NULL, 0),
    (295, 1, 'AUTHETICATION_FACTORS_ALLOWED_FOR_PREBOOT', 1, 'old preboot range', '', NULL, 1),
    (296, 1, 'AUTHENTICATION_FACTORS_ALLOWED', 1, 'old range', '', NULL, 1),
    (297, 1, 'IS_PASS_THROUGH_AUTH_ALLOWED', 1, '', 'True', NULL, 0),
    (298, 1, 'NTP_SERVERS_1', 1, '', '', NULL, 0),
    (299, 1, 'NTP_SERVERS_2', 1, '', '', NULL, 0),
    (300, 1, 'MIN_TIME_ACCURACY_IN_SECONDS', 1, '', '60', NULL, 0),
    (301, 1, 'SELECTED_TPM_VERSION_FOR_MICROSOFT_BITLOCKER', 1, '', '0', NULL, 0);
SET IDENTITY_INSERT Policy OFF;
CREATE TABLE GroupPolicy (ValueIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseIndex int NULL, GroupIndex int NULL, PolicyIndex int NOT NULL,
    ArrayIndex int NOT NULL DEFAULT 1, ComplexParentIndex int NULL, PolicyValue nvarchar(4000) NULL, PolicyRange nvarchar(4000) NULL,
    PolicyActivated bit NOT NULL DEFAULT 1, PolicyUserType int NOT NULL DEFAULT 0, PolicyCopiedFromParent bit NOT NULL DEFAULT 0,
    PolicyCreatorID nvarchar(255) NULL, PolicyValueHmac varbinary(32) NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO GroupPolicy (EnterpriseIndex, GroupIndex, PolicyIndex, PolicyValue, PolicyRange, PolicyValueHmac) VALUES
    (1, NULL, 43, 'True', '', 0x01),
    (1, 7, 43, 'True', '', 0x01),
    (1, NULL, 265, '', '256', 0x01),
    (1, 7, 265, '', '256', 0x01),
    (1, NULL, 267, 'True', '', 0x01),
    (1, 7, 267, 'True', '', 0x01),
    (1, NULL, 275, 'True', '', 0x01),
    (1, 7, 275, 'True', '', 0x01),
    (1, NULL, 295, 'value', 'old preboot range', 0x01),
    (1, NULL, 296, 'value', 'old range', 0x01),
    (1, NULL, 297, 'True', '', 0x01),
    (1, NULL, 298, 'pool.ntp.org', '', 0x01),
    (1, 7, 299, 'time.example', '', 0x01);
CREATE TABLE Reports (ReportIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, ReportName nvarchar(255) NULL, ReportTag int NOT NULL DEFAULT 0,
    ReportVersion int NOT NULL DEFAULT 0, ReportCategory int NOT NULL DEFAULT 1, Active bit NOT NULL DEFAULT 1);
INSERT INTO Reports (ReportName, ReportTag) VALUES ('Users Added Report', 20);
CREATE TABLE EnterpriseReport (EnterpriseIndex int NOT NULL, ReportIndex int NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
-- CydaNiaLog
CREATE TABLE DatabaseVersion (DatabaseVersion nvarchar(50) NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO DatabaseVersion VALUES ('5.0.0.3015', '2019-06-01');
CREATE TABLE MessageRecord (MessageID nvarchar(10) NOT NULL, DisplayText nvarchar(1024) NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
CREATE TABLE AuditLog (AuditLogIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, AdditionalDataDisplay nvarchar(1024) NULL);
