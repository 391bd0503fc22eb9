using System.Collections.Generic;
using System.Data.Common;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.AdminTypes.Device;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Device;

namespace CydaNia.Data.DataProcessor.Device
{
    /// <summary>
    /// Reads devices from the primary database.
    /// </summary>
    public class DeviceDataProcessor
    {
        /// <summary>
        /// Set once by the constructor; every read goes through this connection, which the caller
        /// opens and closes.
        /// </summary>
        private readonly IDatabaseClass _primaryDatabase;

        /// <remarks>The client version, audit log and administrator connection are those of the caller; the
        /// upgrade writes no audit records through them.</remarks>
        public DeviceDataProcessor(ClientCommVersion clientCommVersion, IDatabaseClass primaryDatabase, AuditLog auditLog, AdminConnectionInfo adminConnectionInfo)
        {
            _primaryDatabase = primaryDatabase;
        }

        /// <summary>The device; null when there is none with that index.</summary>
        public PSDevice GetDevice(int deviceIndex)
        {
            var result = _primaryDatabase.SelectQuery("SELECT DeviceName FROM Device WHERE DeviceIndex = @DeviceIndex",
                new List<DbParameter> { _primaryDatabase.GetDbParameter("@DeviceIndex", MAParameterDataType.Int, deviceIndex) });
            // An unknown index gives an empty table rather than an exception, so callers must
            // check for null.
            if (result.Tables[0].Rows.Count == 0)
            {
                return null;
            }
            // A NULL DeviceName becomes null through the "as" cast instead of throwing.
            return new PSDevice { DeviceName = result.Tables[0].Rows[0]["DeviceName"] as string };
        }
    }
}
