using System.Collections.Generic;
using System.Data.Common;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.Audit;
using CydaNia.Data.ClientTypes.Device;

namespace CydaNia.Data.DataProcessor
{
    /// <summary>
    /// Keeps the group keys of users' passwords in the UserGroupPassword table of the primary database.
    /// </summary>
    public class UserGroupPasswordDataProcessor
    {
        private readonly IDatabaseClass _primaryDatabase;

        /// <remarks>The client version, audit log and administrator connection are those of the caller; the
        /// upgrade writes no audit records through them.</remarks>
        public UserGroupPasswordDataProcessor(ClientCommVersion clientCommVersion, IDatabaseClass primaryDatabase, AuditLog auditLog, AdminConnectionInfo adminConnectionInfo)
        {
            _primaryDatabase = primaryDatabase;
        }

        /// <summary>
        /// Stores a group PAF entry (the group's encrypted secret key and its special value for one user) on the
        /// user's password row in that group.
        /// </summary>
        public void SaveGroupPafEntry(int enterpriseIndex, string userId, int groupIndex, byte[] edSecretKey, byte[] tableSpecialValue)
        {
            // The user is looked up by UserID only within the given enterprise, and the password
            // row must be in the same enterprise. When no such user or row exists, nothing is
            // written and no error is raised; the keys are only updated, never inserted.
            _primaryDatabase.ExecuteCommand(
                @"UPDATE UserGroupPassword SET EDSecretKey = @EDSecretKey, SpecialValue = @SpecialValue, ModTimestamp = GetUtcDate()
                  WHERE EnterpriseIndex = @EnterpriseIndex AND GroupIndex = @GroupIndex
                  AND UserIndex IN (SELECT UserIndex FROM CydaNiaUser WHERE EnterpriseIndex = @EnterpriseIndex AND UserID = @UserID)",
                new List<DbParameter>
                {
                    _primaryDatabase.GetDbParameter("@EDSecretKey", MAParameterDataType.VarBinary, edSecretKey),
                    _primaryDatabase.GetDbParameter("@SpecialValue", MAParameterDataType.VarBinary, tableSpecialValue),
                    _primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex),
                    _primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupIndex),
                    _primaryDatabase.GetDbParameter("@UserID", MAParameterDataType.String, userId)
                });
        }
    }
}
