-- CydaNiaDB and CydaNiaLog at 6.0.0.1078, holding what the steps to 6.0.0.3000 read and change:
-- the policies whose ranges, defaults and values they rewrite (295-301), enterprise 1 (its DeviceID keys the
-- policy HMACs), the report tables the upgrade fills, and the log lookup and audit tables.
CREATE TABLE DatabaseVersion (DatabaseVersion nvarchar(50) NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO DatabaseVersion VALUES ('5.0.0.6001', '2021-03-01');
INSERT INTO DatabaseVersion VALUES ('6.0.0.1078', '2022-05-01');
CREATE TABLE Enterprise (EnterpriseIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseName nvarchar(255) NULL, DeviceID nvarchar(255) NULL);
INSERT INTO Enterprise (EnterpriseName, DeviceID) VALUES ('Default', 'A3C5E9F1-0000-4000-8000-000000000001');
CREATE TABLE Policy (PolicyIndex int IDENTITY(1,1) NOT NULL, ApplicationIndex int NOT NULL, PolicyName nvarchar(1024) NOT NULL,
    PolicyDataType int NOT NULL, PolicyRange nvarchar(4000) NULL, PolicyDefaultValue nvarchar(4000) NULL, PolicyEnforcer int NULL,
    PolicyParentId int NULL, PolicyMultipleValue bit NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
SET IDENTITY_INSERT Policy ON;
INSERT INTO Policy (PolicyIndex, ApplicationIndex, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyMultipleValue) VALUES
    (295, 1, 'AUTHETICATION_FACTORS_ALLOWED_FOR_PREBOOT', 1, 'old preboot range', '', 1),
    (296, 1, 'AUTHENTICATION_FACTORS_ALLOWED', 1, 'old range', '', 1),
    (297, 1, 'IS_PASS_THROUGH_AUTH_ALLOWED', 1, '', 'True', 0),
    (298, 1, 'NTP_SERVERS_1', 1, '', '', 0),
    (299, 1, 'NTP_SERVERS_2', 1, '', '', 0),
    (300, 1, 'MIN_TIME_ACCURACY_IN_SECONDS', 1, '', '60', 0),
    (301, 1, 'SELECTED_TPM_VERSION_FOR_MICROSOFT_BITLOCKER', 1, '', '0', 0);
SET IDENTITY_INSERT Policy OFF;
CREATE TABLE GroupPolicy (ValueIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseIndex int NULL, GroupIndex int NULL,
    PolicyIndex int NOT NULL, ComplexParentIndex int NULL, PolicyValue nvarchar(4000) NULL, PolicyValueHmac varbinary(32) NULL,
    PolicyRange nvarchar(4000) NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO GroupPolicy (EnterpriseIndex, GroupIndex, PolicyIndex, PolicyValue, PolicyRange) VALUES
    (1, NULL, 296, 'value', 'old range'),
    (1, NULL, 297, 'True', ''),
    (1, NULL, 298, 'pool.ntp.org', ''),
    (1, 7, 299, 'time.example', '');
CREATE TABLE Reports (ReportIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, ReportName nvarchar(255) NULL, ReportTag int NOT NULL DEFAULT 0,
    ReportVersion int NOT NULL DEFAULT 0, ReportCategory int NOT NULL DEFAULT 1, Active bit NOT NULL DEFAULT 1);
INSERT INTO Reports (ReportName, ReportTag) VALUES ('Users Added Report', 20);
CREATE TABLE EnterpriseReport (EnterpriseIndex int NOT NULL, ReportIndex int NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
-- CydaNiaLog
CREATE TABLE DatabaseVersion (DatabaseVersion nvarchar(50) NOT NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
INSERT INTO DatabaseVersion VALUES ('6.0.0.1078', '2022-05-01');
CREATE TABLE MessageRecord (MessageID nvarchar(10) NOT NULL, DisplayText nvarchar(1024) NULL, ModTimestamp datetime NOT NULL DEFAULT (GETUTCDATE()));
CREATE TABLE AuditLog (AuditLogIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, AdditionalDataDisplay nvarchar(1024) NULL);
