/*
 * Computes and rewrites the integrity HMACs of audit log rows. CalculateHmac encodes a record's
 * fields in a fixed order and hashes them with the key that Key picks. UpdateAuditLogRecord writes
 * those fields together with a fresh HMAC over them, so a row and its HMAC come from one record
 * object. Both key caches last as long as the instance, so the primary database is queried at most
 * once per enterprise index.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.Audit;
using CydaNia.Data.ClientTypes.Device;

namespace CydaNia.Data.DataProcessor.Audit
{
    /// <summary>
    /// Protects the records of the log database's AuditLog table against tampering, and rewrites them.
    /// A record's IntegrityHmac is an HMAC-SHA256 over all its fields, keyed, like the policy HMACs, by the device
    /// ID of the record's enterprise in the primary database; a record without an enterprise row (index -1,
    /// -3, NULL, or a removed enterprise) is keyed by the device ID of the server that wrote it.
    /// The client version and the administrator connection identify the caller, as for every data processor;
    /// this work does not depend on them.
    /// </summary>
    public class AuditLogDataProcessor
    {
        private readonly IDatabaseClass _primaryDatabase;
        private readonly IDatabaseClass _logDatabase;
        /// <summary>
        /// Holds the key for each enterprise index, derived from that enterprise's DeviceID. Null
        /// is stored when the row or its DeviceID is missing, so that index is not queried again
        /// and its records fall back to the server key.
        /// </summary>
        private readonly Dictionary<int, byte[]> _enterpriseKeys = new Dictionary<int, byte[]>();
        /// <summary>
        /// Holds the key for each server device ID text, for records without an enterprise key. A
        /// null ServerDeviceId is cached under the empty text.
        /// </summary>
        private readonly Dictionary<string, byte[]> _serverKeys = new Dictionary<string, byte[]>();

        public AuditLogDataProcessor(ClientCommVersion clientCommVersion, IDatabaseClass primaryDatabase, IDatabaseClass logDatabase, AdminConnectionInfo adminConnectionInfo)
        {
            _primaryDatabase = primaryDatabase;
            _logDatabase = logDatabase;
        }

        /// <summary>The 32-byte HMAC the record's IntegrityHmac column holds.</summary>
        public byte[] CalculateHmac(LogRecord record)
        {
            // The writer's using block ends before hashing, so all of its output reaches the
            // stream. Disposing the writer also closes the MemoryStream, whose ToArray still
            // returns the written bytes after closing.
            using (var stream = new MemoryStream())
            {
                // Each field as length-prefixed UTF-8 text; NULL and empty text are the same
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    // BinaryWriter.Write(string) puts a length before the UTF-8 bytes, so field
                    // boundaries cannot shift: "ab","c" encodes as 02 61 62 01 63 and "a","bc" as
                    // 01 61 02 62 63. Changing the order or set of fields changes every HMAC.
                    writer.Write(Text(record.AuditLogIndex));
                    writer.Write(record.ServerDeviceId ?? string.Empty);
                    writer.Write(record.ServerName ?? string.Empty);
                    writer.Write(record.ServerAddress ?? string.Empty);
                    // ModuleName is the value that UpdateAuditLogRecord writes to the
                    // ApplicationName column.
                    writer.Write(record.ModuleName ?? string.Empty);
                    writer.Write(Text(record.PrimaryEnterpriseIndex));
                    writer.Write(record.EnterpriseName ?? string.Empty);
                    writer.Write(Text(record.PrimaryGroupIndex));
                    writer.Write(record.GroupName ?? string.Empty);
                    writer.Write(Text(record.PrimaryUserIndex));
                    writer.Write(record.UserID ?? string.Empty);
                    writer.Write(record.UserDisplayName ?? string.Empty);
                    writer.Write(Text(record.UserType));
                    writer.Write(Text(record.PrimaryDeviceIndex));
                    writer.Write(record.DeviceID ?? string.Empty);
                    writer.Write(record.DeviceName ?? string.Empty);
                    writer.Write(record.DeviceTypeDisplay ?? string.Empty);
                    writer.Write(Text(record.AdminPrimaryUserIndex));
                    writer.Write(record.AdminUserID ?? string.Empty);
                    writer.Write(record.MessageId ?? string.Empty);
                    writer.Write(record.CategoryId ?? string.Empty);
                    writer.Write(record.SeverityId ?? string.Empty);
                    writer.Write(Text(record.EventDateTime));
                    writer.Write(record.ConnectionAddress ?? string.Empty);
                    // UpdateAuditLogRecord writes AdditionalData as empty text rather than NULL
                    // when it is absent, so the stored row matches what is hashed here.
                    writer.Write(record.AdditionalData ?? string.Empty);
                }

                // The 32-byte key comes from Key, which may query the primary database. A record
                // keyed by enterprise and one keyed by server get different HMACs for the same
                // fields.
                using (var hmac = new HMACSHA256(Key(record)))
                {
                    return hmac.ComputeHash(stream.ToArray());
                }
            }
        }

        /// <summary>Writes the record's fields and a new HMAC over them into its AuditLog row.</summary>
        public void UpdateAuditLogRecord(LogRecord record)
        {
            // The HMAC parameter is computed from the same record as the rest of this list, so
            // changing a field after building the list would store fields that no longer match
            // their HMAC.
            var parameters = new List<DbParameter>
            {
                _logDatabase.GetDbParameter("@AuditLogIndex", MAParameterDataType.Int, record.AuditLogIndex),
                _logDatabase.GetDbParameter("@ServerDeviceID", MAParameterDataType.NVarChar, record.ServerDeviceId),
                _logDatabase.GetDbParameter("@ServerName", MAParameterDataType.NVarChar, record.ServerName),
                _logDatabase.GetDbParameter("@ServerAddress", MAParameterDataType.NVarChar, record.ServerAddress),
                _logDatabase.GetDbParameter("@ApplicationName", MAParameterDataType.NVarChar, record.ModuleName),
                _logDatabase.GetDbParameter("@PrimaryEnterpriseIndex", MAParameterDataType.Int, record.PrimaryEnterpriseIndex),
                _logDatabase.GetDbParameter("@EnterpriseName", MAParameterDataType.NVarChar, record.EnterpriseName),
                _logDatabase.GetDbParameter("@PrimaryGroupIndex", MAParameterDataType.Int, record.PrimaryGroupIndex),
                _logDatabase.GetDbParameter("@GroupName", MAParameterDataType.NVarChar, record.GroupName),
                _logDatabase.GetDbParameter("@PrimaryUserIndex", MAParameterDataType.Int, record.PrimaryUserIndex),
                _logDatabase.GetDbParameter("@UserID", MAParameterDataType.NVarChar, record.UserID),
                _logDatabase.GetDbParameter("@UserDisplayName", MAParameterDataType.NVarChar, record.UserDisplayName),
                _logDatabase.GetDbParameter("@UserType", MAParameterDataType.Int, record.UserType),
                _logDatabase.GetDbParameter("@PrimaryDeviceIndex", MAParameterDataType.Int, record.PrimaryDeviceIndex),
                _logDatabase.GetDbParameter("@DeviceID", MAParameterDataType.NVarChar, record.DeviceID),
                _logDatabase.GetDbParameter("@DeviceName", MAParameterDataType.NVarChar, record.DeviceName),
                _logDatabase.GetDbParameter("@DeviceTypeDisplay", MAParameterDataType.NVarChar, record.DeviceTypeDisplay),
                _logDatabase.GetDbParameter("@AdminPrimaryUserIndex", MAParameterDataType.Int, record.AdminPrimaryUserIndex),
                _logDatabase.GetDbParameter("@AdminUserID", MAParameterDataType.NVarChar, record.AdminUserID),
                _logDatabase.GetDbParameter("@MessageID", MAParameterDataType.NVarChar, record.MessageId),
                _logDatabase.GetDbParameter("@CategoryID", MAParameterDataType.NVarChar, record.CategoryId),
                _logDatabase.GetDbParameter("@SeverityID", MAParameterDataType.NVarChar, record.SeverityId),
                _logDatabase.GetDbParameter("@EventDateTime", MAParameterDataType.DateTime, record.EventDateTime),
                _logDatabase.GetDbParameter("@ConnectionAddress", MAParameterDataType.NVarChar, record.ConnectionAddress),
                _logDatabase.GetDbParameter("@AdditionalDataDisplay", MAParameterDataType.NVarChar, record.AdditionalData ?? string.Empty),
                _logDatabase.GetDbParameter("@IntegrityHmac", MAParameterDataType.VarBinary, CalculateHmac(record))
            };

            // The database sets ModTimestamp, and that column is not part of the HMAC, so
            // rewriting it never makes a row's HMAC stale.
            int updated = _logDatabase.ExecuteCommand(@"UPDATE AuditLog SET ServerDeviceID = @ServerDeviceID, ServerName = @ServerName,
                    ServerAddress = @ServerAddress, ApplicationName = @ApplicationName, PrimaryEnterpriseIndex = @PrimaryEnterpriseIndex,
                    EnterpriseName = @EnterpriseName, PrimaryGroupIndex = @PrimaryGroupIndex, GroupName = @GroupName,
                    PrimaryUserIndex = @PrimaryUserIndex, UserID = @UserID, UserDisplayName = @UserDisplayName, UserType = @UserType,
                    PrimaryDeviceIndex = @PrimaryDeviceIndex, DeviceID = @DeviceID, DeviceName = @DeviceName,
                    DeviceTypeDisplay = @DeviceTypeDisplay, AdminPrimaryUserIndex = @AdminPrimaryUserIndex, AdminUserID = @AdminUserID,
                    MessageID = @MessageID, CategoryID = @CategoryID, SeverityID = @SeverityID, EventDateTime = @EventDateTime,
                    ConnectionAddress = @ConnectionAddress, AdditionalDataDisplay = @AdditionalDataDisplay,
                    IntegrityHmac = @IntegrityHmac, ModTimestamp = GetUTCDate()
                WHERE AuditLogIndex = @AuditLogIndex", parameters);
            // No row matched the index. The throw also ends CheckLogIntegrity's replacement loop,
            // so compromised records after this one stay as they are.
            if (updated == 0)
            {
                throw new InvalidOperationException("The audit log has no record " + record.AuditLogIndex + " to update.");
            }
        }

        private byte[] Key(LogRecord record)
        {
            byte[] key;
            // A record with no enterprise index skips the database and uses the server key.
            if (record.PrimaryEnterpriseIndex.HasValue)
            {
                int enterpriseIndex = record.PrimaryEnterpriseIndex.Value;
                if (!_enterpriseKeys.TryGetValue(enterpriseIndex, out key))
                {
                    object deviceId = _primaryDatabase.SelectValue("SELECT DeviceID FROM Enterprise WHERE EnterpriseIndex = @EnterpriseIndex",
                        new List<DbParameter> { _primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex) });
                    // The DeviceID is hashed as the text its ToString gives, so the key depends on
                    // that text form. No row, or a NULL value, gives no key.
                    key = deviceId == null || deviceId is DBNull ? null : KeyOf(deviceId.ToString());
                    _enterpriseKeys[enterpriseIndex] = key;
                }
                if (key != null)
                {
                    return key;
                }
            }

            string serverDeviceId = record.ServerDeviceId ?? string.Empty;
            if (!_serverKeys.TryGetValue(serverDeviceId, out key))
            {
                key = KeyOf(serverDeviceId);
                _serverKeys[serverDeviceId] = key;
            }
            return key;
        }

        /// <summary>
        /// The key is the SHA-256 of the text's UTF-16 little-endian bytes, 32 bytes long. The text
        /// is not case-folded, so "ABC" and "abc" give different keys.
        /// </summary>
        private static byte[] KeyOf(string deviceId)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.Unicode.GetBytes(deviceId));
            }
        }

        /// <summary>
        /// Invariant culture keeps the digits and the minus sign of a value such as -1 the same
        /// whatever culture the thread runs in, so the HMAC does not vary with it.
        /// </summary>
        private static string Text(int? value)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>The time as the AuditLog's datetime column keeps it (1/300 second), so that a record read back hashes the same.</summary>
        private static string Text(DateTime? value)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }
            DateTime time = value.Value;
            // Only times within SqlDateTime's range are rounded, since SqlDateTime would throw on
            // others; times outside it are hashed as they are.
            if (time >= SqlDateTime.MinValue.Value && time <= SqlDateTime.MaxValue.Value)
            {
                // Rounds to the nearest 1/300 second: 12:00:00.002 becomes 12:00:00.0033333, the
                // value the datetime column returns.
                time = new SqlDateTime(time).Value;
            }
            // Ticks, rather than a formatted date, keep full precision and carry no culture.
            // DateTimeKind is not part of the ticks, so a UTC time and a local time with the same
            // ticks hash alike.
            return time.Ticks.ToString(CultureInfo.InvariantCulture);
        }
    }
}
