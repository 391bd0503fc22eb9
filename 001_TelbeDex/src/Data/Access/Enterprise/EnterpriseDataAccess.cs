using System;
using System.Collections.Generic;
using System.Data.Common;

namespace CydaNia.Data.Access.Enterprise
{
    /// <summary>
    /// Reads enterprises from the Enterprise table of the primary database.
    /// </summary>
    public class EnterpriseDataAccess
    {
        private readonly IDatabaseClass _primaryDatabase;

        public EnterpriseDataAccess(IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        /// <summary>The enterprise's device ID, the secret its keys derive from.</summary>
        /// <exception cref="InvalidOperationException">The enterprise has none.</exception>
        public string GetEnterpriseDeviceId(int enterpriseIndex)
        {
            string deviceId = _primaryDatabase.SelectValue<string>("SELECT DeviceID FROM Enterprise WHERE EnterpriseIndex = @EnterpriseIndex",
                new List<DbParameter> { _primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex) });
            // Null and empty are both refused, so a key is never derived from a missing device ID.
            if (string.IsNullOrEmpty(deviceId))
            {
                throw new InvalidOperationException("Enterprise " + enterpriseIndex + " has no device ID to derive its key from.");
            }
            return deviceId;
        }
    }
}
