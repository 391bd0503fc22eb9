using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.Audit;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Device;
using CydaNia.Data.DataProcessor.Audit;
using CydaNia.Diagnostics;

namespace CydaNia.Data.Audit
{
    /// <summary>
    /// The audit log of a Policy Server: the AuditLog table of the log database, whose records are protected by
    /// HMACs keyed from the primary database (see AuditLogDataProcessor).
    /// </summary>
    public class AuditLog
    {
        private const int PageSize = 1000;
        private const int NotRecordedIndex = -1;

        // The IDs the log has always given a record that fails its integrity check (usp_UpdateCompromisedAuditRecord)
        private const string CompromisedMessageId = "000000";
        private const string CompromisedCategoryId = "100000";
        private const string CompromisedSeverityId = "100008";

        private readonly IDatabaseClass _primaryDatabase;
        private readonly IDatabaseClass _logDatabase;

        public AuditLog(IDatabaseClass primaryDatabase, IDatabaseClass logDatabase)
        {
            _primaryDatabase = primaryDatabase;
            _logDatabase = logDatabase;
        }

        /// <summary>
        /// Checks the HMAC of every AuditLog record. A record whose HMAC is missing or does not match its fields is
        /// replaced by a record marked "Integrity Compromised", written by this server now, with a new HMAC; so the
        /// log holds only records it can vouch for, and a later rewrite of a record cannot hide that it was altered.
        /// </summary>
        public void CheckLogIntegrity()
        {
            var processor = new AuditLogDataProcessor(ClientCommVersion.V7_0, _primaryDatabase, _logDatabase, new AdminConnectionInfo());
            var compromised = new List<int>();
            int lastIndex = int.MinValue;
            DataSet page;

            do
            {
                page = _logDatabase.SelectQuery(@"SELECT TOP " + PageSize + @" AuditLogIndex, ServerDeviceID, ServerName, ServerAddress, ApplicationName,
                        PrimaryEnterpriseIndex, EnterpriseName, PrimaryGroupIndex, GroupName, PrimaryUserIndex, UserID, UserDisplayName, UserType,
                        PrimaryDeviceIndex, DeviceID, DeviceName, DeviceTypeDisplay, AdminPrimaryUserIndex, AdminUserID, MessageID, CategoryID, SeverityID,
                        EventDateTime, ConnectionAddress, AdditionalDataDisplay, IntegrityHmac
                    FROM AuditLog WHERE AuditLogIndex > @LastIndex ORDER BY AuditLogIndex",
                    new List<DbParameter> { _logDatabase.GetDbParameter("@LastIndex", MAParameterDataType.Int, lastIndex) });

                foreach (DataRow row in page.Tables[0].Rows)
                {
                    var record = new LogRecord(row);
                    lastIndex = record.AuditLogIndex;
                    if (!SameBytes(row["IntegrityHmac"] as byte[], processor.CalculateHmac(record)))
                    {
                        compromised.Add(record.AuditLogIndex);
                    }
                }
            }
            while (page.Tables[0].Rows.Count == PageSize);

            if (compromised.Count == 0)
            {
                return;
            }

            Logging.Post(TraceCategory.AuditLog, ActivityLogLevel.Warning, TraceMessage.GenericMessage,
                string.Format(CultureInfo.CurrentCulture, ServerSharedResources.AuditLogRecordsCompromised, compromised.Count));

            foreach (int auditLogIndex in compromised)
            {
                processor.UpdateAuditLogRecord(CompromisedRecord(auditLogIndex));
            }
        }

        private static LogRecord CompromisedRecord(int auditLogIndex)
        {
            ServerInfo server = ServerInfo.LocalServer;
            string compromised = ServerSharedResources.AuditLogIntegrityCompromised;
            return new LogRecord(server.DeviceID.ToString(), server.Name, server.IPAddress)
            {
                AuditLogIndex = auditLogIndex,
                ModuleName = MaFormat.FormatEnum(BrandedResources.ResourceManager, CydaNiaApplication.PolicyServer),
                PrimaryEnterpriseIndex = NotRecordedIndex,
                EnterpriseName = compromised,
                PrimaryGroupIndex = NotRecordedIndex,
                GroupName = compromised,
                PrimaryUserIndex = NotRecordedIndex,
                UserID = compromised,
                UserDisplayName = compromised,
                UserType = NotRecordedIndex,
                PrimaryDeviceIndex = NotRecordedIndex,
                DeviceID = compromised,
                DeviceName = compromised,
                DeviceTypeDisplay = compromised,
                AdminPrimaryUserIndex = NotRecordedIndex,
                AdminUserID = compromised,
                MessageId = CompromisedMessageId,
                CategoryId = CompromisedCategoryId,
                SeverityId = CompromisedSeverityId,
                EventDateTime = DateTime.UtcNow,
                ConnectionAddress = compromised,
                AdditionalData = ServerSharedResources.AuditLogRecordReplaced
            };
        }

        private static bool SameBytes(byte[] stored, byte[] calculated)
        {
            if (stored == null || stored.Length != calculated.Length)
            {
                return false;
            }
            for (int i = 0; i < stored.Length; i++)
            {
                if (stored[i] != calculated[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
