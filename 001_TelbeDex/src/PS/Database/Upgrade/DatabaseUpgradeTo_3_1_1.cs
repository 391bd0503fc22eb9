/*
 * Upgrades the primary and log databases of a 3.1.0 install to the 3.1.1 format by running SQL
 * through the two IDatabaseClass drivers passed to the constructor. Upgrade is the only public
 * method: it reports one status message, then runs a chain of version-gated blocks in a fixed
 * order, and each block calls private steps. Each step either sends a literal SQL batch or builds
 * parameter lists for per-row commands. Steps that define policies pair an identity insert into
 * Policy with PolicyUpgradeUtil calls that add the matching scoped rows, and steps that write
 * EnterprisePolicy or GroupPolicy values compute a PolicyValueHmac for each row through
 * PolicyIntegrityDataProcessor. Later blocks alter or rename objects that earlier blocks create,
 * so the order of the blocks matters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;

using CydaNia;
using CydaNia.Data;
using CydaNia.Data.DataProcessor;
using CydaNia.Data.DataProcessor.Policy;
using CydaNia.Diagnostics;
using CydaNia.Security.Cryptography;
using CydaNia.Configuration.InstallProcesses;

namespace CydaNia.PS.Database.Upgrade
{
	/// <summary>
	/// Database upgrade class responsible for upgrading the database to the 3.1.1 format from 3.1.0.
	/// </summary>
	public class DatabaseUpgradeTo_3_1_1 : IDatabaseUpgrader
	{
		/// <summary>
		/// The latest version that this upgrade supports.
		/// </summary>
		public static readonly Version LatestVersion = DatabaseUpgradeFactory.VERSION_3_1_1_10025;

		/// <summary>
		/// The primary database (CydaNia database) driver.
		/// </summary>
		private readonly IDatabaseClass primaryDatabase;

		/// <summary>
		/// The log database (CydaNiaLog database) driver.
		/// </summary>
		private readonly IDatabaseClass logDatabase;

		/// <summary>
		/// The CydaNia service process status queue.
		/// </summary>
		private readonly MonitoredProcessStatusQueue processStatusQueue;

		/// <summary>
		/// The FROM version within the upgrade chain.
		/// </summary>
		private readonly Version fromVersion;

		/// <summary>
		/// Initializes a new instance of the <see cref="DatabaseUpgradeTo_3_1_1"/> class, which is
		/// responsible for upgrading the database from 3.1.0.
		/// </summary>
		/// <param name="primaryDatabase">
		/// The primary database for the CydaNia system.
		/// </param>
		/// <param name="logDatabase">
		/// The log database for the CydaNia system.
		/// </param>
		/// <param name="processStatusQueue">
		/// The queue for the progress updates and upgrade status.
		/// </param>
		/// <param name="fromVersion">
		/// The FROM version within the upgrade chain.
		/// </param>
		public DatabaseUpgradeTo_3_1_1( IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, MonitoredProcessStatusQueue processStatusQueue, Version fromVersion )
		{
			// The constructor checks no argument, so a null database, queue or version only fails
			// when Upgrade first uses it; the four fields are never reassigned.
			this.primaryDatabase = primaryDatabase;
			this.logDatabase = logDatabase;
			this.processStatusQueue = processStatusQueue;
			this.fromVersion = fromVersion;
		}

		/// <summary>
		/// Upgrade all database objects required to migrate from version 3.1.0 to 3.1.1.
		/// </summary>
		public Version Upgrade()
		{
			// The status goes out once, before any block is tested, and carries LatestVersion
			// rather than fromVersion, so it is reported even when every block is skipped.
			processStatusQueue.Invoke( TraceMessage.UPGRADE_DATABASE_TO_VERSION_3_1_1, LatestVersion );

			// Each block runs only when fromVersion is strictly below its threshold, and the
			// blocks are tested in the written order; for instance, a fromVersion equal to
			// VERSION_3_1_1_9764 fails that block's check and skips it, while any block whose
			// threshold is higher still runs.
			if ( fromVersion < DatabaseUpgradeFactory.VERSION_3_1_1 )
			{
				// Within a block the steps run in the written order, each against the database it
				// names; nothing in this method wraps them in a transaction or catches errors, so
				// the steps that already ran stay applied if a later one throws.
				AddPolicies();
				AddAlertsStuff();
				// The view is created before AddLogMessages inserts its message records; that
				// order works because the view only joins against MessageRecord at query time.
				CreateLogFactCompleteView();
				AddLogMessages();
				AddAlertsIndexes();
			}

			// AddUpdateKALogMessages goes through AddUpdateLogMessage, which updates before
			// inserting, so it works whether or not those message records already exist.
			if ( fromVersion < DatabaseUpgradeFactory.VERSION_3_1_1_9634 )
			{
				UpdateKAPolicies();
				AddUpdateKALogMessages();
			}

			if ( fromVersion < DatabaseUpgradeFactory.VERSION_3_1_1_9720 )
			{
				// This inserts the 1500-series definitions with explicit indexes, so it can run
				// only once per database; a second pass would try to insert the same PolicyIndex
				// values again.
				UpdatePSPolicies();
			}

			if ( fromVersion < DatabaseUpgradeFactory.VERSION_3_1_1_9726 )
			{
				// The 1503 row deleted here is one already present in the database; the
				// 1500-series insert in UpdatePSPolicies never creates index 1503.
				ModifyPSPasswordPolicies();
			}

			if ( fromVersion < DatabaseUpgradeFactory.VERSION_3_1_1_9764 )
			{
				// When a database starts below VERSION_3_1_1, AddLogMessages has already inserted
				// 200407 and 200408 earlier in this same call, and this step then overwrites their
				// text, so its wording is what remains.
				AddUpdateKillLogMessages();
				UpdatePolicyDescriptions();
			}

			if ( fromVersion < DatabaseUpgradeFactory.VERSION_3_1_1_9803 )
			{
				// ModifyUserTable leaves every existing user with a null CreateDate, and the last
				// block fills those nulls from the audit log through
				// PopulateCreateDateForExistingUsers.
				ModifyUserTable();
				// This CREATE PROC must run before the ALTER in
				// UpdateConsecutiveFailedLogonAttemptsStoredProcedure, which the next block
				// issues; a database that enters at the 9803 threshold or above already has the
				// procedure.
				AddConsecutiveFailedLogonAttemptsStoredProcedure();
				UpdateAuditLogStoredProc();
			}

			if ( fromVersion < DatabaseUpgradeFactory.VERSION_3_1_1_9894 )
			{
				UpdateConsecutiveFailedLogonAttemptsStoredProcedure();
				// This issues an ALTER PROC for usp_UpdateCompromisedAuditRecord, which no step in
				// this class creates, so the procedure must already exist in the log database or
				// the command fails.
				UpdateAuditLogStoredProc2();
				UpdateBadKAPolicy();
			}

			if ( fromVersion < DatabaseUpgradeFactory.VERSION_3_1_1_10025 )
			{
				UpdatePolicyDescriptions2();
				// Both population steps only touch rows whose column is still null, so rows that
				// already carry a value keep it.
				PopulateLastSyncForExistingDevices();
				PopulateCreateDateForExistingUsers();
				UpdateAuditLogMessages();
			}

			// LatestVersion is returned whatever fromVersion was, including a version at or above
			// every threshold, in which case nothing but the status message was sent.
			return LatestVersion;
		}

		private void PopulateLastSyncForExistingDevices()
		{
			// Devices with no LastSync take their ModTimestamp; a device whose ModTimestamp is
			// also null keeps a null LastSync.
			primaryDatabase.ExecuteCommand( "update device set LastSync = ModTimestamp where LastSync is null" );
		}

		private void ModifyUserTable()
		{
			// The column is nullable and has a default of getutcdate(), so users inserted after
			// this step get the current UTC time when the insert leaves CreateDate out.
			primaryDatabase.ExecuteCommand( "alter table CydaNiaUser add CreateDate DateTime null default getutcdate()" );
			// Every existing user is set to null, including any row that picked up the default, so
			// the IS NULL query in PopulateCreateDateForExistingUsers selects all pre-upgrade
			// users.
			primaryDatabase.ExecuteCommand( "update CydaNiaUser set CreateDate = null" );
		}

		private void UpdatePolicyDescriptions()
		{
			// Each UPDATE rewrites one description text across every PolicyIndex in its list; an
			// index with no Policy row is simply matched by nothing, and no HMAC or scoped row
			// changes.
			primaryDatabase.ExecuteCommand( @"
			
					UPDATE Policy set PolicyDescription = 'Specify if the user name can be contained in the password.' WHERE PolicyIndex in (1502, 19020, 5015)
					UPDATE Policy set PolicyDescription = 'Specify the number of numeric characters that must be used in a password.' WHERE PolicyIndex in (1509, 19027, 4116, 90002, 5022)
					UPDATE Policy set PolicyDescription = 'Type of server used to authenticate client user requests.' WHERE PolicyIndex in (1304)
					UPDATE Policy set PolicyDescription = 'Specify the number of days that the client may be out of communication with the PolicyServer.' WHERE PolicyIndex in (19004, 5402)
					UPDATE Policy set PolicyDescription = 'Remember last user name and display it in the Authentication screen.' WHERE PolicyIndex in (19015, 4004, 90009, 5013)
					UPDATE Policy set PolicyDescription = 'User Name is case sensitive.' WHERE PolicyIndex in (4005, 90106)
					UPDATE Policy set PolicyDescription = 'Allow the password to contain the User Name.' WHERE PolicyIndex in (4102) " );
		}

		private void UpdatePolicyDescriptions2()
		{
			// The three UPDATEs run as one batch and change PolicyDescription only; indexes that
			// have no Policy row are left untouched.
			primaryDatabase.ExecuteCommand( @"UPDATE Policy set PolicyDescription = 'This policy specifies whether a user other than an Administrator can uninstall the Client Application.' WHERE PolicyIndex in (19030, 5702)
								UPDATE Policy set PolicyDescription = 'This policy specifies in minutes how often the device attempts to communicate to the PolicyServer to receive policy updates.' WHERE PolicyIndex in (5401)
								UPDATE Policy set PolicyDescription =  'Specify the target email domain. eg 5550100123@somecompany.com , where somecompany.com is the email domain.'WHERE PolicyIndex in (1421)
								" );
		}

		/// <summary>
		/// Adds new policies into the database, for any zones that 3rd party applications may enforce.
		/// </summary>
		private void AddPolicies()
		{
			// IDENTITY_INSERT is switched on so the batch can supply explicit PolicyIndex values
			// (90011, 90012, 90113, 90114) and off again at the end; the batch adds only the
			// definitions, and the scoped rows come from PolicyUpgradeUtil below.
			primaryDatabase.ExecuteCommand( @"SET IDENTITY_INSERT Policy ON
								INSERT INTO Policy (ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp)
									VALUES (9, 90011, 'Password', 'RequireHowManyLowers', 'Number', '0,255', '0', 'Client', 'Specifies the number of lower case characters that must be used in a password.', 90000, 0, 1, CURRENT_TIMESTAMP)
								INSERT INTO Policy (ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp)
									VALUES (9, 90012, 'Password', 'RequireHowManyUppers', 'Number', '0,255', '0', 'Client', 'Specifies the number of upper case characters that must be used in a password.', 90000, 0, 1, CURRENT_TIMESTAMP)
								INSERT INTO Policy (ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp) 
									VALUES (9, 90113, 'Password', 'AllowOneUserPerDevice', 'Boolean', 'Yes,No', 'No', 'All', 'This policy determines whether a single user or multiple users may access a device. A policy value of YES dictates only one user may have access to the device at a given time. Please note, this policy does not impact Administrator or Authenticator roles.', 90100, 0, 1, CURRENT_TIMESTAMP)
								INSERT INTO Policy (ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp) 
									VALUES (9, 90114, 'Password', 'PasswordSharing', 'Boolean', 'Yes,No', 'No', 'All', 'This policy determines whether users of a group may establish a password and use it on other devices without the need to register via an one time password. This policy only impacts passwords of type Fixed, PIN, ColorCode, and Certificates. Third party password schemas such as Microsoft Windows domain passwords and RSA SecurID are not affected.', 90100, 0, 1, CURRENT_TIMESTAMP)
								SET IDENTITY_INSERT Policy OFF" );

			// Each call passes the new index, the parent index, the default and the range that the
			// matching INSERT above used, for example 90011 with parent 90000, default "0" and
			// range "0,255"; a change to either side has to be made in both.
			PolicyUpgradeUtil policyUpgradeUtil = new PolicyUpgradeUtil( primaryDatabase );
			policyUpgradeUtil.AddPolicyRowsForNewPolicy( 90011, 90000, "0", "0,255" );
			policyUpgradeUtil.AddPolicyRowsForNewPolicy( 90012, 90000, "0", "0,255" );
			policyUpgradeUtil.AddPolicyRowsForNewPolicy( 90113, 90100, "No", "Yes,No" );
			policyUpgradeUtil.AddPolicyRowsForNewPolicy( 90114, 90100, "No", "Yes,No" );
		}

		/// <summary>
		/// Adds the tables that are used for Log Alerts to the database.
		/// </summary>
		private void AddAlertsStuff()
		{
			// One batch creates LogAlert and its two foreign keys, adds a PolicyServerSettings
			// row, and inserts the LogAlerts policy definitions. LogAlertIndex starts at 0 and
			// steps by 1, GroupIndex may be null while EnterpriseIndex may not, MessageIDs and
			// SeverityIDs default to empty text, and InProgressLock defaults to 0. The polling
			// setting is stored as 60 within the range 1 to 1000000.
			primaryDatabase.ExecuteCommand( @"

							CREATE TABLE [LogAlert]
								(
									[LogAlertIndex] [int] IDENTITY(0,1) NOT NULL,
										CONSTRAINT pk_LogAlertIndex PRIMARY KEY CLUSTERED (LogAlertIndex),
									[Name] [nchar](50) NOT NULL,
									[EnterpriseIndex] [int] NOT NULL,
									[GroupIndex] [int],
									[AlertWindowMinutes] [int] not NULL,
									[EventThresholdCount] [int] not NULL,
									[RecipientEmails] [ntext] NOT NULL,
									[MessageIDs] [ntext] NOT NULL DEFAULT(''),
									[SeverityIDs] [ntext] NOT NULL DEFAULT(''),
									[LastAuditLogIndex] [int] NOT NULL,
									[InProgressLock] [bit] NOT NULL DEFAULT(0)
								)
								
							ALTER TABLE LogAlert  WITH CHECK ADD CONSTRAINT FK_LogAlert_CydaNiaGroups FOREIGN KEY(GroupIndex)
								REFERENCES CydaNiaGroup (GroupIndex)

							ALTER TABLE LogAlert  WITH CHECK ADD CONSTRAINT FK_LogAlert_Enterprise FOREIGN KEY(EnterpriseIndex)
								REFERENCES Enterprise (EnterpriseIndex)

							INSERT INTO PolicyServerSettings( PolicyServerIndex, ParameterName, ParameterDescription, ParameterType, ParameterRange, ParameterValue, ModTimestamp ) values ( 9, 'LogAlertsPollingInterval', 'The number of seconds between checks for log alerts.', 'Integer', '1,1000000', '60', CURRENT_TIMESTAMP )

							SET IDENTITY_INSERT Policy ON
							Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) 
								values ( 0, 1443, 'LogAlerts', 'LogAlerts', 'Complex', 'Yes,No', 'Yes', 'PolicyServer', 'Policies governing emails sent for important log events.', -1, 0, 1, CURRENT_TIMESTAMP )
							Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) 
								values ( 0, 1444, 'LogAlerts', 'SMTPServerName', 'String', '1,255', '', 'PolicyServer', 'Specify the SMTP server responsible for sending alert email messages.', 1443, 0, 1, CURRENT_TIMESTAMP )
							Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) 
								values ( 0, 1445, 'LogAlerts', 'FromEmailAddress', 'String', '1,255', '', 'PolicyServer', 'Specify the email address that is used as the source email address for the alerts email message.', 1443, 0, 1, CURRENT_TIMESTAMP )
							SET IDENTITY_INSERT Policy OFF" );

			// 1443 is added with parent -1 as a top-level Complex node defaulting to Yes, and 1444
			// and 1445 hang under it with empty defaults and range "1,255", matching the
			// definitions inserted above.
			PolicyUpgradeUtil policyUpgradeUtil = new PolicyUpgradeUtil( primaryDatabase );
			policyUpgradeUtil.AddPolicyRowsForNewPolicy( 1443, -1, "Yes", "Yes,No" );
			policyUpgradeUtil.AddPolicyRowsForNewPolicy( 1444, 1443, "", "1,255" );
			policyUpgradeUtil.AddPolicyRowsForNewPolicy( 1445, 1443, "", "1,255" );
		}

		/// <summary>
		/// Updates the client policies to support policies that have different values for Full Disk Encryption and
		/// File and Folder encryption for Kernel Access.
		/// </summary>
		private void UpdateKAPolicies()
		{
			// Rows for 90302 are removed from GroupPolicy and EnterprisePolicy before the Policy
			// row, so the definition goes last. The range of 90101 is then rewritten at all three
			// levels so the definition and every scoped copy carry the same list; the stored
			// values and HMACs are not touched.
			primaryDatabase.ExecuteCommand( @"DELETE FROM GroupPolicy WHERE PolicyIndex = 90302;
								 DELETE FROM EnterprisePolicy WHERE PolicyIndex = 90302;
								 DELETE FROM Policy WHERE PolicyIndex = 90302;
								 UPDATE GroupPolicy SET PolicyRange = 'Fixed, ColorCode, Pin, Smart Card, RSA' WHERE PolicyIndex = 90101;
								 UPDATE EnterprisePolicy SET PolicyRange = 'Fixed, ColorCode, Pin, Smart Card, RSA' WHERE PolicyIndex = 90101;
								 UPDATE Policy SET PolicyRange = 'Fixed, ColorCode, Pin, Smart Card, RSA' WHERE PolicyIndex = 90101;" );
		}

		/// <summary>
		/// Updates the policy server policies by breaking the policies out into a complex node. 
		/// </summary>
		private void UpdatePSPolicies()
		{
			//Add PS complex policy and all of it's children. 
			primaryDatabase.ExecuteCommand( @"SET IDENTITY_INSERT Policy ON
								Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1500, 'Admin Password', 'Admin Password', 'Complex', 'Yes', 'Yes', 'All', 'Specify the complexity of user supplied passwords.', -1, 0, 1, CURRENT_TIMESTAMP )
								Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1501, 'Admin Password', 'AllowedCharacterTypes', 'MultipleSelect', 'Alpha,Numeric,Special', 'Alpha,Numeric,Special', 'All', 'Specify whether passwords can contain alpha, numeric, special or a combination.', 1500, 0, 1, CURRENT_TIMESTAMP )
								Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1502, 'Admin Password', 'CanContainUserID', 'Boolean', 'Yes,No', 'Yes', 'All', 'Specify if the userID can be contained in the password.', 1500, 0, 1, CURRENT_TIMESTAMP )
								Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1505, 'Admin Password', 'ConsecutiveCharsAllowed', 'Number', '1,10', '3', 'All', 'Specify the number of consecutive characters allowed in a password.', 1500, 0, 1, CURRENT_TIMESTAMP )
								Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1506, 'Admin Password', 'MinimumLength', 'Number', '1,255', '6', 'All', 'Specify the minimum length allowed for passwords.', 1500, 0, 1, CURRENT_TIMESTAMP )
								Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1507, 'Admin Password', 'PasswordHistoryRetention', 'Number', '0,255', '1', 'All', 'Specify the number of past passwords the user is not allowed to use.', 1500, 0, 1, CURRENT_TIMESTAMP )
								Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1508, 'Admin Password', 'RequireHowManyChars', 'Number', '0,15', '0', 'All', 'Specify the number of alpha characters that must be used in a password.', 1500, 0, 1, CURRENT_TIMESTAMP )
								Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1509, 'Admin Password', 'RequireHowManyNumbers', 'Number', '0,15', '0', 'All', 'Specify the number of numbers that must be used in a password.', 1500, 0, 1, CURRENT_TIMESTAMP )
								Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1510, 'Admin Password', 'RequireHowManySpecials', 'Number', '0,15', '0', 'All', 'Specify the number of special characters that must be used in a password.', 1500, 0, 1, CURRENT_TIMESTAMP )
								Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1511, 'Admin Password', 'RequireHowManyUppers', 'Number', '0,15', '0', 'All', 'Specify the number of uppercase characters that must be used in a password.', 1500, 0, 1, CURRENT_TIMESTAMP )
								Insert into Policy ( ApplicationIndex, PolicyIndex, PolicyType, PolicyName, PolicyDataType, PolicyRange, PolicyDefaultValue, PolicyEnforcer, PolicyDescription, PolicyParentID, PolicyMultipleValue, IsInHerited, ModTimestamp ) values ( 0, 1512, 'Admin Password', 'RequireHowManyLowers', 'Number', '0,15', '0', 'All', 'Specify the number of lowercase characters that must be used in a password.', 1500, 0, 1, CURRENT_TIMESTAMP )
								SET IDENTITY_INSERT Policy OFF" );

			// The Complex parent 1500 gets its scoped rows first, since every copy below looks up
			// 1500's value indexes to set ComplexParentIndex. 1511 and 1512 only receive defaults
			// of "0", while 1501, 1502 and 1505 to 1510 take existing values through
			// CopyFDEPolicyValueForNewPolicy.
			PolicyUpgradeUtil policyUpgradeUtil = new PolicyUpgradeUtil( primaryDatabase );
			policyUpgradeUtil.AddPolicyRowsForNewPolicy( 1500, -1, "Yes", "Yes" );
			policyUpgradeUtil.AddPolicyRowsForNewPolicy( 1511, 1500, "0", "0,15" );
			policyUpgradeUtil.AddPolicyRowsForNewPolicy( 1512, 1500, "0", "0,15" );

			//Copy policy values for the new policies from the old Full Disk Encryption policies.
			CopyFDEPolicyValueForNewPolicy( policyUpgradeUtil, 1501, "AllowedCharacterTypes", 1500, "Alpha,Numeric,Special" );
			// Each copy looks up the value of the same-named policy under ApplicationIndex 1 at
			// each scope and writes it under the new index; the range passed here must match the
			// one in the INSERT for that index, for example "1,10" for 1505.
			CopyFDEPolicyValueForNewPolicy( policyUpgradeUtil, 1502, "CanContainUserID", 1500, "Yes,No" );
			CopyFDEPolicyValueForNewPolicy( policyUpgradeUtil, 1505, "ConsecutiveCharsAllowed", 1500, "1,10" );
			CopyFDEPolicyValueForNewPolicy( policyUpgradeUtil, 1506, "MinimumLength", 1500, "1,255" );
			CopyFDEPolicyValueForNewPolicy( policyUpgradeUtil, 1507, "PasswordHistoryRetention", 1500, "0,255" );
			CopyFDEPolicyValueForNewPolicy( policyUpgradeUtil, 1508, "RequireHowManyChars", 1500, "0,15" );
			CopyFDEPolicyValueForNewPolicy( policyUpgradeUtil, 1509, "RequireHowManyNumbers", 1500, "0,15" );
			CopyFDEPolicyValueForNewPolicy( policyUpgradeUtil, 1510, "RequireHowManySpecials", 1500, "0,15" );
		}

		/// <summary>
		/// Deletes the policies added in the 3.1.0-3106 version of the policy server. These policies are no longer needed. 
		/// </summary>
		private void ModifyPSPasswordPolicies()
		{
			// Rows for 1503 are deleted from GroupPolicy and EnterprisePolicy before the Policy
			// definition, in the same order UpdateKAPolicies uses for 90302; the batch has no
			// effect on a database that has no 1503 rows.
			primaryDatabase.ExecuteCommand( @"DELETE FROM GroupPolicy WHERE PolicyIndex = 1503;
								 DELETE FROM EnterprisePolicy WHERE PolicyIndex = 1503;
								 DELETE FROM Policy WHERE PolicyIndex = 1503;" );
		}

		/// <summary>
		/// Copies the Full Disk Encryption value for the specified policy and assigns it to the new policy for the Policy server policies.
		/// </summary>
		/// <param name="policyUpgradeUtil">The policy upgrade utility object.</param>
		/// <param name="policyIndex">The new index of the policy.</param>
		/// <param name="policyName">The name of the policy</param>
		/// <param name="parentPolicyIndex">The index of the parent policy.</param>
		/// <param name="policyRange">The policy range for this policy.</param>
		[Localizable( false )]
		private void CopyFDEPolicyValueForNewPolicy( PolicyUpgradeUtil policyUpgradeUtil, int policyIndex, string policyName, int parentPolicyIndex, string policyRange )
		{
			// The enterprise copy runs before the group copy, and each queries its parent value
			// indexes on its own, so neither depends on the rows the other inserts.
			CopyFDEEnterprisePolicyValueForNewPolicy( policyUpgradeUtil, policyIndex, policyName, parentPolicyIndex, policyRange );
			CopyFDEGroupPolicyValueForNewPolicy( policyUpgradeUtil, policyIndex, policyName, parentPolicyIndex, policyRange );
		}

		/// <summary>
		/// Copies the Full Disk Encryption value for the specified policy and assigns it to the new policy for enterprise policies in the PolicyServer policies.
		/// </summary>
		/// <param name="policyUpgradeUtil">The policy upgrade utility object.</param>
		/// <param name="policyIndex">The new index of the policy.</param>
		/// <param name="policyName">The name of the policy</param>
		/// <param name="parentPolicyIndex">The index of the parent policy.</param>
		/// <param name="policyRange">The policy range for this policy.</param>
		private void CopyFDEEnterprisePolicyValueForNewPolicy( PolicyUpgradeUtil policyUpgradeUtil, int policyIndex, string policyName, int parentPolicyIndex, string policyRange )
		{
			// The returned table is read by column name, so each row must carry EnterpriseIndex
			// and ValueIndex; ValueIndex is taken as the ComplexParentIndex of the inserted child
			// row.
			DataSet enterpriseIndexes = policyUpgradeUtil.GetEnterpriseParentValueIndexes( parentPolicyIndex );

			// One PolicyIntegrityDataProcessor serves every row in this loop.
			PolicyIntegrityDataProcessor policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor( primaryDatabase );
			foreach ( DataRow enterpriseRow in enterpriseIndexes.Tables[0].Rows )
			{
				List<DbParameter> dbParms = new List<DbParameter>();
				// The index goes through ToString and int.Parse, so a DBNull EnterpriseIndex turns
				// into an empty string and throws a FormatException.
				dbParms.Add( primaryDatabase.GetDbParameter( "@EnterpriseIndex", MAParameterDataType.Int, int.Parse( enterpriseRow[ "EnterpriseIndex" ].ToString() ) ) );
				dbParms.Add( primaryDatabase.GetDbParameter( "@PolicyName", MAParameterDataType.NVarChar, policyName ) );

				// The source value is found by policy name restricted to ApplicationIndex 1 at the
				// same enterprise; if the name matched more than one such policy, the query could
				// return any of their values.
				object policyValue = primaryDatabase.SelectValue( @"SELECT PolicyValue FROM EnterprisePolicy ep INNER JOIN Policy p on ep.PolicyIndex = p.PolicyIndex 
											WHERE p.PolicyName = @PolicyName and p.ApplicationIndex = 1 and ep.EnterpriseIndex = @EnterpriseIndex", dbParms );

				// When the source value is missing or null at this enterprise, no child row is
				// inserted, so that enterprise has no row for the new policy.
				if ( policyValue != null && policyValue != DBNull.Value )
				{
					// get new HMAC for the policy
					byte[] policyHmac = policyIntegrityDataProcessor.GetPolicyValueHmac( policyValue.ToString(), policyIndex, int.Parse( enterpriseRow[ "EnterpriseIndex" ].ToString() ), null );
					List<DbParameter> dbParams = new List<DbParameter>();
					dbParams.Add( primaryDatabase.GetDbParameter( "@EnterpriseIndex", MAParameterDataType.Int, int.Parse( enterpriseRow[ "EnterpriseIndex" ].ToString() ) ) );
					dbParams.Add( primaryDatabase.GetDbParameter( "@Hmac", MAParameterDataType.VarBinary, policyHmac ) );
					dbParams.Add( primaryDatabase.GetDbParameter( "@PolicyIndex", MAParameterDataType.Int, policyIndex ) );
					dbParams.Add( primaryDatabase.GetDbParameter( "@ParentValueIndex", MAParameterDataType.Int, int.Parse( enterpriseRow[ "ValueIndex" ].ToString() ) ) );
					dbParams.Add( primaryDatabase.GetDbParameter( "@PolicyValue", MAParameterDataType.NVarChar, policyValue ) );
					dbParams.Add( primaryDatabase.GetDbParameter( "@PolicyRange", MAParameterDataType.NVarChar, policyRange ) );
					// ArrayIndex, PolicyActivated and PolicyUserType are all fixed at 1, and
					// ComplexParentIndex links the new row to the 1500 row of the same enterprise
					// read from the dataset.
					primaryDatabase.ExecuteCommand( @"INSERT INTO EnterprisePolicy (EnterpriseIndex, PolicyIndex, ArrayIndex, ComplexParentIndex, PolicyValue, PolicyRange, PolicyActivated, PolicyUserType, PolicyValueHMAC, ModTimestamp)
									VALUES(@EnterpriseIndex, @PolicyIndex, 1, @ParentValueIndex, @PolicyValue, @PolicyRange, 1, 1, @Hmac, CURRENT_TIMESTAMP)", dbParams );
				}
			}
		}

		/// <summary>
		/// Copies the Full Disk Encryption value for the specified policy and assigns it to the new policy for group policies in the PolicyServer policies.
		/// </summary>
		/// <param name="policyUpgradeUtil">The policy upgrade utility object.</param>
		/// <param name="policyIndex">The new index of the policy.</param>
		/// <param name="policyName">The name of the policy</param>
		/// <param name="parentPolicyIndex">The index of the parent policy.</param>
		/// <param name="policyRange">The policy range for this policy.</param>
		private void CopyFDEGroupPolicyValueForNewPolicy( PolicyUpgradeUtil policyUpgradeUtil, int policyIndex, string policyName, int parentPolicyIndex, string policyRange )
		{
			// Rows from this table are read for GroupIndex, EnterpriseIndex and ValueIndex, so the
			// lookup must return all three; EnterpriseIndex is needed only for the HMAC.
			DataSet groupIndexes = policyUpgradeUtil.GetGroupParentValueIndexes( parentPolicyIndex );

			PolicyIntegrityDataProcessor policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor( primaryDatabase );
			foreach ( DataRow groupRow in groupIndexes.Tables[0].Rows )
			{
				List<DbParameter> dbParms = new List<DbParameter>();
				dbParms.Add( primaryDatabase.GetDbParameter( "@GroupIndex", MAParameterDataType.Int, int.Parse( groupRow[ "GroupIndex" ].ToString() ) ) );
				dbParms.Add( primaryDatabase.GetDbParameter( "@PolicyName", MAParameterDataType.NVarChar, policyName ) );

				// The value comes from the same-named ApplicationIndex 1 policy in the same group;
				// groups with no such value are skipped below and get no row.
				object policyValue = primaryDatabase.SelectValue( @"SELECT PolicyValue FROM GroupPolicy gp INNER JOIN Policy p on gp.PolicyIndex = p.PolicyIndex 
											WHERE p.PolicyName = @PolicyName and p.ApplicationIndex = 1 and gp.GroupIndex = @GroupIndex", dbParms );

				if ( policyValue != null && policyValue != DBNull.Value )
				{
					// get new HMAC for the policy
					byte[] policyHmac = policyIntegrityDataProcessor.GetPolicyValueHmac( policyValue.ToString(), policyIndex, int.Parse( groupRow[ "EnterpriseIndex" ].ToString() ), int.Parse( groupRow[ "GroupIndex" ].ToString() ) );
					List<DbParameter> dbParams = new List<DbParameter>();
					dbParams.Add( primaryDatabase.GetDbParameter( "@EnterpriseIndex", MAParameterDataType.Int, int.Parse( groupRow[ "EnterpriseIndex" ].ToString() ) ) );
					dbParams.Add( primaryDatabase.GetDbParameter( "@GroupIndex", MAParameterDataType.Int, int.Parse( groupRow[ "GroupIndex" ].ToString() ) ) );
					dbParams.Add( primaryDatabase.GetDbParameter( "@Hmac", MAParameterDataType.VarBinary, policyHmac ) );
					dbParams.Add( primaryDatabase.GetDbParameter( "@PolicyIndex", MAParameterDataType.Int, policyIndex ) );
					dbParams.Add( primaryDatabase.GetDbParameter( "@ParentValueIndex", MAParameterDataType.Int, int.Parse( groupRow[ "ValueIndex" ].ToString() ) ) );
					dbParams.Add( primaryDatabase.GetDbParameter( "@PolicyValue", MAParameterDataType.NVarChar, policyValue ) );
					dbParams.Add( primaryDatabase.GetDbParameter( "@PolicyRange", MAParameterDataType.NVarChar, policyRange ) );
					// Besides the fields the enterprise copy sets, the group row marks
					// PolicyCopiedFromParent as 1 and stores a fixed PolicyCreatorID literal for
					// every inserted row.
					primaryDatabase.ExecuteCommand( @"INSERT INTO GroupPolicy (GroupIndex, PolicyIndex, ArrayIndex, ComplexParentIndex, PolicyValue, PolicyRange, PolicyActivated, PolicyUserType, PolicyCopiedFromParent, PolicyCreatorID, PolicyValueHmac, ModTimestamp)
									VALUES(@GroupIndex, @PolicyIndex, 1, @ParentValueIndex, @PolicyValue, @PolicyRange, 1, 1, 1, '078bbbff-0002-0f32-000c-29ed59f80000', @Hmac, CURRENT_TIMESTAMP)", dbParams );
				}
			}
		}

		/// <summary>
		/// Updates Bad KA policy to have new parent.
		/// </summary>
		private void UpdateBadKAPolicy()
		{
			// 90502 is moved under 90500 in Policy, and then each scoped 90502 row has its
			// ComplexParentIndex pointed at the ValueIndex of the 90500 row in the same group or
			// enterprise. By SQL subquery rules, a scope with no 90500 row gets a null
			// ComplexParentIndex.
			primaryDatabase.ExecuteCommand( @"update policy set policyparentid = 90500 where policyindex = 90502;
													 update grouppolicy set complexparentindex = (select valueindex from grouppolicy gp2 where gp2.groupindex = grouppolicy.groupindex and gp2.policyindex = 90500) 
													 where policyindex = 90502;
													 update enterprisepolicy set complexparentindex = (select valueindex from enterprisepolicy ep2 where ep2.enterpriseindex = enterprisepolicy.enterpriseindex and ep2.policyindex = 90500) 
													 where policyindex = 90502" );

			// The HMACs are recomputed only after the reparenting batch, over the PolicyValue
			// stored in each row, for both the group and the enterprise rows of 90502.
			PolicyIntegrityDataProcessor policyIntegrityDataProcessor = new PolicyIntegrityDataProcessor( primaryDatabase );

			//update group level policy hmac for updated policy parent.
			List<DbParameter> dbParms = new List<DbParameter>();
			dbParms.Add( primaryDatabase.GetDbParameter( "@PolicyIndex", MAParameterDataType.Int, 90502 ) );
			// GroupPolicy is joined to cydaniagroup because the HMAC call needs the group's
			// enterprise index, which the loop reads as EnterpriseIndex.
			DataSet groupPolicies = primaryDatabase.SelectQuery(
				@"SELECT g.enterpriseIndex, gp.* FROM GroupPolicy gp inner join cydaniagroup g on gp.groupindex = g.groupindex WHERE gp.PolicyIndex = @PolicyIndex ",
					dbParms );

			foreach ( DataRow drPolicy in groupPolicies.Tables[ 0 ].Rows )
			{
				// A DBNull PolicyValue becomes an empty string through ToString and is hashed that
				// way rather than skipped.
				byte[] policyHmac = policyIntegrityDataProcessor.GetPolicyValueHmac( drPolicy[ "PolicyValue" ].ToString(), 90502, int.Parse( drPolicy[ "EnterpriseIndex" ].ToString() ), int.Parse( drPolicy[ "GroupIndex" ].ToString() ) );
				List<DbParameter> dbParams = new List<DbParameter>();
				dbParams.Add( primaryDatabase.GetDbParameter( "@ValueIndex", MAParameterDataType.Int, int.Parse( drPolicy[ "ValueIndex" ].ToString() ) ) );
				dbParams.Add( primaryDatabase.GetDbParameter( "@Hmac", MAParameterDataType.VarBinary, policyHmac ) );
				// Each row is updated by its own ValueIndex, so every group row gets the HMAC that
				// was computed for its own value and group.
				primaryDatabase.ExecuteCommand( "UPDATE GroupPolicy set PolicyValueHmac = @Hmac WHERE ValueIndex = @ValueIndex", dbParams );
			}

			//update enterprise level policy hmac for updated policy parent.
			List<DbParameter> dbParms2 = new List<DbParameter>();
			dbParms2.Add( primaryDatabase.GetDbParameter( "@PolicyIndex", MAParameterDataType.Int, 90502 ) );
			DataSet enterprisePolicies = primaryDatabase.SelectQuery( "SELECT * FROM EnterprisePolicy WHERE PolicyIndex = @PolicyIndex ", dbParms2 );

			foreach ( DataRow drPolicy in enterprisePolicies.Tables[ 0 ].Rows )
			{
				// Enterprise rows pass a null group index, matching how
				// CopyFDEEnterprisePolicyValueForNewPolicy computes enterprise-level HMACs.
				byte[] policyHmac = policyIntegrityDataProcessor.GetPolicyValueHmac( drPolicy[ "PolicyValue" ].ToString(), 90502, int.Parse( drPolicy[ "EnterpriseIndex" ].ToString() ), null );
				List<DbParameter> dbParams = new List<DbParameter>();
				dbParams.Add( primaryDatabase.GetDbParameter( "@ValueIndex", MAParameterDataType.Int, int.Parse( drPolicy[ "ValueIndex" ].ToString() ) ) );
				dbParams.Add( primaryDatabase.GetDbParameter( "@Hmac", MAParameterDataType.VarBinary, policyHmac ) );
				primaryDatabase.ExecuteCommand( "UPDATE EnterprisePolicy set PolicyValueHmac = @Hmac WHERE ValueIndex = @ValueIndex", dbParams );
			}
		}

		/// <summary>
		/// Updates null create dates with date from audit logs.
		/// </summary>
		private void PopulateCreateDateForExistingUsers()
		{
			// The user indexes are collected first and the reader is closed before the log
			// database is queried, so the primary connection has no open reader while the updates
			// below run.
			List<int> usersWithoutCreateDate = new List<int>();

			using ( IDataReader reader = primaryDatabase.SelectDataReader( @"select UserIndex from CydaNiaUser where CreateDate is null" ) )
			{
				while ( reader.Read() )
				{
					usersWithoutCreateDate.Add( Convert.ToInt32( reader[ "UserIndex" ] ) );
				}
			}

			// With no null CreateDate rows, the log query is skipped entirely, so an empty IN list
			// is never built.
			if ( usersWithoutCreateDate.Count > 0 )
			{
				// The IN list is built from the collected integer user indexes. Only audit rows
				// with the two listed message IDs count, and users with no such row keep a null
				// CreateDate.
				using ( IDataReader reader = logDatabase.SelectDataReader( string.Format( @"select EventDateTime, PrimaryUserIndex from AuditLog where MessageID in ('200200','401051') and PrimaryUserIndex in ({0})",
					DbParms.ToInClause( usersWithoutCreateDate ) ) ) )
				{
					// Every matching audit row issues its own update, so a user with several
					// matches ends with the date of the last row read; the query has no ORDER BY,
					// so which row that is isn't fixed.
					while ( reader.Read() )
					{
						DbParms dbParams = new DbParms( primaryDatabase );
						dbParams.Add( "@CreateDate", Convert.ToDateTime( reader[ "EventDateTime" ] ) );
						dbParams.Add( "@UserIndex", Convert.ToInt32( reader[ "PrimaryUserIndex" ] ) );
						primaryDatabase.ExecuteCommand( "update CydaNiaUser set CreateDate = @CreateDate where UserIndex = @UserIndex", dbParams );
					}
				}
			}
		}

		/// <summary>
		/// Updates the stored procedure that inserts missing audit records.
		/// </summary>
		private void UpdateAuditLogStoredProc()
		{
			// The procedure returns -1 without inserting when the AuditLogIndex already exists.
			// Otherwise it turns null or empty server and application values into 'Not Recorded',
			// inserts a placeholder row under the given index with fixed message, category and
			// severity IDs and -1 or 'Not Recorded' identity columns, and then selects that row
			// back.
			logDatabase.ExecuteCommand(
				@"ALTER PROC usp_InsertMissingAuditRecord
					@AuditLogIndex int,
					@ServerDeviceID varchar(50),
					@ServerName nvarchar(255),
					@ServerAddress varchar(50),
					@ApplicationName nvarchar(255),
					@AdditionalData nvarchar(1024)
				AS BEGIN
				DECLARE @MessageID varchar(10)
				DECLARE @CategoryID varchar(10)
				DECLARE @SeverityID varchar(10)

					IF EXISTS (SELECT * FROM AuditLog WHERE AuditLogIndex = @AuditLogIndex)
						RETURN -1

					SET @ServerDeviceID = ISNULL(NULLIF(@ServerDeviceID, ''), 'Not Recorded')
					SET @ServerName = ISNULL(NULLIF(@ServerName, ''), 'Not Recorded')
					SET @ServerAddress = ISNULL(NULLIF(@ServerAddress, ''), 'Not Recorded')
					SET @ApplicationName = ISNULL(NULLIF(@ApplicationName, ''), 'Not Recorded')
					SET @MessageID = '000000'
					SET @CategoryID = '100000'
					SET @SeverityID = '100008'

					SET IDENTITY_INSERT AuditLog ON
					INSERT INTO AuditLog (AuditLogIndex, ServerDeviceID, ServerName, ServerAddress, ApplicationName, PrimaryEnterpriseIndex, EnterpriseName, PrimaryGroupIndex, GroupName, PrimaryUserIndex, UserID, UserDisplayName, UserType, PrimaryDeviceIndex, DeviceID, DeviceName, DeviceType, AdminPrimaryUserIndex, AdminUserID, MessageID, CategoryID, SeverityID, EventDateTime, ConnectionAddress, AdditionalData)
						VALUES (@AuditLogIndex, @ServerDeviceID, @ServerName, @ServerAddress, @ApplicationName, -1, 'Not Recorded', -1, 'Not Recorded', -1, 'Not Recorded', 'Not Recorded', -1, -1, 'Not Recorded', 'Not Recorded', 'Not Recorded', -1, 'Not Recorded', @MessageID, @CategoryID, @SeverityID, GetUTCDate(), 'Not Recorded', @AdditionalData)
					SET IDENTITY_INSERT AuditLog OFF

					SELECT	AuditLogIndex,
							ServerDeviceID,
							ServerName,
							ServerAddress,
							ApplicationName,
							PrimaryEnterpriseIndex,
							EnterpriseName,
							PrimaryGroupIndex,
							GroupName,
							PrimaryUserIndex,
							UserID,
							UserDisplayName,
							UserType,
							PrimaryDeviceIndex,
							DeviceID,
							DeviceName,
							DeviceType,
							AdminPrimaryUserIndex,
							AdminUserID,
							MessageID,
							CategoryID,
							SeverityID,
							EventDateTime,
							ConnectionAddress,
							AdditionalData
						FROM AuditLog
						WHERE AuditLogIndex = @AuditLogIndex
				END");
		}

		/// <summary>
		/// Updates the stored procedure that overwrites compromised audit records.
		/// </summary>
		private void UpdateAuditLogStoredProc2()
		{
			// The procedure keeps the row's AuditLogIndex but overwrites its identity columns with
			// -1 or 'Integrity Compromised', sets fixed message, category and severity IDs, stamps
			// the current UTC time, and selects the row. If no row has that index, the update
			// changes nothing and the select returns an empty result.
			logDatabase.ExecuteCommand(
				@"ALTER PROC usp_UpdateCompromisedAuditRecord
					@AuditLogIndex int,
					@ServerDeviceID varchar(50),
					@ServerName nvarchar(255),
					@ServerAddress varchar(50),
					@ApplicationName nvarchar(255),
					@AdditionalData nvarchar(1024)
				AS BEGIN
				DECLARE @MessageID varchar(10)
				DECLARE @CategoryID varchar(10)
				DECLARE @SeverityID varchar(10)

					SET @ServerDeviceID = ISNULL(NULLIF(@ServerDeviceID, ''), 'Not Recorded')
					SET @ServerName = ISNULL(NULLIF(@ServerName, ''), 'Not Recorded')
					SET @ServerAddress = ISNULL(NULLIF(@ServerAddress, ''), 'Not Recorded')
					SET @ApplicationName = ISNULL(NULLIF(@ApplicationName, ''), 'Not Recorded')
					SET @MessageID = '000000'
					SET @CategoryID = '100000'
					SET @SeverityID = '100008'

					UPDATE AuditLog
						SET ServerDeviceID = @ServerDeviceID,
							ServerName = @ServerName,
							ServerAddress = @ServerAddress,
							ApplicationName = @ApplicationName,
							PrimaryEnterpriseIndex = -1,
							EnterpriseName = 'Integrity Compromised',
							PrimaryGroupIndex = -1,
							GroupName = 'Integrity Compromised',
							PrimaryUserIndex = -1,
							UserID = 'Integrity Compromised',
							UserDisplayName = 'Integrity Compromised',
							UserType = -1,
							PrimaryDeviceIndex = -1,
							DeviceID = 'Integrity Compromised',
							DeviceName = 'Integrity Compromised',
							DeviceType = 'Integrity Compromised',
							AdminPrimaryUserIndex = -1,
							AdminUserID = 'Integrity Compromised',
							MessageID = @MessageID,
							CategoryID = @CategoryID,
							SeverityID = @SeverityID,
							EventDateTime = GetUTCDate(),
							ConnectionAddress = 'Integrity Compromised',
							AdditionalData = @AdditionalData
						WHERE AuditLogIndex = @AuditLogIndex

					SELECT	AuditLogIndex,
							ServerDeviceID,
							ServerName,
							ServerAddress,
							ApplicationName,
							PrimaryEnterpriseIndex,
							EnterpriseName,
							PrimaryGroupIndex,
							GroupName,
							PrimaryUserIndex,
							UserID,
							UserDisplayName,
							UserType,
							PrimaryDeviceIndex,
							DeviceID,
							DeviceName,
							DeviceType,
							AdminPrimaryUserIndex,
							AdminUserID,
							MessageID,
							CategoryID,
							SeverityID,
							EventDateTime,
							ConnectionAddress,
							AdditionalData
						FROM AuditLog
						WHERE AuditLogIndex = @AuditLogIndex
				END
				" );
		}

		/// <summary>
		/// Creates the LogFactsCompleteView database view in the LogDB database.
		/// </summary>
		private void CreateLogFactCompleteView()
		{
			// The view uses inner joins to MessageRecord, CategoryRecord and SeverityRecord, so an
			// audit row whose message, category or severity ID has no record does not appear in
			// it; the other columns are renamed, for example EventDateTime becomes LogDateTime.
			logDatabase.ExecuteCommand(
				@"CREATE VIEW [dbo].[LogFactsCompleteView] AS
					select al.auditlogindex as LogIndex,
					al.PrimaryEnterpriseIndex as EnterpriseIndex,
					al.EnterpriseName, 
					al.ServerName, 
					al.ServerDeviceID,
					al.ServerAddress as ServerIPAddress,
					al.PrimaryUserIndex as UserIndex,
					al.UserID,
					al.UserDisplayName as UserName,
					al.UserType,
					al.PrimaryDeviceIndex as DeviceIndex,
					al.DeviceID,
					al.DeviceName,
					al.DeviceType,
					al.ConnectionAddress as DeviceIPAddress,
					al.PrimaryGroupIndex as GroupIndex,
					al.GroupName, 
					al.MessageID,
					mr.DisplayText as MessageEnglishTranslation,
					al.CategoryID as Category,
					cr.DisplayText as CategoryEnglishTranslation,
					al.SeverityID as Severity,
					sr.DisplayText as SeverityEnglishTranslation,
			al.EventDateTime as LogDateTime,
			al.applicationName as ModuleName,
			al.AdditionalData as Other,
			al.ModTimestamp
			from AuditLog al inner join messagerecord mr on al.messageid = mr.messageid
			inner join categoryrecord cr on al.categoryid = cr.categoryid
			inner join severityrecord sr on al.severityid = sr.severityid" );
		}

		/// <summary>
		/// Add the message records that correspond to new log events added in this version.
		/// </summary>
		private void AddLogMessages()
		{
			// These are plain INSERTs rather than the update-then-insert of AddUpdateLogMessage;
			// because of the view's inner join, audit rows with these IDs only show in
			// LogFactsCompleteView once their record exists.
			logDatabase.ExecuteCommand(
				@"INSERT INTO MessageRecord (MessageID, DisplayText, ModTimestamp) VALUES ('200407', 'Device Killed', GetUTCDate());
				   INSERT INTO MessageRecord (MessageID, DisplayText, ModTimestamp) VALUES ('200408', 'Device Locked', GetUTCDate());
				   INSERT INTO MessageRecord (MessageID, DisplayText, ModTimestamp) VALUES ('100070', 'Successful Logout', GetUTCDate());
				   INSERT INTO MessageRecord (MessageID, DisplayText, ModTimestamp) VALUES ('904008', 'Unable To Send Log Alert', GetUTCDate());" );
		}

		/// <summary>
		/// Creates the indexes required to support alerts functionality.
		/// </summary>
		private void AddAlertsIndexes()
		{
			// The timeout is raised on the log driver before the batch because each statement
			// builds an index over the whole AuditLog table.
			logDatabase.SetTimeout( 1000 );

			// Five single-column nonclustered indexes are created on AuditLog in one batch,
			// covering ModTimestamp, MessageID, PrimaryEnterpriseIndex, PrimaryGroupIndex and
			// SeverityID.
			logDatabase.ExecuteCommand( @"
				-- These indexes exist to support the alerts functionality.
				CREATE NONCLUSTERED INDEX ModTimestamp_Index ON AuditLog ( ModTimestamp ASC )
				CREATE NONCLUSTERED INDEX MessageID_Index ON AuditLog ( MessageID ASC )
				CREATE NONCLUSTERED INDEX PrimaryEnterpriseIndex_Index ON AuditLog ( PrimaryEnterpriseIndex ASC )
				CREATE NONCLUSTERED INDEX PrimaryGroupIndex_Index ON AuditLog ( PrimaryGroupIndex ASC )
				CREATE NONCLUSTERED INDEX SeverityID_Index ON AuditLog ( SeverityID ASC )" );
		}

		/// <summary>
		/// Adds/changes the message records that correspond to new log events added in this version.
		/// </summary>
		private void AddUpdateKALogMessages()
		{
			// Each message goes through the update-then-insert helper, so an ID that already
			// exists gets its text replaced instead of a duplicate insert.
			AddUpdateLogMessage( "900161", "User Failed To Login Using Self Help" );
			AddUpdateLogMessage( "900160", "Password change succeeded" );
			AddUpdateLogMessage( "904010", "AntiVirus files updated" );
			AddUpdateLogMessage( "904011", "Error updating AntiVirus files" );
		}

		/// <summary>
		/// Adds/changes the message record that correspond to the specified new log event added in this version.
		/// </summary>
		private void AddUpdateLogMessage( string messageId, string displayText )
		{
			// The update runs first; only when it reports zero affected rows is the record
			// inserted, so a record that already exists is rewritten rather than added twice.
			if ( logDatabase.ExecuteCommand( "UPDATE MessageRecord SET DisplayText=@DisplayText, ModTimestamp=GetUTCDate() WHERE MessageID=@MessageID;", GetLogMessageParameters( messageId, displayText ) ) == 0 )
			{
				// The parameter list is built afresh for the insert instead of reusing the one the
				// update used.
				logDatabase.ExecuteCommand( "INSERT INTO MessageRecord (MessageID, DisplayText, ModTimestamp) VALUES (@MessageId, @DisplayText, GetUTCDate());", GetLogMessageParameters( messageId, displayText ) );
			}
		}

		/// <summary>
		/// Updates the KillIf log messages.
		/// </summary>
		private void AddUpdateKillLogMessages()
		{
			// The two new records are inserted and the two records added by AddLogMessages are
			// retitled, all in one batch.
			logDatabase.ExecuteCommand(
				@"INSERT INTO MessageRecord (MessageID, DisplayText, ModTimestamp) VALUES ('100071', 'Device Kill Confirmed', GetUTCDate());
								INSERT INTO MessageRecord (MessageID, DisplayText, ModTimestamp) VALUES ('100072', 'Device Lock Confirmed', GetUTCDate());
								UPDATE MessageRecord SET DisplayText = 'Device Kill Issued', ModTimeStamp = GetUTCDate() WHERE MessageID ='200407';
								UPDATE MessageRecord SET DisplayText = 'Device Lock Issued', ModTimeStamp = GetUTCDate() WHERE MessageID ='200408';" );
		}

		private List< DbParameter > GetLogMessageParameters( string messageId, string displayText )
		{
			// A new list is returned on each call, which is why AddUpdateLogMessage calls this
			// once for the update and again for the insert.
			return new List<DbParameter>()
			{
				logDatabase.GetDbParameter( "@MessageId", MAParameterDataType.NVarChar, messageId ),
				logDatabase.GetDbParameter( "@DisplayText", MAParameterDataType.NVarChar, displayText )
			};
		}

		/// <summary>
		/// Adds the stored procedure that reports consecutive failed logon attempts per device.
		/// </summary>
		private void AddConsecutiveFailedLogonAttemptsStoredProcedure()
		{
			// Success events (IsFailure 0) and failure events (IsFailure 1) for the named
			// enterprise after @LastRunDateTime are merged and ordered by device, then time. The
			// loop counts a run of failures per device and records it when the run ends. With a
			// threshold of 3, the device rows F,F,F,S give counts 1,2,3; the S row then records
			// count 3 with the timestamp of the first failure in the run, because this version
			// only sets @LastTimeStamp when a new run starts.
			string storedProcedure =
				@"Create PROC [dbo].[usp_ConsecutiveFailedLoginAttempts]
								@LastRunDateTime DateTime,
								@EnterpriseName nvarchar(255),
								@ConsecFailThreshold int
								AS 

								BEGIN

									SET NOCOUNT ON

									SET FMTONLY OFF

									DECLARE @CurrentDeviceIndex int
									DECLARE @CurrentDeviceName nvarchar(255)
									DECLARE @CurrentMessageID varchar(10)
									DECLARE @CurrentTimeStamp datetime
									DECLARE @LastDeviceIndex int
									DECLARE @LastDeviceName nvarchar(255)
									DECLARE @IsFailure int;
									DECLARE @LastTimeStamp datetime
									DECLARE @FailedCount int;
								

									create table #failedAttempts (DeviceIndex int, DeviceName nvarchar(255), IsFailure bit, ModTimestamp DateTime, FailedCount int);    


									DECLARE AttemptsCursor CURSOR FOR
									select AL.PrimaryDeviceIndex as DeviceIndex,  AL.DeviceName, 0 as IsFailure,      
									AL.EventDateTime as ModTimestamp        from AuditLog AS AL     join MessageRecord mr      on mr.MessageId = al.MessageId 
											   join EnterpriseRecord er      on er.PrimaryEnterpriseIndex = al.PrimaryEnterpriseIndex      and er.EnterpriseName = @EnterpriseName       
									where   al.EventDateTime > @LastRunDateTime         and (mr.MessageID in (100014, 100028, 100029,100030,100031)    
											or mr.MessageID between 900000 and 900107)
									UNION
									select AL.PrimaryDeviceIndex as DeviceIndex,  AL.DeviceName, 1 as IsFailure,      
									AL.EventDateTime as ModTimestamp        from AuditLog AS AL     join MessageRecord mr      on mr.MessageId = al.MessageId 
											   join EnterpriseRecord er      on er.PrimaryEnterpriseIndex = al.PrimaryEnterpriseIndex      and er.EnterpriseName = @EnterpriseName       
									where   al.EventDateTime > @LastRunDateTime         and (mr.MessageID in (100013, 100021, 100022, 100023, 100024, 900156, 900157)   
											or mr.MessageID between 900150 and 900157 or mr.MessageID between 900161 and 900300 )
									order by  al.PrimaryDeviceIndex, al.EventDateTime       

									OPEN AttemptsCursor

									FETCH AttemptsCursor INTO @CurrentDeviceIndex, @CurrentDeviceName, @IsFailure, @CurrentTimeStamp

									SET @FailedCount = 0

									WHILE @@Fetch_Status = 0
										BEGIN

											IF @LastDeviceIndex = @CurrentDeviceIndex and @IsFailure = 1
												SET @FailedCount = @FailedCount + 1
											ELSE
												BEGIN
													IF @FailedCount >= @ConsecFailThreshold 
														INSERT INTO #failedAttempts VALUES (@LastDeviceIndex, @LastDeviceName, 1, @LastTimeStamp, @FailedCount)			
								
													SET @LastDeviceIndex = @CurrentDeviceIndex
													SET @LastDeviceName = @CurrentDeviceName
													SET @LastTimeStamp = @CurrentTimeStamp			
													SET @FailedCount = @IsFailure
												END
											FETCH AttemptsCursor INTO @CurrentDeviceIndex, @CurrentDeviceName, @IsFailure, @CurrentTimeStamp
										END
									CLOSE AttemptsCursor
									DEALLOCATE AttemptsCursor
									
									/*if the last sequence is failures it won't have been added yet.*/
									IF @IsFailure = 1 and @FailedCount >= @ConsecFailThreshold 
										INSERT INTO #failedAttempts VALUES (@LastDeviceIndex, @LastDeviceName, 1, @LastTimeStamp, @FailedCount)			


									SELECT deviceindex, devicename, isfailure, modtimestamp as lastfaildate, failedcount as FailureCount, GETUTCDATE() as ExecutionDateTime from #failedAttempts 

									DROP TABLE #failedAttempts

									SET FMTONLY OFF

									RETURN

								END;";
			// The procedure is created in its own command and the permission is granted in a
			// second command afterward, so the GRANT always targets an existing procedure.
			logDatabase.ExecuteCommand( storedProcedure );
			// EXEC permission goes to the public role; the later ALTER in
			// UpdateConsecutiveFailedLogonAttemptsStoredProcedure keeps this grant, since ALTER
			// PROC keeps a procedure's permissions.
			logDatabase.ExecuteCommand( "GRANT EXEC ON usp_ConsecutiveFailedLoginAttempts TO public" );
		}

		/// <summary>
		/// Fixes incorrect update time.
		/// </summary>
		private void UpdateConsecutiveFailedLogonAttemptsStoredProcedure()
		{
			// This redefines the procedure in place with the same parameters and result columns;
			// the only change is that @LastTimeStamp now advances on every consecutive failure.
			// The worked run F,F,F,S at threshold 3 therefore records the timestamp of the third
			// failure rather than the first.
			string storedProcedure =
				@"Alter PROC [dbo].[usp_ConsecutiveFailedLoginAttempts]
								@LastRunDateTime DateTime,
								@EnterpriseName nvarchar(255),
								@ConsecFailThreshold int
								AS 

								BEGIN

									SET NOCOUNT ON

									SET FMTONLY OFF

									DECLARE @CurrentDeviceIndex int
									DECLARE @CurrentDeviceName nvarchar(255)
									DECLARE @CurrentMessageID varchar(10)
									DECLARE @CurrentTimeStamp datetime
									DECLARE @LastDeviceIndex int
									DECLARE @LastDeviceName nvarchar(255)
									DECLARE @IsFailure int;
									DECLARE @LastTimeStamp datetime
									DECLARE @FailedCount int;
								

									create table #failedAttempts (DeviceIndex int, DeviceName nvarchar(255), IsFailure bit, ModTimestamp DateTime, FailedCount int);    


									DECLARE AttemptsCursor CURSOR FOR
									select AL.PrimaryDeviceIndex as DeviceIndex,  AL.DeviceName, 0 as IsFailure,      
									AL.EventDateTime as ModTimestamp        from AuditLog AS AL     join MessageRecord mr      on mr.MessageId = al.MessageId 
											   join EnterpriseRecord er      on er.PrimaryEnterpriseIndex = al.PrimaryEnterpriseIndex      and er.EnterpriseName = @EnterpriseName       
									where   al.EventDateTime > @LastRunDateTime         and (mr.MessageID in (100014, 100028, 100029,100030,100031)    
											or mr.MessageID between 900000 and 900107)
									UNION
									select AL.PrimaryDeviceIndex as DeviceIndex,  AL.DeviceName, 1 as IsFailure,      
									AL.EventDateTime as ModTimestamp        from AuditLog AS AL     join MessageRecord mr      on mr.MessageId = al.MessageId 
											   join EnterpriseRecord er      on er.PrimaryEnterpriseIndex = al.PrimaryEnterpriseIndex      and er.EnterpriseName = @EnterpriseName       
									where   al.EventDateTime > @LastRunDateTime         and (mr.MessageID in (100013, 100021, 100022, 100023, 100024, 900156, 900157)   
											or mr.MessageID between 900150 and 900157 or mr.MessageID between 900161 and 900300 )
									order by  al.PrimaryDeviceIndex, al.EventDateTime       

									OPEN AttemptsCursor

									FETCH AttemptsCursor INTO @CurrentDeviceIndex, @CurrentDeviceName, @IsFailure, @CurrentTimeStamp

									SET @FailedCount = 0

									WHILE @@Fetch_Status = 0
										BEGIN

											IF @LastDeviceIndex = @CurrentDeviceIndex and @IsFailure = 1
												BEGIN
													SET @FailedCount = @FailedCount + 1
													SET @LastTimeStamp = @CurrentTimeStamp
												END
											ELSE
												BEGIN
													IF @FailedCount >= @ConsecFailThreshold 
														INSERT INTO #failedAttempts VALUES (@LastDeviceIndex, @LastDeviceName, 1, @LastTimeStamp, @FailedCount)			
								
													SET @LastDeviceIndex = @CurrentDeviceIndex
													SET @LastDeviceName = @CurrentDeviceName
													SET @LastTimeStamp = @CurrentTimeStamp			
													SET @FailedCount = @IsFailure
												END
											FETCH AttemptsCursor INTO @CurrentDeviceIndex, @CurrentDeviceName, @IsFailure, @CurrentTimeStamp
										END
									CLOSE AttemptsCursor
									DEALLOCATE AttemptsCursor
									
									/*if the last sequence is failures it won't have been added yet.*/
									IF @IsFailure = 1 and @FailedCount >= @ConsecFailThreshold 
										INSERT INTO #failedAttempts VALUES (@LastDeviceIndex, @LastDeviceName, 1, @LastTimeStamp, @FailedCount)			


									SELECT deviceindex, devicename, isfailure, modtimestamp as lastfaildate, failedcount as FailureCount, GETUTCDATE() as ExecutionDateTime from #failedAttempts 

									DROP TABLE #failedAttempts

									SET FMTONLY OFF

									RETURN

								END;";
			// There is no second GRANT here because ALTER keeps the permission granted when the
			// procedure was created.
			logDatabase.ExecuteCommand( storedProcedure );
		}

		/// <summary>
		/// The text for all audit log messages was reviewed and corrected.
		/// </summary>
		private void UpdateAuditLogMessages()
		{
			// Each UPDATE changes the DisplayText of one message ID and leaves ModTimestamp as it
			// was; an ID with no record is matched by nothing and no record is inserted.
			logDatabase.ExecuteCommand(
				@"UPDATE MessageRecord SET DisplayText = 'PDA to Desktop Sync Authentication failed, no Device ID was found for this PDA device' WHERE MESSAGEID= '100001';
					UPDATE MessageRecord SET DisplayText = 'Restored Application MBR' WHERE MESSAGEID= '400007';
					UPDATE MessageRecord SET DisplayText = 'Application Startup' WHERE MESSAGEID= '402000';
					UPDATE MessageRecord SET DisplayText = 'Application Shutdown' WHERE MESSAGEID= '402001';
					UPDATE MessageRecord SET DisplayText = 'System Pre-boot Kernel Deleted' WHERE MESSAGEID= '400012';
					UPDATE MessageRecord SET DisplayText = 'Update was successful in the Pre-boot.' WHERE MESSAGEID= '600001';
					UPDATE MessageRecord SET DisplayText = 'Pre-boot Update failed' WHERE MESSAGEID= '600002';" );
		}
	}
}
