-- CydaNiaDB and CydaNiaLog at 3.1.3.12906, holding what the steps to 6.0.0.3000 read and change: enterprise 1 (its
-- DeviceID keys the policy HMACs) and group 7, enterprise 2 with its own application settings, users with their passwords, a device and its attributes, applications
-- and their views, the locking, FE, AD and later policies with the values the steps move, rewrite or delete, log tables.
CREATE TABLE DatabaseVersion (DatabaseVersion nvarchar(50) NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO DatabaseVersion VALUES ('3.1.3.12906', '2015-03-01');
CREATE TABLE Enterprise (EnterpriseIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseName nvarchar(255) NULL, DeviceID nvarchar(255) NULL);
INSERT INTO Enterprise (EnterpriseName, DeviceID) VALUES ('Default', 'A3C5E9F1-0000-4000-8000-000000000001'), ('Branch', 'A3C5E9F1-0000-4000-8000-000000000002');
CREATE TABLE CydaNiaGroup (GroupIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseIndex int NOT NULL, GroupName nvarchar(255) NOT NULL);
SET IDENTITY_INSERT CydaNiaGroup ON;
INSERT INTO CydaNiaGroup (GroupIndex, EnterpriseIndex, GroupName) VALUES (7, 1, 'Laptops');
SET IDENTITY_INSERT CydaNiaGroup OFF;
CREATE TABLE CydaNiaUser (UserIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseIndex int NOT NULL, UserID nvarchar(255) NOT NULL, UserType int NOT NULL);
INSERT INTO CydaNiaUser (EnterpriseIndex, UserID, UserType) VALUES (1, 'admin', 1), (1, 'helpdesk', 2), (1, 'jdoe', 3);
CREATE TABLE UsersGroups (UserIndex int NOT NULL, GroupIndex int NOT NULL);
INSERT INTO UsersGroups (UserIndex, GroupIndex) VALUES (3, 7);
CREATE TABLE UserGroupPassword (PasswordIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseIndex int NOT NULL, UserIndex int NOT NULL, GroupIndex int NULL,
    HashedPassword nvarchar(255) NULL, HashedDomainPassword nvarchar(255) NULL, PasswordType int NOT NULL);
INSERT INTO UserGroupPassword (EnterpriseIndex, UserIndex, GroupIndex, HashedPassword, HashedDomainPassword, PasswordType) VALUES
    (1, 3, 7, 'hash-jdoe', NULL, 1), (1, 3, 7, NULL, NULL, 1), (1, 1, NULL, 'hash-admin', NULL, 1);
CREATE TABLE Device (DeviceIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseIndex int NOT NULL, DeviceName nvarchar(255) NULL, DeviceID nvarchar(255) NULL);
INSERT INTO Device (EnterpriseIndex, DeviceName, DeviceID) VALUES (1, 'LAPTOP-01', 'D0000000-0000-4000-8000-000000000001');
CREATE TABLE Attributes (AttributeIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, AttributeName nvarchar(255) NOT NULL);
INSERT INTO Attributes (AttributeName) VALUES ('FileArmor Version'), ('Operating System');
CREATE TABLE DeviceAttributes (DeviceIndex int NOT NULL, AttributeIndex int NOT NULL, AttributeValue nvarchar(255) NULL);
INSERT INTO DeviceAttributes (DeviceIndex, AttributeIndex, AttributeValue) VALUES (1, 1, '3.1.3'), (1, 2, 'Windows 7');
CREATE TABLE Application (ApplicationIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, ApplicationName nvarchar(255) NOT NULL, ApplicationType int NULL,
    Description nvarchar(255) NULL, Enabled bit NOT NULL DEFAULT 1, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
SET IDENTITY_INSERT Application ON;
INSERT INTO Application (ApplicationIndex, ApplicationName, ApplicationType, Description) VALUES
    (1, 'Full Disk Encryption', 1, 'FDE'), (4, 'RemovableMedia', 1, 'RM'), (5, 'TransparentMode', 1, 'TM'), (7, 'FileArmor', 1, 'FA'),
    (8, 'PolicyServer', 2, 'PS'), (10, 'VirusDefense', 1, 'AV');
SET IDENTITY_INSERT Application OFF;
CREATE TABLE EnterpriseApplications (EnterpriseIndex int NOT NULL, ApplicationIndex int NOT NULL, Enabled bit NOT NULL, TurnedOn bit NOT NULL,
    ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO EnterpriseApplications (EnterpriseIndex, ApplicationIndex, Enabled, TurnedOn) VALUES (1, 1, 1, 0), (1, 7, 0, 0), (2, 1, 1, 1);
CREATE TABLE GroupApplication (GroupIndex int NOT NULL, ApplicationIndex int NOT NULL, Enabled bit NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO GroupApplication (GroupIndex, ApplicationIndex, Enabled) VALUES (7, 1, 1), (7, 7, 0);
GO
CREATE VIEW EnterpriseApplicationsView AS SELECT EA.EnterpriseIndex, A.ApplicationIndex, A.ApplicationName, A.Description, EA.Enabled
    FROM EnterpriseApplications AS EA INNER JOIN Application AS A ON EA.ApplicationIndex = A.ApplicationIndex;
GO
CREATE VIEW GroupEnterpriseApplicationsView AS SELECT G.ApplicationIndex, A.ApplicationName, G.Enabled, EA.EnterpriseIndex, G.GroupIndex
    FROM GroupApplication AS G INNER JOIN EnterpriseApplications AS EA ON G.ApplicationIndex = EA.ApplicationIndex
    INNER JOIN Application AS A ON G.ApplicationIndex = A.ApplicationIndex;
GO
CREATE TABLE Policy (PolicyIndex int IDENTITY(1,1) NOT NULL, ApplicationIndex int NOT NULL, PolicyName nvarchar(1024) NOT NULL, LegacyPolicyName nvarchar(1024) NULL,
    PolicyDataType int NOT NULL, PolicyRange nvarchar(4000) NULL, PolicyDefaultValue nvarchar(4000) NULL, PolicyEnforcer int NULL,
    PolicyParentId int NULL, PolicyMultipleValue bit NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
SET IDENTITY_INSERT Policy ON;
INSERT INTO Policy (PolicyIndex, ApplicationIndex, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyParentId, PolicyMultipleValue) VALUES
    (5002, 4, 'RemovableMediaEnabled', 18, '', 'No', NULL, 0),
    (1443, 8, 'LogAlerts', 18, '', 'No', NULL, 0),
    (218, 1, 'PasswordDurationInDays', 46, '', '30', NULL, 0),
    (229, 1, 'FDESystemOverrideGINCredentialMessage', 18, '', 'True', NULL, 0),
    (233, 1, 'MBRProtection', 18, '', 'True', NULL, 0),
    (248, 1, 'LockingBootWindowOptions', 39, '', '', NULL, 0),
    (249, 1, 'LockingAuthenticationOptions', 39, '', '', 248, 0),
    (251, 1, 'LockingOptionsMessagesLocation', 23, '', '', 248, 0),
    (252, 1, 'LockingOptionsMessagesLocationExceptions', 23, '', '', 251, 0),
    (90600, 1, 'BootWindowTimeout', 46, '', '30', 248, 0),
    (250, 1, 'LockingInstallationOptions', 39, '', '', 229, 0),
    (90601, 1, 'InstallationMessage', 23, '', '', 229, 0),
    (253, 7, 'FileGuard', 39, '', '', NULL, 0),
    (254, 7, 'InfoDriveStorage', 23, '', '', NULL, 0),
    (255, 7, 'FETreatmentNonExisting', 43, 'old FE range', '', NULL, 1),
    (4302, 15, 'LicenseCodes', 23, '', 'old license codes', NULL, 1),
    (256, 15, 'ACTIVE_DIRECTORY', 39, '', '', NULL, 0),
    (257, 15, 'ACTIVE_DIRECTORY1', 39, '', '', 256, 0),
    (258, 15, 'ACTIVE_DIRECTORY_OU', 23, '', '', 257, 0),
    (262, 15, 'ACTIVE_DIRECTORY_DOMAIN', 23, '', '', 257, 0),
    (265, 15, 'ACTIVE_DIRECTORY_GROUP', 23, '256', '', NULL, 0),
    (266, 15, 'PASSWORD_ALLOW_OFFLINE_PW_CHANGE', 18, '', 'True', NULL, 0),
    (43, 22, 'EncryptDevice', 48, '', 'True', NULL, 0),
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
SET IDENTITY_INSERT GroupPolicy ON;
INSERT INTO GroupPolicy (ValueIndex, EnterpriseIndex, GroupIndex, PolicyIndex, ComplexParentIndex, PolicyValue, PolicyRange, PolicyValueHmac) VALUES
    (1, 1, NULL, 5002, NULL, 'Yes', '', 0x01),
    (2, 1, NULL, 1443, NULL, 'Yes', '', 0x01),
    (3, 1, NULL, 218, NULL, '30', '', 0x01),
    (4, 1, NULL, 233, NULL, 'True', '', 0x01),
    (10, 1, NULL, 248, NULL, '', '', 0x01),
    (11, 1, NULL, 249, 10, '', '', 0x01),
    (12, 1, NULL, 251, 10, 'C:\Messages', '', 0x01),
    (13, 1, NULL, 252, 12, 'none', '', 0x01),
    (14, 1, NULL, 90600, 10, '30', '', 0x01),
    (15, 1, NULL, 229, NULL, 'True', '', 0x01),
    (16, 1, NULL, 250, 15, '', '', 0x01),
    (17, 1, NULL, 90601, 15, 'Installing', '', 0x01),
    (18, 1, NULL, 253, NULL, '', '', 0x01),
    (19, 1, NULL, 254, NULL, 'D:\', '', 0x01),
    (20, 1, NULL, 255, NULL, '<?xml version="1.0" encoding="utf-16"?>
<ArrayOfPolicyValueEnum xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
  <PolicyValueEnum>FELegalDefaultNonExistingUser</PolicyValueEnum>
  <PolicyValueEnum>CanadaBCBPSSettingV1_1Selection</PolicyValueEnum>
</ArrayOfPolicyValueEnum>', 'old FE range', 0x01),
    (21, 1, 7, 255, NULL, '<?xml version="1.0" encoding="utf-16"?>
<ArrayOfPolicyValueEnum xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
  <PolicyValueEnum>CanadaBCBPSSettingV1_1Selection</PolicyValueEnum>
</ArrayOfPolicyValueEnum>', 'old FE range', 0x01),
    (30, 1, NULL, 256, NULL, '', '', 0x01),
    (31, 1, NULL, 257, NULL, 'True', '', 0x01),
    (32, 1, NULL, 258, 31, 'OU=Laptops', '', 0x01),
    (33, 1, NULL, 262, 31, 'CN=Users,DC=example,DC=com', '', 0x01),
    (34, 1, NULL, 265, NULL, '', '256', 0x01),
    (35, 1, NULL, 266, NULL, 'True', '', 0x01),
    (40, 1, 7, 256, NULL, '', '', 0x01),
    (41, 1, 7, 257, NULL, 'False', '', 0x01),
    (42, 1, 7, 262, 41, '', '', 0x01),
    (43, 1, 7, 266, NULL, 'True', '', 0x01),
    (50, 1, NULL, 43, NULL, 'True', '', 0x01),
    (51, 1, NULL, 267, NULL, 'True', '', 0x01),
    (52, 1, NULL, 275, NULL, 'True', '', 0x01),
    (53, 1, 7, 267, NULL, 'True', '', 0x01),
    (54, 1, 7, 43, NULL, 'True', '', 0x01),
    (55, 1, 7, 275, NULL, 'True', '', 0x01),
    (60, 1, NULL, 295, NULL, 'value', 'old preboot range', 0x01),
    (61, 1, NULL, 296, NULL, 'value', 'old range', 0x01),
    (62, 1, NULL, 297, NULL, 'True', '', 0x01),
    (63, 1, NULL, 298, NULL, 'pool.ntp.org', '', 0x01),
    (64, 1, 7, 299, NULL, 'time.example', '', 0x01);
SET IDENTITY_INSERT GroupPolicy OFF;
CREATE TABLE PolicyServerSettings (PolicyServerIndex int NOT NULL PRIMARY KEY, ParameterName nvarchar(255) NOT NULL, ParameterDescription nvarchar(1024) NULL,
    ParameterType nvarchar(50) NULL, ParameterRange nvarchar(255) NULL, ParameterValue nvarchar(1024) NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
CREATE TABLE Reports (ReportIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, ReportName nvarchar(255) NULL, ReportTag int NOT NULL DEFAULT 0,
    ReportVersion int NOT NULL DEFAULT 0, ReportCategory int NOT NULL DEFAULT 1, Active bit NOT NULL DEFAULT 1);
INSERT INTO Reports (ReportName, ReportTag) VALUES ('Users Added Report', 20);
CREATE TABLE EnterpriseReport (EnterpriseIndex int NOT NULL, ReportIndex int NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
-- CydaNiaLog
CREATE TABLE DatabaseVersion (DatabaseVersion nvarchar(50) NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO DatabaseVersion VALUES ('3.1.3.12906', '2015-03-01');
CREATE TABLE MessageRecord (MessageID nvarchar(10) NOT NULL, DisplayText nvarchar(1024) NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
CREATE TABLE AuditLog (AuditLogIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, AdditionalDataDisplay nvarchar(1024) NULL);
CREATE TABLE UserRecord (UserRecordIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, UserID nvarchar(255) NOT NULL);
ALTER TABLE UserRecord ADD CONSTRAINT UQ_UserRecord UNIQUE (UserID);
