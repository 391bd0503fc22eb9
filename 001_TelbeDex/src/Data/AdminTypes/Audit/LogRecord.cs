/*
 * Holds one audit-log entry. One constructor sets only the writing server's identity for a new
 * entry, and the other copies every column of an AuditLog result row. Nullable columns go through
 * Text and Number, which turn DBNull into null. Category and Severity are typed views over the
 * six-digit ID strings, converting through the two Id overloads in opposite directions, so setting
 * either one rewrites its ID text.
 */
using System;
using System.Data;
using System.Globalization;
using CydaNia.Data.ClientTypes.Audit;

namespace CydaNia.Data.AdminTypes.Audit
{
    /// <summary>
    /// One record of the log database's AuditLog table. The indexes, the user type and the event time are
    /// null where the table holds NULL. MessageId, CategoryId and SeverityId are the six-digit IDs of the
    /// MessageRecord, CategoryRecord and SeverityRecord tables.
    /// </summary>
    public class LogRecord
    {
        /// <summary>A new record written by the given server.</summary>
        public LogRecord(string serverDeviceId, string serverName, string serverAddress)
        {
            ServerDeviceId = serverDeviceId;
            ServerName = serverName;
            ServerAddress = serverAddress;
        }

        /// <summary>The record a row of AuditLog holds (current columns: DeviceTypeDisplay, AdditionalDataDisplay).</summary>
        public LogRecord(DataRow row)
        {
            // This is converted without a DBNull check, so the row must hold a value here;
            // Convert.ToInt32 throws on DBNull. Every column read below must exist in the row, or
            // the indexer throws.
            AuditLogIndex = Convert.ToInt32(row["AuditLogIndex"], CultureInfo.InvariantCulture);
            ServerDeviceId = Text(row["ServerDeviceID"]);
            ServerName = Text(row["ServerName"]);
            ServerAddress = Text(row["ServerAddress"]);
            // Two column names differ from their properties: ApplicationName feeds ModuleName, and
            // AdditionalDataDisplay feeds AdditionalData further down.
            ModuleName = Text(row["ApplicationName"]);
            PrimaryEnterpriseIndex = Number(row["PrimaryEnterpriseIndex"]);
            EnterpriseName = Text(row["EnterpriseName"]);
            PrimaryGroupIndex = Number(row["PrimaryGroupIndex"]);
            GroupName = Text(row["GroupName"]);
            PrimaryUserIndex = Number(row["PrimaryUserIndex"]);
            UserID = Text(row["UserID"]);
            UserDisplayName = Text(row["UserDisplayName"]);
            UserType = Number(row["UserType"]);
            PrimaryDeviceIndex = Number(row["PrimaryDeviceIndex"]);
            DeviceID = Text(row["DeviceID"]);
            DeviceName = Text(row["DeviceName"]);
            DeviceTypeDisplay = Text(row["DeviceTypeDisplay"]);
            AdminPrimaryUserIndex = Number(row["AdminPrimaryUserIndex"]);
            AdminUserID = Text(row["AdminUserID"]);
            MessageId = Text(row["MessageID"]);
            CategoryId = Text(row["CategoryID"]);
            SeverityId = Text(row["SeverityID"]);
            // The only date column read here is handled inline; DBNull gives a null time, and any
            // other value is converted with the invariant culture.
            object eventDateTime = row["EventDateTime"];
            EventDateTime = eventDateTime is DBNull ? (DateTime?)null : Convert.ToDateTime(eventDateTime, CultureInfo.InvariantCulture);
            ConnectionAddress = Text(row["ConnectionAddress"]);
            AdditionalData = Text(row["AdditionalDataDisplay"]);
        }

        public int AuditLogIndex { get; set; }

        public string ServerDeviceId { get; set; }

        public string ServerName { get; set; }

        public string ServerAddress { get; set; }

        /// <summary>The application that wrote the record (column ApplicationName).</summary>
        public string ModuleName { get; set; }

        public int? PrimaryEnterpriseIndex { get; set; }

        public string EnterpriseName { get; set; }

        public int? PrimaryGroupIndex { get; set; }

        public string GroupName { get; set; }

        public int? PrimaryUserIndex { get; set; }

        public string UserID { get; set; }

        public string UserDisplayName { get; set; }

        public int? UserType { get; set; }

        public int? PrimaryDeviceIndex { get; set; }

        public string DeviceID { get; set; }

        public string DeviceName { get; set; }

        public string DeviceTypeDisplay { get; set; }

        public int? AdminPrimaryUserIndex { get; set; }

        public string AdminUserID { get; set; }

        public string MessageId { get; set; }

        public string CategoryId { get; set; }

        public string SeverityId { get; set; }

        /// <summary>The category whose ID CategoryId holds.</summary>
        public AuditCategory Category
        {
            // Reading throws when CategoryId is null or is not plain digits. A number that matches
            // no AuditCategory member still casts without error.
            get { return (AuditCategory)Id(CategoryId); }
            set { CategoryId = Id((int)value); }
        }

        /// <summary>The severity whose ID SeverityId holds.</summary>
        public AuditSeverity Severity
        {
            // Same conversions as Category: the getter parses SeverityId, and the setter writes
            // the enum's number as six digits.
            get { return (AuditSeverity)Id(SeverityId); }
            set { SeverityId = Id((int)value); }
        }

        public DateTime? EventDateTime { get; set; }

        public string ConnectionAddress { get; set; }

        /// <summary>The record's free text (column AdditionalDataDisplay).</summary>
        public string AdditionalData { get; set; }

        /// <summary>
        /// The invariant culture keeps the conversion to text the same on every machine, whatever
        /// its regional settings.
        /// </summary>
        private static string Text(object value)
        {
            return value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static int? Number(object value)
        {
            return value is DBNull ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Pads to at least six digits: 42 becomes "000042", while 1234567 keeps all seven digits.
        /// </summary>
        private static string Id(int value)
        {
            return value.ToString("000000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, so "000042" parses to 42. A sign, spaces or
        /// separators throw FormatException.
        /// </summary>
        private static int Id(string value)
        {
            return int.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }
}
