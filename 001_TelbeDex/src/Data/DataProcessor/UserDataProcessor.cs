using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Device;

namespace CydaNia.Data.DataProcessor
{
    /// <summary>
    /// Reads users and their group memberships from the primary database, and records their last logins.
    /// </summary>
    public class UserDataProcessor
    {
        private readonly IDatabaseClass _primaryDatabase;

        /// <remarks>The client version, audit log and administrator connection are those of the caller; the
        /// upgrade writes no audit records through them.</remarks>
        public UserDataProcessor(ClientCommVersion clientCommVersion, IDatabaseClass primaryDatabase, AuditLog auditLog, AdminConnectionInfo adminConnectionInfo)
        {
            _primaryDatabase = primaryDatabase;
        }

        // Qualified: the namespace CydaNia.Data.DataProcessor.CydaNiaUser would hide the type here.
        /// <summary>The user; null when there is none with that index.</summary>
        public AdminTypes.User.CydaNiaUser GetUser(int userIndex)
        {
            // An unknown index gives no rows, so the result is null.
            DataSet result = _primaryDatabase.SelectQuery("SELECT UserIndex, EnterpriseIndex, UserType FROM CydaNiaUser WHERE UserIndex = @UserIndex",
                new List<DbParameter> { _primaryDatabase.GetDbParameter("@UserIndex", MAParameterDataType.Int, userIndex) });
            if (result.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            DataRow row = result.Tables[0].Rows[0];
            // NULL EnterpriseIndex and NULL UserType both become 0, so callers cannot tell "not
            // set" apart from a stored 0.
            return new AdminTypes.User.CydaNiaUser
            {
                UserIndex = (int)row["UserIndex"],
                EnterpriseIndex = row["EnterpriseIndex"] is DBNull ? 0 : (int)row["EnterpriseIndex"],
                EnterpriseUserType = row["UserType"] is DBNull ? 0 : (UserType)(int)row["UserType"]
            };
        }

        /// <summary>The user's memberships: one row per group, with the columns GroupIndex and UserType (int, 0 when not set).</summary>
        public DataSet GetUserGroupsDataSet(int userIndex)
        {
            // COALESCE makes UserType always an int column, so readers can cast it without
            // checking for DBNull. A user in no groups gives an empty table.
            return _primaryDatabase.SelectQuery("SELECT GroupIndex, COALESCE(UserType, 0) AS UserType FROM UsersGroups WHERE UserIndex = @UserIndex",
                new List<DbParameter> { _primaryDatabase.GetDbParameter("@UserIndex", MAParameterDataType.Int, userIndex) });
        }

        /// <summary>Records the device and time of the user's last login to the enterprise.</summary>
        public void UpdateLastLoginRecord(int userIndex, string deviceName, DateTime lastLoginTime)
        {
            // No row changes when the index is unknown, and no error is raised. A null device name
            // is stored as NULL.
            _primaryDatabase.ExecuteCommand("UPDATE CydaNiaUser SET LastLoginDeviceName = @LastLoginDeviceName, LastLoginTime = @LastLoginTime WHERE UserIndex = @UserIndex",
                new List<DbParameter>
                {
                    _primaryDatabase.GetDbParameter("@LastLoginDeviceName", MAParameterDataType.String, deviceName),
                    _primaryDatabase.GetDbParameter("@LastLoginTime", MAParameterDataType.DateTime, lastLoginTime),
                    _primaryDatabase.GetDbParameter("@UserIndex", MAParameterDataType.Int, userIndex)
                });
        }
    }
}
