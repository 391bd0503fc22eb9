/*
 * Tests DeviceAttributeMigrator and PolicyDataTypeRangeMigrator directly, on a hand-built
 * CydaNiaDB that holds only the tables they read. Legacy creates that database on a fresh
 * SqlServer, runs the given SQL in it and returns an open sa connection, which each test
 * disconnects at its end. Policies is the shared schema and data for the policy migrations: one
 * enterprise, group 7 under it, and three policies of different data types.
 */
using System;
using CydaNia.Data;
using CydaNia.Data.AdminTypes.Device;
using CydaNia.PS.Database.Upgrade._3_1_2;
using CydaNia.PS.Database.Upgrade._3_1_3;
using Xunit;

namespace PolicyServerSetup.Tests.Database
{
	/// <summary>
	/// The migrators that the 3.1.3 step (DatabaseUpgradeTo_3_1_3) runs on the rows of a database before 3.1.3.
	/// </summary>
	public class LegacyMigrationTests
	{
		/// <summary>
		/// Policy 10 is Complex, 11 is a multiple-value String, and 12 is a Number whose range
		/// holds 'x'. GroupPolicy has an identity key, and its HMAC column is nullable.
		/// </summary>
		private const string Policies = @"
CREATE TABLE Enterprise (EnterpriseIndex int NOT NULL PRIMARY KEY, DeviceID nvarchar(255) NULL);
INSERT INTO Enterprise VALUES (1, 'A3C5E9F1-0000-4000-8000-000000000001');
CREATE TABLE CydaNiaGroup (GroupIndex int NOT NULL PRIMARY KEY, EnterpriseIndex int NOT NULL);
INSERT INTO CydaNiaGroup VALUES (7, 1);
CREATE TABLE Policy (PolicyIndex int NOT NULL PRIMARY KEY, PolicyDataTypeTemp nvarchar(50) NULL, PolicySubType nvarchar(50) NULL,
    PolicyMultipleValue bit NOT NULL, PolicyRange nvarchar(4000) NULL);
INSERT INTO Policy VALUES (10, 'Complex', NULL, 0, 'Yes,No'), (11, 'String', NULL, 1, '255'), (12, 'Number', NULL, 0, '1,x');
CREATE TABLE EnterprisePolicy (ValueIndex int NOT NULL, EnterpriseIndex int NOT NULL, PolicyIndex int NOT NULL, ArrayIndex int NOT NULL,
    PolicyValue nvarchar(4000) NULL, PolicyRange nvarchar(4000) NULL, ComplexParentIndex int NOT NULL);
CREATE TABLE GroupPolicy (ValueIndex int IDENTITY(1,1) NOT NULL PRIMARY KEY, EnterpriseIndex int NULL, GroupIndex int NULL, PolicyIndex int NOT NULL,
    ArrayIndex int NOT NULL DEFAULT 1, ComplexParentIndex int NULL, PolicyValue nvarchar(4000) NULL, PolicyRange nvarchar(4000) NULL,
    PolicyValueHmac varbinary(32) NULL, ModTimestamp datetime NULL);
";

		/// <summary>
		/// Each test calls this once, since it creates CydaNiaDB on the server. The caller must
		/// disconnect the connection it returns.
		/// </summary>
		private static SQLDatabase Legacy(SqlServer server, string sql)
		{
			SqlServer.Query(server.Sa, "master", "CREATE DATABASE CydaNiaDB");
			SqlServer.Query(server.Sa, "CydaNiaDB", sql);
			var primary = new SQLDatabase("CydaNiaDB", "sa", SqlServer.SaPassword, server.Name, false);
			primary.ConnectToDatabase();
			return primary;
		}

		[Fact]
		public void ADeviceWithOnlyAKillStatusGetsIt()
		{
			using (var server = new SqlServer())
			{
				// Device 1 has a KillStatus of 'Issued' and no Encrypted attribute row.
				var primary = Legacy(server, @"
CREATE TABLE Attributes (AttributeIndex int NOT NULL PRIMARY KEY, AttributeName nvarchar(255) NOT NULL, AttributeCategory nvarchar(255) NULL);
INSERT INTO Attributes VALUES (1, 'Encrypted', 'FullDiskEncryption'), (2, 'KillStatus', 'FullDiskEncryption');
CREATE TABLE DeviceAttributes (DeviceIndex int NOT NULL, AttributeIndex int NOT NULL, AttributeValue nvarchar(255) NULL);
INSERT INTO DeviceAttributes VALUES (1, 2, 'Issued');
CREATE TABLE Device (DeviceIndex int NOT NULL PRIMARY KEY, DeviceStatus int NOT NULL, EncryptionStatus int NULL, ModTimestamp datetime NULL);
INSERT INTO Device (DeviceIndex, DeviceStatus) VALUES (1, 0);");

				new DeviceAttributeMigrator(primary).MigrateDeviceAttributes();

				// The status is read as an int and compared with the value of OutForKill.
				Assert.Equal((int)DeviceStatus.OutForKill, primary.SelectValue<int>("SELECT DeviceStatus FROM Device WHERE DeviceIndex = 1"));
				primary.DisconnectFromDatabase();
			}
		}

		[Fact]
		public void EachComplexParentKeepsTheArrayOfItsChild()
		{
			using (var server = new SqlServer())
			{
				// Two enterprise rows of complex policy 10 (ValueIndex 1 and 2, parent -1) each
				// own one child of policy 11, through ComplexParentIndex 1 and 2.
				var primary = Legacy(server, Policies + @"
INSERT INTO EnterprisePolicy VALUES (1, 1, 10, 1, 'Yes', '', -1), (2, 1, 10, 2, 'Yes', '', -1), (3, 1, 11, 1, 'a', '', 1), (4, 1, 11, 1, 'b', '', 2);");

				new PolicyDataTypeRangeMigrator(primary).MigrateEnterprisePolicies();

				// Two distinct parents among the migrated children means neither child was moved
				// under the other's parent.
				Assert.Equal(2, primary.SelectValue<int>("SELECT COUNT(DISTINCT ComplexParentIndex) FROM GroupPolicy WHERE PolicyIndex = 11"));
				primary.DisconnectFromDatabase();
			}
		}

		[Fact]
		public void AValueThatCannotBeConvertedStopsTheMigration()
		{
			using (var server = new SqlServer())
			{
				// Policy 12's value '3' is in both tables, under a range that holds 'x'.
				var primary = Legacy(server, Policies + @"
INSERT INTO EnterprisePolicy VALUES (1, 1, 12, 1, '3', '', -1);
INSERT INTO GroupPolicy (EnterpriseIndex, GroupIndex, PolicyIndex, ComplexParentIndex, PolicyValue, PolicyRange) VALUES (1, 7, 12, -1, '3', '');");
				var migrator = new PolicyDataTypeRangeMigrator(primary);

				// Both migrations throw FormatException instead of skipping the row.
				Assert.IsType<FormatException>(Record.Exception(() => migrator.MigrateGroupPolicies()));
				Assert.IsType<FormatException>(Record.Exception(() => migrator.MigrateEnterprisePolicies()));
				// The seeded group row is still the only one and still has no HMAC, so the failure
				// left it as it was.
				Assert.Equal(1, primary.SelectValue<int>("SELECT COUNT(*) FROM GroupPolicy"));
				Assert.Equal(DBNull.Value, primary.SelectValue("SELECT PolicyValueHmac FROM GroupPolicy"));
				primary.DisconnectFromDatabase();
			}
		}
	}
}
