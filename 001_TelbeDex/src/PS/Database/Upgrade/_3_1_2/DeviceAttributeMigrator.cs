/*
 * Moves encryption and kill-status values stored as generic device attributes onto columns of the
 * Device table, then deletes attribute rows that are no longer needed. MigrateDeviceAttributes
 * reads one joined result sorted by device and attribute name. It walks that result, pairing each
 * device's rows, turns the text values into enum values and issues one UPDATE per device.
 * DeleteUnusedAttributes removes every attribute whose category is not 'DeviceAttributes',
 * including the 'DataArmor' and 'FullDiskEncryption' ones the migration reads, so the migration
 * has to run before it.
 */
using System.Data;
using CydaNia.Data;
using CydaNia.Data.AdminTypes.Device;

namespace CydaNia.PS.Database.Upgrade._3_1_2
{
	class DeviceAttributeMigrator
	{
		private readonly IDatabaseClass _primaryDatabase;

		internal DeviceAttributeMigrator(IDatabaseClass primaryDatabase)
		{
			_primaryDatabase = primaryDatabase;
		}

		/// <summary>
		/// Copies the encryption and kill status attributes into each device record.
		/// </summary>
		public virtual void MigrateDeviceAttributes()
		{

			DataSet attributeReportData = GetDeviceAttributesToMigrate();

			// The index is advanced inside the loop body rather than in the for header, because
			// one pass may consume one or two rows of the same device.
			var recordsCount = attributeReportData.Tables[0].Rows.Count;
			for (var i = 0; recordsCount > i; )
			{
				var currentRow = attributeReportData.Tables[0].Rows[i++];
				var currentDeviceIndex = (int)currentRow["DeviceIndex"];
				// The first row is read for both values: an 'Encrypted' row gives its encryption
				// status and, for now, the device's current DeviceStatus, while a lone
				// 'KillStatus' row gives encryption No.
				var currentEncryptionStatus = GetEncryptionStatus(currentRow);

#pragma warning disable 612
                var currentDeviceStatus = GetKillStatus(currentRow);
#pragma warning restore 612

				//a 'Kill Status' record appears right after an 'Encrypted' status record;
				//advancing to confirm the record is a Kill Status record before grabbing the kill status attribute
				if (recordsCount > i)
				{
					currentRow = attributeReportData.Tables[0].Rows[i];

					// Example: rows (7, Encrypted, yes), (7, KillStatus, issued), (9, KillStatus,
					// confirmed) give device 7 Yes and OutForKill, and device 9 No and Killed.
					if (currentDeviceIndex == (int)currentRow["DeviceIndex"])
					{
						currentDeviceStatus = GetKillStatus(currentRow);
						// Skipping the consumed row keeps it from being handled again as if it
						// started a new device.
						i++;
					}
				}

				UpdateDeviceRecord(currentDeviceIndex, currentEncryptionStatus, currentDeviceStatus);

			}
		}

		public void DeleteUnusedAttributes()
		{
			// Child DeviceAttributes rows are removed before the Attributes rows they point to. In
			// SQL, <> is not true for a NULL AttributeCategory, so attributes with no category
			// survive both statements.
			_primaryDatabase.ExecuteCommand(@"DELETE FROM DeviceAttributes WHERE AttributeIndex in 
								(SELECT AttributeIndex FROM Attributes WHERE AttributeCategory <> 'DeviceAttributes');
								DELETE FROM Attributes WHERE AttributeCategory <> 'DeviceAttributes';");
		}

		/// <summary>
		/// Removes 'DataArmor Version' from the attributes table
		/// </summary>
		public void MigrateAttributesName()
		{
			var attributeIndex = _primaryDatabase.SelectValue<int?>(@"SELECT AttributeIndex FROM Attributes WHERE AttributeName = 'DataArmor Version'");

			// When the attribute is already absent nothing is deleted, so a second run has no
			// effect.
			if (!attributeIndex.HasValue)
			{
				return;
			}
			var parameters = new System.Collections.Generic.List<System.Data.Common.DbParameter>();

			parameters.Add(_primaryDatabase.GetDbParameter("@AttributeIndex", MAParameterDataType.Int, attributeIndex.Value));

			// Same child-before-parent order as in DeleteUnusedAttributes.
			_primaryDatabase.ExecuteCommand(@"DELETE FROM DeviceAttributes 
                                              WHERE AttributeIndex = @AttributeIndex;
                                       DELETE FROM Attributes 
                                              WHERE AttributeIndex = @AttributeIndex;", parameters);
		}

		/// <summary>
		/// The comparison is case-insensitive through ToLower. A row that is not 'KillStatus', or
		/// whose value is neither "issued" nor "confirmed", keeps the device's existing
		/// DeviceStatus from the query.
		/// </summary>
		private DeviceStatus GetKillStatus(DataRow dr)
		{
			if (dr["AttributeName"].ToString() == "KillStatus")
			{
				var killStatus = dr["AttributeValue"].ToString().ToLower();
				if (killStatus == "issued")
				{
					return DeviceStatus.OutForKill;
				}
				if (killStatus == "confirmed")
				{
					return DeviceStatus.Killed;
				}
			}
			return (DeviceStatus)dr["DeviceStatus"];
		}
		/// <summary>
		/// Also case-insensitive: "inprogress" maps to InProgress, "yes" or "true" to Yes, and
		/// anything else, including rows that are not 'Encrypted', to No.
		/// </summary>
		private EncryptionStatus GetEncryptionStatus(DataRow dr)
		{
			if (dr["AttributeName"].ToString() == "Encrypted")
			{
				var status = dr["AttributeValue"].ToString().ToLower();
				if (status == "inprogress")
				{
					return EncryptionStatus.InProgress;
				}
				else if (status == "yes" || status == "true")
				{
					return EncryptionStatus.Yes;
				}
			}
			return EncryptionStatus.No;
		}

		private DataSet GetDeviceAttributesToMigrate()
		{
			// The inner join to Device drops attribute rows whose device does not exist, and the
			// ORDER BY is what the pairing loop in MigrateDeviceAttributes depends on.
			return _primaryDatabase.SelectQuery(@"SELECT a.AttributeName, da.AttributeValue, da.DeviceIndex, d.DeviceStatus 
								FROM Attributes a inner join DeviceAttributes da on a.AttributeIndex = da.AttributeIndex
									inner join Device d on d.DeviceIndex = da.DeviceIndex
								WHERE a.AttributeName in ('Encrypted','KillStatus') and ( a.AttributeCategory = 'DataArmor' or a.AttributeCategory = 'FullDiskEncryption' )
								ORDER BY da.DeviceIndex, a.AttributeName;");
		}

		private void UpdateDeviceRecord(int currentDeviceIndex, EncryptionStatus currentEncryptionStatus, DeviceStatus currentDeviceStatus)
		{
			System.Collections.Generic.List<System.Data.Common.DbParameter> parameters =
				new System.Collections.Generic.List<System.Data.Common.DbParameter>();

			parameters.Add(_primaryDatabase.GetDbParameter("@EncryptionStatus", MAParameterDataType.Int, (int)currentEncryptionStatus));
			parameters.Add(_primaryDatabase.GetDbParameter("@DeviceStatus", MAParameterDataType.Int, (int)currentDeviceStatus));
			parameters.Add(_primaryDatabase.GetDbParameter("@DeviceIndex", MAParameterDataType.Int, currentDeviceIndex));

			// Both status columns are always written. ModTimeStamp takes the database server's UTC
			// time from GetUtcDate.
			_primaryDatabase.ExecuteCommand(@"UPDATE Device SET EncryptionStatus = @EncryptionStatus, DeviceStatus = @DeviceStatus, ModTimeStamp = GetUtcDate() WHERE DeviceIndex = @DeviceIndex", parameters);
		}
	}
}
