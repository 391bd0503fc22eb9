/*
 * Sets the AllowInstall flag for chosen members of one group in a single UPDATE, with one
 * parameter per user.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace CydaNia.Data.Access.User
{
    /// <summary>
    /// Changes users' memberships of groups (the UsersGroups table of the primary database).
    /// </summary>
    public class UsersGroupsDataAccess
    {
        private readonly IDatabaseClass _primaryDatabase;

        public UsersGroupsDataAccess(IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        /// <summary>Allows or forbids the given members of a group to install the client on a device.</summary>
        public void SetAllowInstall(int groupIndex, int[] userIndexes, bool allowInstall)
        {
            // An empty list would yield "IN ()", which SQL Server rejects, so nothing is sent.
            if (userIndexes.Length == 0)
            {
                return;
            }

            var parameters = new List<DbParameter>
            {
                _primaryDatabase.GetDbParameter("@GroupIndex", MAParameterDataType.Int, groupIndex),
                _primaryDatabase.GetDbParameter("@AllowInstall", MAParameterDataType.Boolean, allowInstall)
            };
            for (int i = 0; i < userIndexes.Length; i++)
            {
                parameters.Add(_primaryDatabase.GetDbParameter("@UserIndex" + i, MAParameterDataType.Int, userIndexes[i]));
            }
            // Placeholder names match the parameters added above by position; three users give
            // "@UserIndex0, @UserIndex1, @UserIndex2". ModTimestamp is set to the database's UTC
            // time.
            string userList = string.Join(", ", Enumerable.Range(0, userIndexes.Length).Select(i => "@UserIndex" + i));

            _primaryDatabase.ExecuteCommand(
                "UPDATE UsersGroups SET AllowInstall = @AllowInstall, ModTimestamp = GetUtcDate() WHERE GroupIndex = @GroupIndex AND UserIndex IN (" + userList + ")",
                parameters);
        }
    }
}
