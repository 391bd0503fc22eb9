/*
 * Adds one row to PasswordHistory on each call, recording a user's former password with its index
 * and modification time.
 */
using System.Collections.Generic;
using System.Data.Common;
using CydaNia.Data.AdminTypes.Password;

namespace CydaNia.Data.Access.User
{
    /// <summary>
    /// Writes users' former passwords into the PasswordHistory table of the primary database.
    /// </summary>
    public class PasswordHistoryDataAccess
    {
        private readonly IDatabaseClass _primaryDatabase;

        public PasswordHistoryDataAccess(IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        /// <summary>
        /// The insert runs without first checking for an existing row with the same PasswordIndex.
        /// </summary>
        public void AddPasswordHistory(PasswordHistory passwordHistory)
        {
            // The object's EncryptedPassword value goes into the HashedPassword column as the
            // caller supplies it.
            _primaryDatabase.ExecuteCommand(
                "INSERT INTO PasswordHistory (PasswordIndex, HashedPassword, ModTimestamp) VALUES (@PasswordIndex, @HashedPassword, @ModTimestamp)",
                new List<DbParameter>
                {
                    _primaryDatabase.GetDbParameter("@PasswordIndex", MAParameterDataType.Int, passwordHistory.PasswordIndex),
                    _primaryDatabase.GetDbParameter("@HashedPassword", MAParameterDataType.String, passwordHistory.EncryptedPassword),
                    _primaryDatabase.GetDbParameter("@ModTimestamp", MAParameterDataType.DateTime, passwordHistory.ModTimeStamp)
                });
        }
    }
}
