using System;
using System.Collections.Generic;
using System.Data.Common;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Device;

namespace CydaNia.Data.DataProcessor.UsersGroups
{
    /// <summary>
    /// Records facts about users' memberships of groups (the UsersGroups table of the primary database).
    /// </summary>
    public class UsersGroupsDataProcessor
    {
        private readonly IDatabaseClass _primaryDatabase;

        /// <remarks>The client version, audit log and administrator connection are those of the caller; the
        /// upgrade writes no audit records through them.</remarks>
        public UsersGroupsDataProcessor(ClientCommVersion clientCommVersion, IDatabaseClass primaryDatabase, AuditLog auditLog, AdminConnectionInfo adminConnectionInfo)
        {
            _primaryDatabase = primaryDatabase;
        }

        /// <summary>Records the device and time of the user's last login in the group.</summary>
        public void UpdateLastLoginRecord(int userIndex, int groupIndex, int deviceIndex, DateTime lastLoginTime)
        {
            // This only updates an existing membership row. When the user is not in the group,
            // nothing changes and no error is raised.
            _primaryDatabase.ExecuteCommand(
                "UPDATE UsersGroups SET LastLoginDeviceIndex = @LastLoginDeviceIndex, LastLoginTime = @LastLoginTime WHERE UserIndex = @UserIndex AND GroupIndex = @GroupIndex",
                new List<DbParameter>
                {
                    _primaryDatabase.GetDbParameter("@LastLoginDeviceIndex", MAParameterDataType.Int, deviceIndex),
                    _primaryDatabase.GetDbParameter("@LastLoginTime", MAParameterDataType.DateTime, lastLoginTime),
                    _primaryDatabase.GetDbParameter("@UserIndex", MAParameterDataType.Int, userIndex),
                    _primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupIndex)
                });
        }
    }
}
